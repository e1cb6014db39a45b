using miriDor.Event.Core;

namespace miriDor.Controller.API.Core.Event
{
    /// <summary>
    /// Turns event arguments into the arguments of the Javascript callback.
    /// </summary>
    internal interface IEventArgumentMapper
    {
        object[] MapEventArgs(IEventArguments args);
    }
}
