/*
 * Callback resolver that treats every callback as relevant, whatever the event type or arguments
 * are.
 */
using miriDor.Event.Core;

namespace miriDor.Controller.API.Core.Event
{
    class SimpleCallbackResolver : ICallbackResolver
    {
        public bool IsCallbackRelevant(EventType type, IEventArguments args)
        {
            return true;
        }
    }
}
