/*
 * Raises an app-unload event whose only argument is the app namespace.
 */
using System;
using miriDor.Event.Annotations;
using miriDor.Event.Core;

namespace miriDor.Controller.Events
{
    [EventFor(EventType.AppUnload)]
    class AppUnloadedEvent : AbstractEvent
    {
        /// <summary>
        /// The base constructor without a type reads EventType.AppUnload from the EventFor
        /// attribute and throws unless exactly one such attribute with one type is present.
        /// </summary>
        public AppUnloadedEvent(String appNamespace)
        {
            this.EventArguments = new SimpleEventArguments();
            (this.EventArguments as SimpleEventArguments).Arguments = new Object[]{appNamespace};
        }

        public override IEventArguments EventArguments
        {
            get;
            set;
        }
    }
}
