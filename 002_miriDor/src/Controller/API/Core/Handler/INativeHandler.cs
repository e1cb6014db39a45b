namespace miriDor.Controller.API.Core.Handler
{
    /// <summary>
    /// Marker: the handler (or type) works with raw V8 values, so its methods may take CefV8Value
    /// parameters and its objects are not mapped member by member.
    /// </summary>
    internal interface INativeHandler
    {
    }
}
