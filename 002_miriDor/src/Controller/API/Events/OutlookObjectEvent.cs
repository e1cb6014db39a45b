/*
 * Turns changes to Outlook objects into events that decide which apps are notified and build a
 * command for each one. OutlookObjectEvent keeps the event arguments and the entity type. It
 * answers the authorization filter check by comparing the handler's namespace with the namespace
 * in the arguments, and it creates an OutlookAPICommand that carries the old and new entity
 * snapshots. CalendarItemEvent picks the appointment event type from the response flag and the
 * change type, then stores the arguments and sets the entity type to Appointment. The base
 * constructor runs before those two assignments, so IsResponsible and CreateCommand depend on the
 * subclass having set EventArguments and EntityType.
 */
using System;
using miriDor.Controller.API.Authorizations;
using miriDor.Controller.API.Commands;
using miriDor.Event.Annotations;
using miriDor.Event.Core;
using miriDor.Model.EntityCore;
using miriDor.Model.Entities;
using miriDor.Settings;

namespace miriDor.Controller.API.Events
{
    abstract class OutlookObjectEvent : AbstractEvent, IAuthorizationFilterResolver, ICommandFactory
    {
        #region Implementation of IEvent

        public override IEventArguments EventArguments { get; set; }

        #endregion

        #region IOutlookObjectEvent

        public OutlookEntityType EntityType { get; set; }

        private ChangeType ObjectChangeType { get; set; }

        /// <summary>
        /// Keeps only the change type; EventArguments and EntityType stay unset until the subclass
        /// constructor assigns them.
        /// </summary>
        public OutlookObjectEvent(OutlookObjectEventArguments args, EventType eventType)
            : base(eventType)
        {
            ObjectChangeType = args.ChangeType;
        }

        #endregion

        #region Implementation of IAuthorizationFilterResolver

        /// <summary>
        /// A "*" filter and the "velveto" app receive every event. Any other app receives it only
        /// when the namespace matches.
        /// </summary>
        public bool IsResponsible(Authorizations.Authorizable handler, string filter)
        {
            var eventArgs = EventArguments as OutlookObjectEventArguments;
            var app = handler.GetNamespace();
            // Checked first, so a filter of exactly "*" admits the event whatever the namespace; a
            // null or blank filter falls through to the namespace checks.
            if (!String.IsNullOrWhiteSpace(filter) && filter.Equals("*"))
            {
                return true;
            }
            if (app.Equals("velveto"))
            {
                return true;
            }
            // A null event namespace rejects every app except "velveto"; otherwise String.Equals
            // makes this an exact, case-sensitive match.
            if (eventArgs.Namespace == null || !app.Equals(eventArgs.Namespace))
            {
                return false;
            }
            return true;
        }

        #endregion

        #region Implementation of ICommandFactory
        /// <summary>
        /// The command is keyed by the changed object's internalLocalId and this event's
        /// EntityType, stamped with local time now, and carries both snapshots so the receiver can
        /// compare before and after.
        /// </summary>
        public Command CreateCommand(string appNamespace)
        {
            var args = (OutlookObjectEventArguments)EventArguments;
            return new OutlookAPICommand(appNamespace, args.ChangedObject.internalLocalId, EntityType)
            {
                eventChangeType = args.ChangeType, 
                creationDate = DateTime.Now, 
                oldEntity = args.BeforeChange, 
                newEntity = args.ChangedObject
            };
        }
        #endregion
    }

    [EventFor(EventType.AppointmentCreated, EventType.AppointmentChanged, EventType.AppointmentDeleted, EventType.AppointmentResponded)]
    class CalendarItemEvent : OutlookObjectEvent
    {
        #region Implementation of IEvent

        public CalendarItemEvent(CalendarEventArguments args)
            : base(args, GetEventTypeForEntityEvent(args))
        {
            EventArguments = args;
            EntityType = OutlookEntityType.Appointment;
        }

        /// <summary>
        /// Responded is checked before ChangeType, so a response on a changed appointment yields
        /// AppointmentResponded, not AppointmentChanged; a change type outside the three cases
        /// returns 0.
        /// </summary>
        private static EventType GetEventTypeForEntityEvent(CalendarEventArguments args)
        {
            if (args.Responded)
            {
                return EventType.AppointmentResponded;
            }
            switch (args.ChangeType)
            {
                case ChangeType.New :
                    return EventType.AppointmentCreated;
                case ChangeType.Change:
                    return EventType.AppointmentChanged;
                case ChangeType.Delete:
                    return EventType.AppointmentDeleted;
            }
            return 0;
        }

        #endregion
    }
}
