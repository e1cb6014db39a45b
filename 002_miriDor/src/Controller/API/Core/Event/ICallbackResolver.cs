using miriDor.Event.Core;

namespace miriDor.Controller.API.Core.Event
{
    /// <summary>
    /// Decides whether an event is passed to a registered callback.
    /// </summary>
    internal interface ICallbackResolver
    {
        bool IsCallbackRelevant(EventType type, IEventArguments args);
    }
}
