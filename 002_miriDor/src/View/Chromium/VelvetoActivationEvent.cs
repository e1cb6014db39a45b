/*
 * Event class registered for EventType.VelvetoActivated; it carries no data, returning new empty
 * SimpleEventArguments and ignoring assignments.
 */
using miriDor.Event.Annotations;
using miriDor.Event.Core;

namespace miriDor.View.Chromium
{
    [EventFor(EventType.VelvetoActivated)]
    class VelvetoActivationEvent : AbstractEvent
    {
        public override IEventArguments EventArguments
        {
            get { return new SimpleEventArguments(); }
            set { return; }
        }
    }
}
