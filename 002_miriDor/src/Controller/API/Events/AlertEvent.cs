using miriDor.Controller.API.Entities;
using miriDor.Event.Core;
using miriDor.Event.Annotations;
using miriDor.Settings;
using System.Collections.Generic;

namespace miriDor.Controller.API.Events
{
    /// <summary>
    /// Represents an Event that is created when an Alert was created
    /// </summary>
    [EventFor(EventType.AlertCreated)]
    class AlertEvent : AbstractEvent
    {
        #region Properties

        public override IEventArguments EventArguments { set; get; }   //The arguments for the current event: change type, alert

        #endregion

        #region Constructor

        /// <summary>
        /// Creates an instance of the current Event and initializes it with the specified alert
        /// </summary>
        /// <param name="alert">The created alert</param>
        /// <param name="type">The type of the ocurred change</param>
        public AlertEvent(Alert alert, ChangeType type)
        {
            var args = new SimpleEventArguments();
            var arguments = new List<object>();
            // The order is fixed: Arguments[0] is the ChangeType and Arguments[1] is the alert.
            // Handlers that read by index depend on it.
            arguments.Add(type);
            arguments.Add(alert);
            args.Arguments = arguments.ToArray();
            EventArguments = args;
        }

        #endregion
    }
}
