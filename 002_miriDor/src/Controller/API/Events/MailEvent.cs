/*
 * Defines the new-mail event, tagged for EventType.NewMail, and its argument type, which accepts
 * only ChangeType.New. IsResponsible matches a handler's filter string against the mail's sender
 * address. A filter of "*" matches everything and a blank filter matches nothing. Any other filter
 * is a list of entries separated by ';', each either an exact address or a "*suffix" pattern.
 */
using DotNetOpenAuth.OAuth.ChannelElements;
using System;
using miriDor.Controller.API.Authorizations;
using miriDor.Event;
using miriDor.Event.Annotations;
using miriDor.Event.Core;
using miriDor.Model.ApiEntities;
using miriDor.Settings;

namespace miriDor.Controller.API.Events
{
    [EventFor(
        EventType.NewMail
    )]
    class MailEvent : AbstractEvent, IAuthorizationFilterResolver
    {
        public override IEventArguments EventArguments { get; set; }

        public MailEvent(MailEventArguments args) : base (EventType.NewMail)
        {
            this.EventArguments = args;
        }

        public bool IsResponsible(Authorizable handler, string filter)
        {
            var args = EventArguments as MailEventArguments;

            // A lone "*" accepts every sender before the address is even read.
            if(!string.IsNullOrWhiteSpace(filter) && filter.Equals("*"))
                return true;

            if (string.IsNullOrWhiteSpace(filter))
                return false;

            var eventSender = args.ChangedMail.senderEmail;
            var filters = filter.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var f in filters)
            {
                if (f.StartsWith("*"))
                {
                    var postFix = f.Substring(1);
                    if (eventSender.EndsWith(postFix))
                        return true;
                }
                else
                {
                    if (f.Equals(eventSender))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }

    class MailEventArguments : IEventArguments
    {
        public Email ChangedMail { get; set; }
        public ChangeType ChangeType { get; set; }

        public MailEventArguments(Email changedMail, ChangeType changeType)
        {
            // Any kind other than New throws at construction, so a MailEventArguments always holds
            // ChangeType.New.
            if(changeType != ChangeType.New) 
                throw new ArgumentException("MailEvent only supports newMail event currently", "changeType");

            ChangedMail = changedMail;
            ChangeType = changeType;
        }

        public object[] GetArguments()
        {
            // Only the mail is passed on, without the change kind.
            return new object[] { ChangedMail };
        } 
    }
}
