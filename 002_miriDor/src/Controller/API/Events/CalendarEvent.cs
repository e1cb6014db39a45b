/*
 * Builds the argument payloads for calendar item events. The base class carries the changed item,
 * its change kind, and the external id and namespace copied from that item; the subclass adds a
 * Command. Each class has two constructors: one takes a single item with an explicit change kind,
 * the other takes an old/new pair and fixes the kind to Change. GetArguments returns an object
 * array whose shape depends on Responded and ChangeType. The subclass uses the same shapes with
 * Command appended last.
 */
using miriDor.Event;
using miriDor.Event.Core;
using miriDor.Event.Annotations;
using DotNetOpenAuth.OAuth.ChannelElements;
using miriDor.Controller.API.Authorizations;
using miriDor.Model.Entities;
using miriDor.Settings;

namespace miriDor.Controller.API.Events
{
    class CalendarEventArguments : OutlookObjectEventArguments
    {
        /// <summary>
        /// When true, GetArguments returns only the changed item (plus Command in the subclass),
        /// whatever the change kind.
        /// </summary>
        public bool Responded { get; set; }
        public CalendarEventArguments(CalendarItem changedAppointment, ChangeType changeType)
        {
            this.ChangedObject = changedAppointment;
            this.ChangeType = changeType;
            // Id and namespace are read from the item, so a null item throws a
            // NullReferenceException here.
            this.ExternalId = changedAppointment.externalId;
            this.Namespace = changedAppointment.appNamespace;
        }

        public CalendarEventArguments(CalendarItem oldAppointment, CalendarItem changedAppointment)
        {
            // The old item is kept only in this constructor, so BeforeChange is filled only when
            // the kind is Change.
            this.BeforeChange = oldAppointment;
            this.ChangedObject = changedAppointment;
            this.ChangeType = ChangeType.Change;
            this.ExternalId = changedAppointment.externalId;
            this.Namespace = changedAppointment.appNamespace;
        }

        public override object[] GetArguments()
        {
            // Responded is checked first, so it overrides the Change shape that would otherwise
            // include BeforeChange.
            if (this.Responded)
                return new object[] { ChangedObject };

            if (this.ChangeType == ChangeType.Change)
                return new object[] { ChangeType, ChangedObject, BeforeChange };

            return new object[] { ChangeType, ChangedObject };
        }
    }

    // CalendarEventArguments with a Command instance
    // This arguments are being created by application software itself
    // if user creates an appointment via app
    class CalendarCommandEventArguments : CalendarEventArguments
    {
        public Command Command { get; set; }

        public CalendarCommandEventArguments(Command cmd, CalendarItem changedAppointment, ChangeType changeType)
            : base(changedAppointment, changeType)
        {
            Command = cmd;   
        }

        public CalendarCommandEventArguments(Command cmd, CalendarItem oldAppointment, CalendarItem changedAppointment)
            : base(oldAppointment, changedAppointment)
        {
            this.Command = cmd;
        }

        /// <summary>
        /// Example: a Change with Command set yields { Change, new item, old item, Command }, the
        /// base array plus Command.
        /// </summary>
        public override object[] GetArguments()
        {
            if(Responded)
                return new object[] { ChangedObject, Command };

            if (this.ChangeType == ChangeType.Change)
                return new object[] { ChangeType, ChangedObject, BeforeChange, Command };

            return new object[] { ChangeType, ChangedObject, Command };
        }
    }
}
