using CefGlue;

namespace miriDor.Controller.API.Core.Mapping
{
    /// <summary>
    /// A Javascript function that can be called from .NET within the context of its app.
    /// </summary>
    internal interface IJavascriptExecutable
    {
        /// <summary>
        /// Namespace of the app the function belongs to.
        /// </summary>
        string Namespace { get; set; }

        string FunctionName { get; set; }

        CefV8Value NativeHandle { get; }

        /// <summary>
        /// Queues the call and returns at once.
        /// </summary>
        void Execute(params object[] parameter);

        /// <summary>
        /// Calls the function and waits until it returned.
        /// </summary>
        void ExecuteSynchronously(params object[] parameter);

        T ExecuteSynchronously<T>(params object[] parameter);
    }
}
