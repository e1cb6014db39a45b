/*
 * Wraps the shutdown arguments in an event of type OutlookShutdown. GetArguments hands every
 * caller the same args instance, so completions add up on it.
 */
using miriDor.Controller.API.Annotations;
using miriDor.Event.Annotations;
using miriDor.Event.Core;

namespace miriDor.Controller.API.Events
{
    [EventFor(EventType.OutlookShutdown)]
    class OutlookShutdownEvent : AbstractEvent
    {
        public OutlookShutdownEvent(OutlookShutdownEventArgs args) : base(EventType.OutlookShutdown)
        {
            this.EventArguments = args;
        }

        public override IEventArguments EventArguments
        {
            get;
            set;
        }
    }
}
