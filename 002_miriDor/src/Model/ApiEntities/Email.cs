/*
 * Data shape for one mail item handed across the API: store and folder ids, text with an HTML
 * flag, dates, sender, recipients, attachments and status values. The base constructor tags it
 * with the Mail entity type.
 */
using System;
using miriDor.Model.EntityCore;
using miriDor.Settings;

namespace miriDor.Model.ApiEntities
{
    class Email : OutlookEntity
    {
        public override string entryId { get; set; }
        public override string parentEntryId { get; set; }
        public override string storeId { get; set; }

        public string subject { get; set; }
        public bool isHtmlBody { get; set; }
        public string body { get; set; }
        public DateTime receivedAt { get; set; }
        public DateTime sentOn { get; set; }
        public DateTime reminderDate { get; set; }
        public string categoriesList { get; set; }
        public string senderEmail { get; set; }
        public string senderName { get; set; }

        public EmailAttachment[] attachments { get; set; }
        public string[] recipients { get; set; }
        public bool unread { get; set; }
        public MailImportance importance { get; set; }
        public int sensitivity { get; set; }
        public int flagStatus { get; set; }
        public bool isSent { get; set; }

        public string conversationTopic { get; set; }

        /// <summary>
        /// The members are numbered 1 to 3, so the property's default value of 0 matches none of
        /// them.
        /// </summary>
        public enum MailImportance
        {
            Low = 1,
            Normal = 2,
            High = 3
        }

        public Email() : base(OutlookEntityType.Mail) { }
    }
}
