// Stand-in for the Outlook object model (Microsoft.Office.Interop.Outlook): mail, appointment, task,
// contact and meeting items with their user properties, property accessor, attachments and
// recipients. Outlook is not here; each item wraps the Redemption stand-in's object over the same
// message (they share its MAPIOBJECT), so what Outlook writes RDO reads and the reverse.
using System;
using System.Collections;
using System.Linq;
using Microsoft.Office.Interop.Outlook.StandIn;
using Redemption;

namespace Microsoft.Office.Interop.Outlook.StandIn
{
    /// <summary>What every Outlook item has (the real object model repeats these on each item interface).</summary>
    public abstract class OutlookItem
    {
        internal readonly Application App;
        internal readonly RDOMail Rdo;
        UserProperties userProperties;
        Attachments attachments;

        internal OutlookItem(Application app, RDOMail rdo)
        {
            App = app;
            Rdo = rdo;
        }

        /// <summary>The Outlook item of the kind the RDO object is.</summary>
        internal static OutlookItem Wrap(Application app, RDOMail rdo)
        {
            if (rdo is RDOAppointmentItem)
                return new AppointmentItem(app, (RDOAppointmentItem)rdo);
            if (rdo is RDOTaskItem)
                return new TaskItem(app, (RDOTaskItem)rdo);
            if (rdo is RDOContactItem)
                return new ContactItem(app, (RDOContactItem)rdo);
            if ((rdo.MessageClass ?? "").StartsWith("IPM.Schedule.Meeting", StringComparison.OrdinalIgnoreCase))
                return new MeetingItem(app, rdo);
            // Any other message class, such as IPM.Post or a REPORT class, becomes a MailItem that
            // reports olMail here, whereas Outlook gives a PostItem or a ReportItem.
            return new MailItem(app, rdo);
        }

        public abstract OlObjectClass Class { get; }

        /// <summary>The message (IMessage) behind the item; Redemption's GetRDOObjectFromOutlookObject uses it.</summary>
        public object MAPIOBJECT
        {
            get { return Rdo.MAPIOBJECT; }
        }

        public string EntryID
        {
            get { return Rdo.EntryID; }
        }

        public string MessageClass
        {
            get { return Rdo.MessageClass; }
            set { Rdo.MessageClass = value; }
        }

        public string Subject
        {
            get { return Rdo.Subject; }
            set { Rdo.Subject = value; }
        }

        public string Body
        {
            get { return Rdo.Body; }
            set { Rdo.Body = value; }
        }

        public string Categories
        {
            get { return Rdo.Categories; }
            set { Rdo.Categories = value; }
        }

        public OlImportance Importance
        {
            get { return (OlImportance)Rdo.Importance; }
            set { Rdo.Importance = (int)value; }
        }

        public OlSensitivity Sensitivity
        {
            get { return (OlSensitivity)Rdo.Sensitivity; }
            set { Rdo.Sensitivity = (int)value; }
        }

        /// <summary>False while the item holds changes not saved yet (and for a new item).</summary>
        public bool Saved
        {
            get { return Rdo.Saved; }
        }

        public UserProperties UserProperties
        {
            get { return userProperties ?? (userProperties = new UserProperties(Rdo.UserProperties)); }
        }

        public PropertyAccessor PropertyAccessor
        {
            get { return new PropertyAccessor(Rdo); }
        }

        public Attachments Attachments
        {
            get { return attachments ?? (attachments = new Attachments(this)); }
        }

        /// <summary>The item's inspector (not displayed until Display is called).</summary>
        public Inspector GetInspector
        {
            get { return App.Inspectors.For(this, false); }
        }

        /// <summary>
        /// Save and Display are the only item methods here (MailItem adds Send); Outlook's Delete,
        /// Close, Move and Copy are missing.
        /// </summary>
        public void Save()
        {
            Rdo.Save();
        }

        /// <summary>Opens the item in an inspector. A modal inspector does not block here (nobody could close it).</summary>
        public void Display(object Modal = null)
        {
            App.Inspectors.For(this, true);
        }
    }
}

namespace Microsoft.Office.Interop.Outlook
{
    public interface _MailItem
    {
        string Subject { get; set; }
        void Send();
    }

    public class MailItem : OutlookItem, _MailItem
    {
        Recipients recipients;

        internal MailItem(Application app, RDOMail rdo) : base(app, rdo)
        {
        }

        public override OlObjectClass Class
        {
            get { return OlObjectClass.olMail; }
        }

        public OlBodyFormat BodyFormat
        {
            get { return (OlBodyFormat)Rdo.BodyFormat; }
            set { Rdo.BodyFormat = (int)value; }
        }

        public string HTMLBody
        {
            get { return Rdo.HTMLBody; }
            set { Rdo.HTMLBody = value; }
        }

        public DateTime ReceivedTime
        {
            get { return Rdo.ReceivedTime; }
        }

        public DateTime SentOn
        {
            get { return Rdo.SentOn; }
        }

        public bool ReminderSet
        {
            get { return Rdo.ReminderSet; }
            set { Rdo.ReminderSet = value; }
        }

        public DateTime ReminderTime
        {
            get { return Rdo.ReminderTime; }
            set { Rdo.ReminderTime = value; }
        }

        public bool Sent
        {
            get { return Rdo.Sent; }
        }

        public bool UnRead
        {
            get { return Rdo.UnRead; }
            set { Rdo.UnRead = value; }
        }

        public string ConversationTopic
        {
            get { return Rdo.ConversationTopic; }
        }

        public string SenderName
        {
            get { return Rdo.SenderName; }
        }

        public string SenderEmailAddress
        {
            get { return Rdo.SenderEmailAddress; }
        }

        public Recipients Recipients
        {
            get { return recipients ?? (recipients = new Recipients(Rdo.Recipients)); }
        }

        public string To
        {
            get { return Recipients.Names(1); }
            set { Recipients.Replace(1, value); }
        }

        /// <summary>
        /// Only To and BCC exist as strings here; Outlook's MailItem also has CC, which this stub
        /// lacks.
        /// </summary>
        public string BCC
        {
            get { return Recipients.Names(3); }
            set { Recipients.Replace(3, value); }
        }

        /// <summary>Sends the mail: it is kept in Sent Items (there is no transport here).</summary>
        public void Send()
        {
            Rdo.Send();
        }
    }

    public class AppointmentItem : OutlookItem
    {
        readonly RDOAppointmentItem appt;
        Recipients recipients;

        internal AppointmentItem(Application app, RDOAppointmentItem rdo) : base(app, rdo)
        {
            appt = rdo;
        }

        public override OlObjectClass Class
        {
            get { return OlObjectClass.olAppointment; }
        }

        public bool AllDayEvent
        {
            get { return appt.AllDayEvent; }
            set { appt.AllDayEvent = value; }
        }

        public DateTime Start
        {
            get { return appt.Start; }
            set { appt.Start = value; }
        }

        public DateTime End
        {
            get { return appt.End; }
            set { appt.End = value; }
        }

        public DateTime StartUTC
        {
            get { return appt.StartUTC; }
            set { appt.StartUTC = value; }
        }

        public DateTime EndUTC
        {
            get { return appt.EndUTC; }
            set { appt.EndUTC = value; }
        }

        public int Duration
        {
            get { return appt.Duration; }
            set { appt.Duration = value; }
        }

        public bool ReminderSet
        {
            get { return appt.ReminderSet; }
            set { appt.ReminderSet = value; }
        }

        public int ReminderMinutesBeforeStart
        {
            get { return appt.ReminderMinutesBeforeStart; }
            set { appt.ReminderMinutesBeforeStart = value; }
        }

        public string Location
        {
            get { return appt.Location; }
            set { appt.Location = value; }
        }

        public OlResponseStatus ResponseStatus
        {
            get { return (OlResponseStatus)appt.ResponseStatus; }
        }

        public OlMeetingStatus MeetingStatus
        {
            get { return (OlMeetingStatus)appt.MeetingStatus; }
            set { appt.MeetingStatus = (rdoMeetingStatus)value; }
        }

        public string GlobalAppointmentID
        {
            get { return appt.GlobalAppointmentID; }
        }

        public Recipients Recipients
        {
            get { return recipients ?? (recipients = new Recipients(appt.Recipients)); }
        }
    }

    public class TaskItem : OutlookItem
    {
        /// <summary>
        /// Only DueDate and Status are here; Outlook's StartDate, PercentComplete, Complete and
        /// MarkComplete are missing.
        /// </summary>
        readonly RDOTaskItem task;

        internal TaskItem(Application app, RDOTaskItem rdo) : base(app, rdo)
        {
            task = rdo;
        }

        public override OlObjectClass Class
        {
            get { return OlObjectClass.olTask; }
        }

        public DateTime DueDate
        {
            get { return task.DueDate; }
            set { task.DueDate = value; }
        }

        public OlTaskStatus Status
        {
            get { return (OlTaskStatus)task.Status; }
            set { task.Status = (rdoTaskStatus)value; }
        }

    }

    public class ContactItem : OutlookItem
    {
        /// <summary>
        /// Only Email1Address is here; Outlook's name, phone and other address properties of a
        /// contact are missing.
        /// </summary>
        readonly RDOContactItem contact;

        internal ContactItem(Application app, RDOContactItem rdo) : base(app, rdo)
        {
            contact = rdo;
        }

        public override OlObjectClass Class
        {
            get { return OlObjectClass.olContact; }
        }

        public string Email1Address
        {
            get { return contact.Email1Address; }
            set { contact.Email1Address = value; }
        }
    }

    /// <summary>A meeting request or response (message class IPM.Schedule.Meeting.*).</summary>
    public class MeetingItem : OutlookItem
    {
        internal MeetingItem(Application app, RDOMail rdo) : base(app, rdo)
        {
        }

        public override OlObjectClass Class
        {
            get
            {
                string cls = (Rdo.MessageClass ?? "").ToUpperInvariant();
                if (cls.StartsWith("IPM.SCHEDULE.MEETING.RESP.POS"))
                    return OlObjectClass.olMeetingResponsePositive;
                if (cls.StartsWith("IPM.SCHEDULE.MEETING.RESP.NEG"))
                    return OlObjectClass.olMeetingResponseNegative;
                if (cls.StartsWith("IPM.SCHEDULE.MEETING.RESP.TENT"))
                    return OlObjectClass.olMeetingResponseTentative;
                if (cls.StartsWith("IPM.SCHEDULE.MEETING.CANCELED"))
                    return OlObjectClass.olMeetingCancellation;
                // Every other meeting class falls through to olMeetingRequest here; Outlook also
                // has olMeetingForwardNotification, which this stub never reports.
                return OlObjectClass.olMeetingRequest;
            }
        }

        public bool Sent
        {
            get { return Rdo.Sent; }
        }
    }

    /// <summary>
    /// Only Find and Add are here; Outlook's Count, indexer and Remove are missing, so user
    /// properties cannot be listed or removed through this stub.
    /// </summary>
    public class UserProperties
    {
        readonly RDOUserProperties rdo;

        internal UserProperties(RDOUserProperties rdo)
        {
            this.rdo = rdo;
        }

        public UserProperty Find(string Name, object Custom = null)
        {
            var p = rdo.Find(Name, Custom);
            return p == null ? null : new UserProperty(p);
        }

        /// <summary>Adds the property, or gives the one of that name that exists already.</summary>
        public UserProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields = null, object DisplayFormat = null)
        {
            return new UserProperty(rdo.Add(Name, (rdoUserPropertyType)Type, AddToFolderFields, DisplayFormat));
        }
    }

    public class UserProperty
    {
        readonly RDOUserProperty rdo;

        internal UserProperty(RDOUserProperty rdo)
        {
            this.rdo = rdo;
        }

        /// <summary>
        /// Only Value is here; Outlook's Name, Type and Delete of a user property are missing.
        /// </summary>
        public dynamic Value
        {
            get { return (object)rdo.Value; }
            set { rdo.Value = (object)value; }
        }
    }

    /// <summary>
    /// Properties by DASL name. As in Outlook: binary values come as byte[], times in UTC, and a
    /// property that is not there is an error.
    /// </summary>
    public class PropertyAccessor
    {
        readonly _MAPIProp rdo;

        internal PropertyAccessor(_MAPIProp rdo)
        {
            this.rdo = rdo;
        }

        /// <summary>
        /// Only GetProperty is here; Outlook's SetProperty, GetProperties and its conversion
        /// helpers such as UTCToLocalTime or BinaryToString are missing.
        /// </summary>
        public dynamic GetProperty(string SchemaName)
        {
            object value = rdo[SchemaName];
            if (value == null)
                throw new System.Runtime.InteropServices.COMException("The property \"" + SchemaName + "\" is unknown or cannot be found.", unchecked((int)0x8004010F));
            var arr = value as object[];
            if (arr != null && arr.All(o => o is byte))
                return arr.Cast<byte>().ToArray();
            return value;
        }
    }

    /// <summary>1-based attachments of an item.</summary>
    public class Attachments
    {
        readonly OutlookItem item;

        internal Attachments(OutlookItem item)
        {
            this.item = item;
        }

        public int Count
        {
            get { return item.Rdo.Attachments.Count; }
        }

        public Attachment this[object Index]
        {
            get { return new Attachment(item, item.Rdo.Attachments[Convert.ToInt32(Index)]); }
        }

        /// <summary>Attaches the file at Source.</summary>
        public Attachment Add(object Source, object Type = null, object Position = null, object DisplayName = null)
        {
            object type = Type is OlAttachmentType ? (object)(int)(OlAttachmentType)Type : null;
            return new Attachment(item, item.Rdo.Attachments.Add(Source, type, Position, DisplayName));
        }
    }

    public class Attachment
    {
        readonly OutlookItem item;
        readonly RDOAttachment rdo;

        internal Attachment(OutlookItem item, RDOAttachment rdo)
        {
            this.item = item;
            this.rdo = rdo;
        }

        /// <summary>The item the attachment belongs to.</summary>
        public dynamic Parent
        {
            get { return item; }
        }

        public string FileName
        {
            get { return rdo.FileName; }
        }

        public int Size
        {
            get { return rdo.FileSize; }
        }

        public OlAttachmentType Type
        {
            get { return (OlAttachmentType)(int)rdo.Type; }
        }

        public PropertyAccessor PropertyAccessor
        {
            get { return new PropertyAccessor(rdo); }
        }

        public void SaveAsFile(string Path)
        {
            rdo.SaveAsFile(Path);
        }

        public void Delete()
        {
            rdo.Delete();
        }
    }

    /// <summary>1-based recipients of an item.</summary>
    public class Recipients
    {
        /// <summary>
        /// Only Count, the indexer and the internal To and BCC helpers are here; Outlook's public
        /// Add, Remove and ResolveAll are missing.
        /// </summary>
        readonly RDORecipients rdo;

        internal Recipients(RDORecipients rdo)
        {
            this.rdo = rdo;
        }

        public int Count
        {
            get { return rdo.Count; }
        }

        public Recipient this[object Index]
        {
            get { return new Recipient(rdo[Convert.ToInt32(Index)]); }
        }

        internal string Names(int type)
        {
            return string.Join("; ", rdo.Cast<RDORecipient>().Where(r => r.Type == type).Select(r => r.Name));
        }

        /// <summary>The recipients of one type (To, CC, BCC) become the ';'-separated list given.</summary>
        internal void Replace(int type, string list)
        {
            for (int i = rdo.Count; i >= 1; i--)
            {
                if (rdo[i].Type == type)
                    rdo.Remove(i);
            }
            foreach (var name in (list ?? "").Split(';', ',').Select(n => n.Trim()).Where(n => n.Length > 0))
                rdo.Add(name).Type = type;
        }
    }

    /// <summary>
    /// Only AddressEntry is here; Outlook's Name, Address, Type and Resolve are missing, so a
    /// recipient's name and type can be seen only through MailItem.To and BCC.
    /// </summary>
    public class Recipient
    {
        readonly RDORecipient rdo;

        internal Recipient(RDORecipient rdo)
        {
            this.rdo = rdo;
        }

        public AddressEntry AddressEntry
        {
            get { return new AddressEntry(rdo.AddressEntry); }
        }
    }

    public class AddressEntry
    {
        readonly RDOAddressEntry rdo;

        internal AddressEntry(RDOAddressEntry rdo)
        {
            this.rdo = rdo;
        }

        public string Address
        {
            get { return rdo.Address; }
        }

        /// <summary>"SMTP" or "EX".</summary>
        public string Type
        {
            get { return rdo.Type; }
        }

        public PropertyAccessor PropertyAccessor
        {
            get { return new PropertyAccessor(rdo); }
        }
    }
}
