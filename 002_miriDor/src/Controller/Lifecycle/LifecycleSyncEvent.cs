/*
 * An event of type LifecycleSync with no data: every read returns new, empty SimpleEventArguments,
 * and assignments are discarded.
 */
using miriDor.Event.Annotations;
using miriDor.Event.Core;
using miriDor.Event;

namespace miriDor.Controller.Lifecycle
{
    [EventFor(EventType.LifecycleSync)]
    class LifecycleSyncEvent : AbstractEvent
    {
        public override IEventArguments EventArguments
        {
            get
            {
                return new SimpleEventArguments();
            }
            set
            {
            }
        }
    }
}
