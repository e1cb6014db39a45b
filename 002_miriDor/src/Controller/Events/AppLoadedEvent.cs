/*
 * Event tagged for EventType.AppLoad that carries the loaded App as the only element of a
 * SimpleEventArguments array, so handlers read it at Arguments[0].
 */
using miriDor.Event.Annotations;
using miriDor.Event.Core;
using miriDor.Model.Entities;

namespace miriDor.Controller.Events
{
    [EventFor(EventType.AppLoad)]
    class AppLoadedEvent : AbstractEvent
    {
        public AppLoadedEvent(App app)
        {
            EventArguments = new SimpleEventArguments();
            ((SimpleEventArguments)EventArguments).Arguments = new object[] { app };
        }

        public override IEventArguments EventArguments
        {
            get;
            set;
        }
    }
}
