// Stand-in for Redemption (Interop.Redemption): RDO messages of each kind, their user properties,
// attachments and recipients. A message object works on a copy of the saved message (its handle);
// Save writes it back into the in-memory mailbox (Mailbox.cs), which raises the store events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Redemption
{
    /// <summary>Any MAPI object: properties read and written by tag or DASL name.</summary>
    public abstract class _MAPIProp
    {
        internal _MAPIProp()
        {
        }

        internal abstract object GetProp(int tag);

        internal abstract void SetProp(int tag, object value);

        internal abstract IEnumerable<int> PropTags { get; }

        /// <summary>Binary values come back as object[] of bytes, a missing property as null.</summary>
        public dynamic this[object PropTag]
        {
            get { return Variant.ToRdo(GetProp(Tags.Resolve(PropTag))); }
            set { SetProp(Tags.Resolve(PropTag), (object)value); }
        }

        /// <summary>Tag of a named property (type bits 0: callers OR in the type).</summary>
        public int GetIDsFromNames(string GUID, object ID)
        {
            return Tags.Named(GUID, ID, Tags.PT_UNSPECIFIED);
        }

        public PropList GetPropList(int Flags = 0, bool UseUnicode = true)
        {
            return new PropList(PropTags.ToList());
        }

        internal string Str(int tag)
        {
            return GetProp(tag) as string;
        }

        internal int Int(int tag, int def = 0)
        {
            var v = GetProp(tag);
            return v == null ? def : Convert.ToInt32(v, CultureInfo.InvariantCulture);
        }

        internal bool Bool(int tag)
        {
            var v = GetProp(tag);
            return v != null && Convert.ToBoolean(v, CultureInfo.InvariantCulture);
        }

        /// <summary>A time property in local time; Outlook's "none" date (4501-01-01) when unset.</summary>
        internal DateTime Local(int tag)
        {
            var v = GetProp(tag);
            return v is DateTime ? ((DateTime)v).ToLocalTime() : None;
        }

        internal void SetLocal(int tag, DateTime value)
        {
            // local (or unspecified) times as Outlook takes them; the "none" date clears the property
            SetProp(tag, value.Year >= 4501 ? null : (object)(value.Kind == DateTimeKind.Utc ? value : DateTime.SpecifyKind(value, DateTimeKind.Local).ToUniversalTime()));
        }

        internal DateTime Utc(int tag)
        {
            var v = GetProp(tag);
            return v is DateTime ? (DateTime)v : None.ToUniversalTime();
        }

        internal static readonly DateTime None = new DateTime(4501, 1, 1, 0, 0, 0, DateTimeKind.Local);
    }

    /// <summary>1-based list of property tags.</summary>
    public class PropList
    {
        readonly List<int> tags;

        internal PropList(List<int> tags)
        {
            this.tags = tags;
        }

        public int Count
        {
            get { return tags.Count; }
        }

        public int this[int Index]
        {
            get { return tags[Index - 1]; }
        }
    }

    public interface IRDOMail
    {
        string EntryID { get; }
        string Subject { get; set; }
        RDOUserProperties UserProperties { get; }
        RDOAttachments Attachments { get; }
        RDORecipients Recipients { get; }
        RDOSession Session { get; }
        dynamic this[object PropTag] { get; set; }
        void Save();
    }

    /// <summary>A message (mail, or the base of the other item kinds).</summary>
    public class RDOMail : _MAPIProp, IRDOMail
    {
        internal readonly MessageHandle H;
        internal readonly RDOSession S;
        RDOUserProperties userProperties;
        RDOAttachments attachments;
        RDORecipients recipients;

        internal RDOMail(RDOSession session, MessageHandle handle)
        {
            S = session;
            H = handle;
        }

        /// <summary>The object of the kind the message class names.</summary>
        internal static RDOMail Create(RDOSession session, MessageHandle h)
        {
            string cls = (h.Content.Props.Get(Tags.PR_MESSAGE_CLASS) as string ?? "IPM.Note").ToUpperInvariant();
            if (IsClass(cls, "IPM.APPOINTMENT"))
                return new RDOAppointmentItem(session, h);
            if (IsClass(cls, "IPM.TASK"))
                return new RDOTaskItem(session, h);
            if (IsClass(cls, "IPM.CONTACT"))
                return new RDOContactItem(session, h);
            if (IsClass(cls, "IPM.ACTIVITY"))
                return new RDOJournalItem(session, h);
            if (IsClass(cls, "IPM.STICKYNOTE"))
                return new RDONoteItem(session, h);
            // Only appointments, tasks, contacts, journal entries and sticky notes get their own
            // type in this stub. Any other class, such as IPM.DistList, IPM.Post, meeting requests
            // or reports, comes back as a plain RDOMail. Redemption returns distinct objects for
            // those classes, such as RDODistListItem, RDOPostItem, RDOMeetingItem and
            // RDOReportItem.
            return new RDOMail(session, h);
        }

        static bool IsClass(string cls, string prefix)
        {
            return cls == prefix || cls.StartsWith(prefix + ".");
        }

        internal override object GetProp(int tag)
        {
            return H.Get(tag);
        }

        internal override void SetProp(int tag, object value)
        {
            switch (Tags.Id(tag))
            {
                case 0x0FFF:
                case 0x6670:
                case 0x0E09:
                case 0x0FFB:
                    throw MapiError.Error(unchecked((int)0x80070005), "The property is computed and cannot be set");
            }
            H.Content.Props.Set(tag, value);
            H.Dirty = true;
        }

        internal override IEnumerable<int> PropTags
        {
            get
            {
                var tags = H.Content.Props.PropTags.ToList();
                tags.AddRange(new[] { Tags.PR_PARENT_ENTRYID, Tags.PR_STORE_ENTRYID, Tags.PR_HASATTACH });
                if (H.Record != null)
                    tags.AddRange(new[] { Tags.PR_ENTRYID, Tags.PR_RECORD_KEY });
                return tags;
            }
        }

        internal string Field([CallerMemberName] string name = null)
        {
            return Str(Tags.Named(Tags.PSETID_Address, name, Tags.PT_UNICODE));
        }

        internal void SetField(string value, [CallerMemberName] string name = null)
        {
            SetProp(Tags.Named(Tags.PSETID_Address, name, Tags.PT_UNICODE), value);
        }

        /// <summary>The hidden handle this object and any Outlook object made from it share.</summary>
        public object MAPIOBJECT
        {
            get { return H; }
        }

        public string EntryID
        {
            get { return H.EntryId; }
        }

        public string MessageClass
        {
            get { return Str(Tags.PR_MESSAGE_CLASS); }
            set { SetProp(Tags.PR_MESSAGE_CLASS, value); }
        }

        public string Subject
        {
            get { return Str(Tags.PR_SUBJECT) ?? ""; }
            set { SetProp(Tags.PR_SUBJECT, value); }
        }

        static readonly int bodyFormatTag = Tags.Named(Tags.PSETID_Common, "BodyFormat", Tags.PT_LONG);

        public int BodyFormat
        {
            get { return Int(bodyFormatTag, GetProp(Tags.PR_HTML) != null ? (int)rdoBodyFormat.olFormatHTML : (int)rdoBodyFormat.olFormatPlain); }
            set
            {
                SetProp(bodyFormatTag, value);
                if (value == (int)rdoBodyFormat.olFormatHTML && GetProp(Tags.PR_HTML) == null)
                    SetProp(Tags.PR_HTML, ToHtml(Body));
                else if (value != (int)rdoBodyFormat.olFormatHTML)
                    SetProp(Tags.PR_HTML, null);
            }
        }

        /// <summary>Plain text; for an HTML message the text of the HTML body.</summary>
        public string Body
        {
            get { return Str(Tags.PR_BODY) ?? (Str(Tags.PR_HTML) != null ? ToText(Str(Tags.PR_HTML)) : ""); }
            set
            {
                SetProp(Tags.PR_BODY, value);
                if (BodyFormat == (int)rdoBodyFormat.olFormatHTML)
                    SetProp(Tags.PR_HTML, ToHtml(value));
            }
        }

        /// <summary>The HTML body; a plain message gives its text as HTML. Setting it makes the message HTML.</summary>
        public string HTMLBody
        {
            get { return Str(Tags.PR_HTML) ?? ToHtml(Body); }
            set
            {
                SetProp(Tags.PR_HTML, value);
                SetProp(Tags.PR_BODY, ToText(value ?? ""));
                SetProp(bodyFormatTag, (int)rdoBodyFormat.olFormatHTML);
            }
        }

        static string ToHtml(string text)
        {
            return "<html><body>" + WebUtility.HtmlEncode(text ?? "").Replace("\r\n", "\n").Replace("\n", "<br>\r\n") + "</body></html>";
        }

        static string ToText(string html)
        {
            string text = Regex.Replace(html, @"<br\s*/?>|</p>", "\r\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<head.*?</head>|<style.*?</style>|<[^>]*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return WebUtility.HtmlDecode(text).Trim();
        }

        public DateTime ReceivedTime
        {
            get { return Local(Tags.PR_MESSAGE_DELIVERY_TIME); }
            set { SetLocal(Tags.PR_MESSAGE_DELIVERY_TIME, value); }
        }

        public DateTime SentOn
        {
            get { return Local(Tags.PR_CLIENT_SUBMIT_TIME); }
            set { SetLocal(Tags.PR_CLIENT_SUBMIT_TIME, value); }
        }

        static readonly int reminderSetTag = Tags.Named(Tags.PSETID_Common, 0x8503, Tags.PT_BOOLEAN);
        static readonly int reminderTimeTag = Tags.Named(Tags.PSETID_Common, 0x8502, Tags.PT_SYSTIME);
        static readonly int keywordsTag = Tags.Named(Tags.PS_PUBLIC_STRINGS, "Keywords", Tags.PT_UNICODE);

        public bool ReminderSet
        {
            get { return Bool(reminderSetTag); }
            set { SetProp(reminderSetTag, value); }
        }

        public DateTime ReminderTime
        {
            get { return Local(reminderTimeTag); }
            set { SetLocal(reminderTimeTag, value); }
        }

        int Flags
        {
            get { return Int(Tags.PR_MESSAGE_FLAGS); }
            set { SetProp(Tags.PR_MESSAGE_FLAGS, value); }
        }

        /// <summary>False until the message is sent; may be set on a new message (a received one).</summary>
        public bool Sent
        {
            get { return (Flags & Tags.MSGFLAG_UNSENT) == 0; }
            set { Flags = value ? Flags & ~Tags.MSGFLAG_UNSENT : Flags | Tags.MSGFLAG_UNSENT; }
        }

        public bool UnRead
        {
            get { return (Flags & Tags.MSGFLAG_READ) == 0; }
            set { Flags = value ? Flags & ~Tags.MSGFLAG_READ : Flags | Tags.MSGFLAG_READ; }
        }

        public string Categories
        {
            get { return Str(keywordsTag); }
            set { SetProp(keywordsTag, value); }
        }

        public string ConversationTopic
        {
            get { return Str(Tags.PR_CONVERSATION_TOPIC) ?? Subject; }
        }

        public string SenderName
        {
            get { return Str(Tags.PR_SENDER_NAME); }
            set { SetProp(Tags.PR_SENDER_NAME, value); }
        }

        public string SenderEmailType
        {
            get { return Str(Tags.PR_SENDER_ADDRTYPE); }
        }

        /// <summary>Setting it also sets the sender's entry id, address type and SMTP address.</summary>
        public string SenderEmailAddress
        {
            get { return Str(Tags.PR_SENDER_EMAIL_ADDRESS); }
            set
            {
                string type = SenderEmailType ?? "SMTP";
                SetProp(Tags.PR_SENDER_EMAIL_ADDRESS, value);
                SetProp(Tags.PR_SENDER_ADDRTYPE, type);
                SetProp(Tags.PR_SENDER_SMTP_ADDRESS, AddressBook.SmtpOf(type, value));
                SetProp(Tags.PR_SENDER_ENTRYID, Variant.Bytes(AddressBook.OneOffId(SenderName, type, value)));
                if (SenderName == null)
                    SenderName = value;
            }
        }

        public int Importance
        {
            get { return Int(Tags.PR_IMPORTANCE, 1); }
            set { SetProp(Tags.PR_IMPORTANCE, value); }
        }

        public int Sensitivity
        {
            get { return Int(Tags.PR_SENSITIVITY); }
            set { SetProp(Tags.PR_SENSITIVITY, value); }
        }

        public int FlagStatus
        {
            get { return Int(Tags.PR_FLAG_STATUS); }
        }

        public RDOSession Session
        {
            get { return S; }
        }

        public RDOStore Store
        {
            get { return H.Folder == null ? null : new RDOStore(S, H.Folder.Store); }
        }

        public RDOUserProperties UserProperties
        {
            get { return userProperties ?? (userProperties = new RDOUserProperties(this)); }
        }

        public RDOAttachments Attachments
        {
            get { return attachments ?? (attachments = new RDOAttachments(this)); }
        }

        public RDORecipients Recipients
        {
            get { return recipients ?? (recipients = new RDORecipients(this)); }
        }

        /// <summary>True when the object holds no changes that Save has not written.</summary>
        internal bool Saved
        {
            get { return H.Record != null && !H.Dirty; }
        }

        internal virtual void BeforeSave()
        {
        }

        public void Save()
        {
            BeforeSave();
            Mailbox.Save(H);
        }

        /// <summary>dfMoveToDeletedItems moves the message to Deleted Items (from there it is deleted); other flags delete it.</summary>
        public void Delete(object DeleteFlags = null)
        {
            if (H.Record == null)
                return;
            int flags = DeleteFlags == null || DeleteFlags is System.Reflection.Missing ? 0 : Convert.ToInt32(DeleteFlags);
            var deleted = H.Folder.Store.Defaults[rdoDefaultFolders.olFolderDeletedItems];
            if (flags == (int)redDeleteFlags.dfMoveToDeletedItems && H.Folder != deleted && !H.Associated)
                Mailbox.MoveMessage(H.Record, deleted);
            else
                Mailbox.DeleteMessage(H.Record);
        }

        /// <summary>Marks the message sent and keeps it in Sent Items (there is no transport here).</summary>
        public void Send()
        {
            var now = DateTime.Now;
            Sent = true;
            SentOn = now;
            if (GetProp(Tags.PR_MESSAGE_DELIVERY_TIME) == null)
                ReceivedTime = now;
            var sentItems = (H.Folder ?? Mailbox.DefaultStore.IpmSubtree).Store.Defaults[rdoDefaultFolders.olFolderSentMail];
            if (H.Record == null)
                H.NewFolder = sentItems;
            Save();
            if (H.Record.Folder != sentItems)
                Mailbox.MoveMessage(H.Record, sentItems);
        }
    }

    public class RDOAppointmentItem : RDOMail
    {
        internal RDOAppointmentItem(RDOSession session, MessageHandle handle) : base(session, handle)
        {
        }

        static readonly int startTag = Tags.Named(Tags.PSETID_Appointment, 0x820D, Tags.PT_SYSTIME);
        static readonly int endTag = Tags.Named(Tags.PSETID_Appointment, 0x820E, Tags.PT_SYSTIME);
        static readonly int durationTag = Tags.Named(Tags.PSETID_Appointment, 0x8213, Tags.PT_LONG);
        static readonly int allDayTag = Tags.Named(Tags.PSETID_Appointment, 0x8215, Tags.PT_BOOLEAN);
        static readonly int locationTag = Tags.Named(Tags.PSETID_Appointment, 0x8208, Tags.PT_UNICODE);
        static readonly int meetingStatusTag = Tags.Named(Tags.PSETID_Appointment, 0x8217, Tags.PT_LONG);
        static readonly int responseStatusTag = Tags.Named(Tags.PSETID_Appointment, 0x8218, Tags.PT_LONG);
        static readonly int reminderDeltaTag = Tags.Named(Tags.PSETID_Common, 0x8501, Tags.PT_LONG);
        static readonly int globalObjectIdTag = Tags.Named(Tags.PSETID_Meeting, 0x0003, Tags.PT_BINARY);

        public DateTime Start
        {
            get { return Local(startTag); }
            set { SetLocal(startTag, value); }
        }

        public DateTime End
        {
            get { return Local(endTag); }
            set { SetLocal(endTag, value); }
        }

        public DateTime StartUTC
        {
            get { return Utc(startTag); }
            set { SetProp(startTag, value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc)); }
        }

        public DateTime EndUTC
        {
            get { return Utc(endTag); }
            set { SetProp(endTag, value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc)); }
        }

        public int Duration
        {
            get { return (int)(End - Start).TotalMinutes; }
            set { End = Start.AddMinutes(value); }
        }

        public bool AllDayEvent
        {
            get { return Bool(allDayTag); }
            set { SetProp(allDayTag, value); }
        }

        public string Location
        {
            get { return Str(locationTag); }
            set { SetProp(locationTag, value); }
        }

        public int ReminderMinutesBeforeStart
        {
            get { return Int(reminderDeltaTag); }
            set { SetProp(reminderDeltaTag, value); }
        }

        public rdoMeetingStatus MeetingStatus
        {
            get { return (rdoMeetingStatus)Int(meetingStatusTag); }
            set { SetProp(meetingStatusTag, (int)value); }
        }

        /// <summary>olResponseNone 0, Organized 1, Tentative 2, Accepted 3, Declined 4, NotResponded 5.</summary>
        public int ResponseStatus
        {
            get { return Int(responseStatusTag); }
        }

        public bool ResponseRequested
        {
            get { return Bool(Tags.PR_RESPONSE_REQUESTED); }
            set { SetProp(Tags.PR_RESPONSE_REQUESTED, value); }
        }

        public string GlobalAppointmentID
        {
            get { return Variant.Hex(GetProp(globalObjectIdTag) as byte[]); }
        }

        internal override void BeforeSave()
        {
            if (GetProp(globalObjectIdTag) == null)
                SetProp(globalObjectIdTag, GlobalId.New());
            if (GetProp(startTag) is DateTime && GetProp(endTag) is DateTime)
                SetProp(durationTag, Duration);
        }
    }

    /// <summary>Global object ids of appointments (the PidLidGlobalObjectId layout) and tasks.</summary>
    internal static class GlobalId
    {
        static readonly byte[] header = { 0x04, 0x00, 0x00, 0x00, 0x82, 0x00, 0xE0, 0x00, 0x74, 0xC5, 0xB7, 0x10, 0x1A, 0x82, 0xE0, 0x08 };

        public static byte[] New()
        {
            var id = new List<byte>(header);
            id.AddRange(new byte[4]);
            id.AddRange(BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()));
            id.AddRange(new byte[8]);
            id.AddRange(BitConverter.GetBytes(16));
            id.AddRange(Guid.NewGuid().ToByteArray());
            return id.ToArray();
        }
    }

    public class RDOTaskItem : RDOMail
    {
        internal RDOTaskItem(RDOSession session, MessageHandle handle) : base(session, handle)
        {
        }

        static readonly int statusTag = Tags.Named(Tags.PSETID_Task, 0x8101, Tags.PT_LONG);
        static readonly int percentTag = Tags.Named(Tags.PSETID_Task, 0x8102, Tags.PT_LONG);
        static readonly int startTag = Tags.Named(Tags.PSETID_Task, 0x8104, Tags.PT_SYSTIME);
        static readonly int dueTag = Tags.Named(Tags.PSETID_Task, 0x8105, Tags.PT_SYSTIME);
        static readonly int completedTag = Tags.Named(Tags.PSETID_Task, 0x810F, Tags.PT_SYSTIME);
        static readonly int completeTag = Tags.Named(Tags.PSETID_Task, 0x811C, Tags.PT_BOOLEAN);
        static readonly int globalIdTag = Tags.Named(Tags.PSETID_Common, 0x8519, Tags.PT_BINARY);

        public DateTime StartDate
        {
            get { return Local(startTag); }
            set { SetLocal(startTag, value); }
        }

        public DateTime DueDate
        {
            get { return Local(dueTag); }
            set { SetLocal(dueTag, value); }
        }

        /// <summary>
        /// As in Outlook, completing a task makes it 100 % done and completed today (unless a date
        /// is set). Another status leaves the complete flag and date alone: they are properties of
        /// their own, which Complete = false clears.
        /// </summary>
        public rdoTaskStatus Status
        {
            get { return (rdoTaskStatus)Int(statusTag); }
            set
            {
                bool complete = value == rdoTaskStatus.olTaskComplete;
                SetProp(statusTag, (int)value);
                if (complete)
                {
                    SetProp(completeTag, true);
                    PercentComplete = 100;
                    if (GetProp(completedTag) == null)
                        DateCompleted = DateTime.Now.Date;
                }
            }
        }

        public int PercentComplete
        {
            get { return Int(percentTag); }
            set { SetProp(percentTag, value); }
        }

        /// <summary>Setting it marks the task complete (see Status) or not started (0 %, no completion date).</summary>
        public bool Complete
        {
            get { return Bool(completeTag); }
            set
            {
                if (value == Complete)
                    return;
                Status = value ? rdoTaskStatus.olTaskComplete : rdoTaskStatus.olTaskNotStarted;
                if (!value)
                {
                    SetProp(completeTag, false);
                    PercentComplete = 0;
                    DateCompleted = None;
                }
            }
        }

        public DateTime DateCompleted
        {
            get { return Local(completedTag); }
            set { SetLocal(completedTag, value); }
        }

        public string GlobalTaskID
        {
            get { return Variant.Hex(GetProp(globalIdTag) as byte[]); }
        }

        internal override void BeforeSave()
        {
            if (GetProp(globalIdTag) == null)
                SetProp(globalIdTag, Guid.NewGuid().ToByteArray());
        }
    }

    /// <summary>A contact; its text fields are named properties of the address property set.</summary>
    public class RDOContactItem : RDOMail
    {
        internal RDOContactItem(RDOSession session, MessageHandle handle) : base(session, handle)
        {
        }

        public DateTime Anniversary { get { return Local(Tags.PR_WEDDING_ANNIVERSARY); } set { SetLocal(Tags.PR_WEDDING_ANNIVERSARY, value); } }
        public DateTime Birthday { get { return Local(Tags.PR_BIRTHDAY); } set { SetLocal(Tags.PR_BIRTHDAY, value); } }
        public rdoGender Gender { get { return (rdoGender)Int(Tags.PR_GENDER); } set { SetProp(Tags.PR_GENDER, (int)value); } }
        public rdoFileUnderId FileUnderId { get { return (rdoFileUnderId)Int(Tags.Named(Tags.PSETID_Address, 0x8017, Tags.PT_LONG), (int)rdoFileUnderId.fuLastFirstMiddle); } set { SetProp(Tags.Named(Tags.PSETID_Address, 0x8017, Tags.PT_LONG), (int)value); } }
        public rdoMailingAddress SelectedMailingAddress { get { return (rdoMailingAddress)Int(Tags.Named(Tags.PSETID_Address, 0x8022, Tags.PT_LONG)); } set { SetProp(Tags.Named(Tags.PSETID_Address, 0x8022, Tags.PT_LONG), (int)value); } }

        /// <summary>"Last, First" unless set.</summary>
        public string FileAs
        {
            get { return Field() ?? string.Join(", ", new[] { LastName, FirstName }.Where(s => !string.IsNullOrEmpty(s))); }
            set { SetField(value); }
        }

        public string AssistantName { get { return Field(); } set { SetField(value); } }
        public string BillingInformation { get { return Field(); } set { SetField(value); } }
        public string CompanyName { get { return Field(); } set { SetField(value); } }
        public string Title { get { return Field(); } set { SetField(value); } }
        public string FirstName { get { return Field(); } set { SetField(value); } }
        public string MiddleName { get { return Field(); } set { SetField(value); } }
        public string LastName { get { return Field(); } set { SetField(value); } }
        public string Suffix { get { return Field(); } set { SetField(value); } }
        public string JobTitle { get { return Field(); } set { SetField(value); } }
        public string Department { get { return Field(); } set { SetField(value); } }
        public string OfficeLocation { get { return Field(); } set { SetField(value); } }
        public string Profession { get { return Field(); } set { SetField(value); } }
        public string NickName { get { return Field(); } set { SetField(value); } }
        public string ManagerName { get { return Field(); } set { SetField(value); } }
        public string Spouse { get { return Field(); } set { SetField(value); } }

        public string AssistantTelephoneNumber { get { return Field(); } set { SetField(value); } }
        public string BusinessTelephoneNumber { get { return Field(); } set { SetField(value); } }
        public string Business2TelephoneNumber { get { return Field(); } set { SetField(value); } }
        public string BusinessFaxNumber { get { return Field(); } set { SetField(value); } }
        public string CallbackTelephoneNumber { get { return Field(); } set { SetField(value); } }
        public string CarTelephoneNumber { get { return Field(); } set { SetField(value); } }
        public string CompanyMainTelephoneNumber { get { return Field(); } set { SetField(value); } }
        public string HomeTelephoneNumber { get { return Field(); } set { SetField(value); } }
        public string Home2TelephoneNumber { get { return Field(); } set { SetField(value); } }
        public string HomeFaxNumber { get { return Field(); } set { SetField(value); } }
        public string ISDNNumber { get { return Field(); } set { SetField(value); } }
        public string MobileTelephoneNumber { get { return Field(); } set { SetField(value); } }
        public string OtherTelephoneNumber { get { return Field(); } set { SetField(value); } }
        public string OtherFaxNumber { get { return Field(); } set { SetField(value); } }
        public string PagerNumber { get { return Field(); } set { SetField(value); } }
        public string PrimaryTelephoneNumber { get { return Field(); } set { SetField(value); } }
        public string RadioTelephoneNumber { get { return Field(); } set { SetField(value); } }
        public string TelexNumber { get { return Field(); } set { SetField(value); } }
        public string TTYTDDTelephoneNumber { get { return Field(); } set { SetField(value); } }

        public string HomeAddress { get { return Field(); } set { SetField(value); } }
        public string HomeAddressCity { get { return Field(); } set { SetField(value); } }
        public string HomeAddressCountry { get { return Field(); } set { SetField(value); } }
        public string HomeAddressPostalCode { get { return Field(); } set { SetField(value); } }
        public string HomeAddressPostOfficeBox { get { return Field(); } set { SetField(value); } }
        public string HomeAddressState { get { return Field(); } set { SetField(value); } }
        public string HomeAddressStreet { get { return Field(); } set { SetField(value); } }
        public string BusinessAddress { get { return Field(); } set { SetField(value); } }
        public string BusinessAddressCity { get { return Field(); } set { SetField(value); } }
        public string BusinessAddressCountry { get { return Field(); } set { SetField(value); } }
        public string BusinessAddressPostalCode { get { return Field(); } set { SetField(value); } }
        public string BusinessAddressPostOfficeBox { get { return Field(); } set { SetField(value); } }
        public string BusinessAddressState { get { return Field(); } set { SetField(value); } }
        public string BusinessAddressStreet { get { return Field(); } set { SetField(value); } }
        public string OtherAddress { get { return Field(); } set { SetField(value); } }
        public string OtherAddressCity { get { return Field(); } set { SetField(value); } }
        public string OtherAddressCountry { get { return Field(); } set { SetField(value); } }
        public string OtherAddressPostalCode { get { return Field(); } set { SetField(value); } }
        public string OtherAddressPostOfficeBox { get { return Field(); } set { SetField(value); } }
        public string OtherAddressState { get { return Field(); } set { SetField(value); } }
        public string OtherAddressStreet { get { return Field(); } set { SetField(value); } }

        public string Email1Address { get { return Field(); } set { SetField(value); } }
        public string Email2Address { get { return Field(); } set { SetField(value); } }
        public string Email3Address { get { return Field(); } set { SetField(value); } }
        public string Email1AddressType { get { return Field() ?? (Email1Address != null ? "SMTP" : null); } set { SetField(value); } }
        public string Email2AddressType { get { return Field() ?? (Email2Address != null ? "SMTP" : null); } set { SetField(value); } }
        public string Email3AddressType { get { return Field() ?? (Email3Address != null ? "SMTP" : null); } set { SetField(value); } }
        public string Email1DisplayName { get { return Field() ?? Email1Address; } set { SetField(value); } }
        public string Email2DisplayName { get { return Field() ?? Email2Address; } set { SetField(value); } }
        public string Email3DisplayName { get { return Field() ?? Email3Address; } set { SetField(value); } }
        public string Email1EntryID { get { return Email1Address == null ? null : AddressBook.OneOffId(Email1DisplayName, Email1AddressType, Email1Address); } }
        public string Email2EntryID { get { return Email2Address == null ? null : AddressBook.OneOffId(Email2DisplayName, Email2AddressType, Email2Address); } }
        public string Email3EntryID { get { return Email3Address == null ? null : AddressBook.OneOffId(Email3DisplayName, Email3AddressType, Email3Address); } }

        internal override void BeforeSave()
        {
            // Outlook files a contact under its name: the subject is the full name
            if (string.IsNullOrEmpty(Subject))
                Subject = string.Join(" ", new[] { FirstName, MiddleName, LastName }.Where(s => !string.IsNullOrEmpty(s)));
        }
    }

    public class RDOJournalItem : RDOMail
    {
        internal RDOJournalItem(RDOSession session, MessageHandle handle) : base(session, handle)
        {
        }
    }

    public class RDONoteItem : RDOMail
    {
        internal RDONoteItem(RDOSession session, MessageHandle handle) : base(session, handle)
        {
        }
    }

    public interface IRDOUserProperties
    {
        RDOUserProperty Find(string Name, object Custom = null);
        RDOUserProperty Add(string Name, rdoUserPropertyType Type, object AddToFolderFields = null, object DisplayFormat = null);
    }

    /// <summary>
    /// Outlook user properties of a message: each a named string property (PS_PUBLIC_STRINGS), listed in
    /// the message's property definition stream (PidLidPropertyDefinitionStream).
    /// </summary>
    public class RDOUserProperties : IRDOUserProperties
    {
        internal static readonly int DefinitionTag = Tags.Named(Tags.PSETID_Common, 0x8540, Tags.PT_BINARY);
        readonly RDOMail mail;

        internal RDOUserProperties(RDOMail mail)
        {
            this.mail = mail;
        }

        List<KeyValuePair<string, rdoUserPropertyType>> Definitions
        {
            get
            {
                var bytes = mail.GetProp(DefinitionTag) as byte[];
                if (bytes == null)
                    return new List<KeyValuePair<string, rdoUserPropertyType>>();
                // This stub keeps the definitions as UTF-8 text, one line per property: the name,
                // a tab, then the type's number. Outlook and Redemption keep
                // PidLidPropertyDefinitionStream in a binary layout, so a stream written by
                // Outlook does not match what this getter reads.
                return Encoding.UTF8.GetString(bytes).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(l => l.Split('\t'))
                    .Select(p => new KeyValuePair<string, rdoUserPropertyType>(p[0], (rdoUserPropertyType)int.Parse(p[1])))
                    .ToList();
            }
            set
            {
                mail.SetProp(DefinitionTag, Encoding.UTF8.GetBytes(string.Concat(value.Select(d => d.Key + "\t" + (int)d.Value + "\n"))));
            }
        }

        public RDOUserProperty Find(string Name, object Custom = null)
        {
            foreach (var d in Definitions)
            {
                if (string.Equals(d.Key, Name, StringComparison.OrdinalIgnoreCase))
                    return new RDOUserProperty(mail, d.Key, d.Value);
            }
            return null;
        }

        /// <summary>Adds the property, or gives the one of that name that exists already.</summary>
        public RDOUserProperty Add(string Name, rdoUserPropertyType Type, object AddToFolderFields = null, object DisplayFormat = null)
        {
            var found = Find(Name);
            if (found != null)
                return found;
            var defs = Definitions;
            defs.Add(new KeyValuePair<string, rdoUserPropertyType>(Name, Type));
            Definitions = defs;
            return new RDOUserProperty(mail, Name, Type);
        }
    }

    public class RDOUserProperty
    {
        readonly RDOMail mail;
        readonly int tag;

        internal RDOUserProperty(RDOMail mail, string name, rdoUserPropertyType type)
        {
            this.mail = mail;
            Type = type;
            tag = Tags.Named(Tags.PS_PUBLIC_STRINGS, name, Tags.PT_UNSPECIFIED);
        }

        rdoUserPropertyType Type { get; set; }

        public dynamic Value
        {
            get
            {
                var v = mail.GetProp(tag);
                if (v != null)
                    return v;
                switch (Type)
                {
                    case rdoUserPropertyType.olText:
                        return "";
                    case rdoUserPropertyType.olYesNo:
                        return false;
                    case rdoUserPropertyType.olDateTime:
                        return _MAPIProp.None;
                    default:
                        return 0;
                }
            }
            set
            {
                object v = value;
                switch (Type)
                {
                    case rdoUserPropertyType.olText:
                        v = v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
                        break;
                    case rdoUserPropertyType.olYesNo:
                        v = Convert.ToBoolean(v, CultureInfo.InvariantCulture);
                        break;
                    case rdoUserPropertyType.olDateTime:
                        v = Convert.ToDateTime(v, CultureInfo.InvariantCulture);
                        break;
                    case rdoUserPropertyType.olInteger:
                        v = Convert.ToInt32(v, CultureInfo.InvariantCulture);
                        break;
                    default:
                        v = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                        break;
                }
                mail.SetProp(tag, v);
            }
        }
    }

    /// <summary>1-based attachments of a message.</summary>
    public class RDOAttachments
    {
        readonly RDOMail mail;

        internal RDOAttachments(RDOMail mail)
        {
            this.mail = mail;
        }

        public int Count
        {
            get { return mail.H.Content.Attachments.Count; }
        }

        public RDOAttachment this[int Index]
        {
            get
            {
                if (Index < 1 || Index > Count)
                    throw new IndexOutOfRangeException("Attachment index " + Index + " out of range 1.." + Count);
                return new RDOAttachment(mail, mail.H.Content.Attachments[Index - 1]);
            }
        }

        /// <summary>Attaches a file (Source is its path) by value.</summary>
        public RDOAttachment Add(object Source, object Type = null, object Position = null, object DisplayName = null)
        {
            // In this stub, Source is always turned into a string and read as a file path, and
            // Position is ignored. Redemption's Add also accepts a message or other object as
            // Source and attaches it as an embedded item.
            string path = Convert.ToString(Source);
            var a = new PropBag();
            var content = mail.H.Content;
            a.Set(Tags.PR_ATTACH_NUM, content.NextAttachNum++);
            a.Set(Tags.PR_RECORD_KEY, Guid.NewGuid().ToByteArray());
            a.Set(Tags.PR_ATTACH_METHOD, Type is int ? (int)Type : (int)rdoAttachmentType.olByValue);
            a.Set(Tags.PR_ATTACH_LONG_FILENAME, Path.GetFileName(path));
            a.Set(Tags.PR_ATTACH_FILENAME, Path.GetFileName(path));
            a.Set(Tags.PR_DISPLAY_NAME, DisplayName as string ?? Path.GetFileName(path));
            a.Set(Tags.PR_ATTACH_DATA_BIN, File.ReadAllBytes(path));
            content.Attachments.Add(a);
            mail.H.Dirty = true;
            return new RDOAttachment(mail, a);
        }

        public void Remove(int Index)
        {
            this[Index].Delete();
        }
    }

    public class RDOAttachment : _MAPIProp
    {
        readonly RDOMail mail;
        readonly PropBag props;

        internal RDOAttachment(RDOMail mail, PropBag props)
        {
            this.mail = mail;
            this.props = props;
        }

        internal override object GetProp(int tag)
        {
            // In this stub, PR_ATTACH_SIZE is just the length of the data bytes, or 0 when there
            // are none. In a real MAPI store that property also counts the attachment's other
            // properties, so it is larger than the file data.
            if (Tags.Id(tag) == Tags.Id(Tags.PR_ATTACH_SIZE))
                return FileSize;
            return props.Get(tag);
        }

        internal override void SetProp(int tag, object value)
        {
            props.Set(tag, value);
            mail.H.Dirty = true;
        }

        internal override IEnumerable<int> PropTags
        {
            get { return props.PropTags.Concat(new[] { Tags.PR_ATTACH_SIZE }); }
        }

        public string FileName
        {
            get { return Str(Tags.PR_ATTACH_LONG_FILENAME) ?? Str(Tags.PR_ATTACH_FILENAME); }
        }

        public int FileSize
        {
            get
            {
                var data = props.Get(Tags.PR_ATTACH_DATA_BIN) as byte[];
                return data == null ? 0 : data.Length;
            }
        }

        public bool Hidden
        {
            get { return Bool(Tags.PR_ATTACHMENT_HIDDEN); }
        }

        public rdoAttachmentType Type
        {
            get { return (rdoAttachmentType)Int(Tags.PR_ATTACH_METHOD, (int)rdoAttachmentType.olByValue); }
        }

        public string MimeTag
        {
            get { return Str(Tags.PR_ATTACH_MIME_TAG); }
        }

        public void SaveAsFile(string Path)
        {
            File.WriteAllBytes(Path, props.Get(Tags.PR_ATTACH_DATA_BIN) as byte[] ?? new byte[0]);
        }

        /// <summary>Removes the attachment from its message (written by the message's Save).</summary>
        public void Delete()
        {
            mail.H.Content.Attachments.Remove(props);
            mail.H.Dirty = true;
        }
    }

    /// <summary>1-based recipients of a message.</summary>
    public class RDORecipients : IEnumerable
    {
        readonly RDOMail mail;

        internal RDORecipients(RDOMail mail)
        {
            this.mail = mail;
        }

        List<PropBag> List
        {
            get { return mail.H.Content.Recipients; }
        }

        public int Count
        {
            get { return List.Count; }
        }

        public RDORecipient this[int Index]
        {
            get
            {
                if (Index < 1 || Index > Count)
                    throw new IndexOutOfRangeException("Recipient index " + Index + " out of range 1.." + Count);
                return new RDORecipient(mail, List[Index - 1]);
            }
        }

        /// <summary>Adds a To recipient from "Name &lt;address&gt;" or a bare SMTP address.</summary>
        public RDORecipient Add(object Value)
        {
            string name, address;
            // In this stub, Value is always taken as text, the recipient is typed To, and it comes
            // back already resolved to a one-off SMTP entry. Redemption's Add also accepts an
            // address entry object, and a recipient added from a string stays unresolved until
            // Resolve or ResolveAll is called.
            AddressBook.Parse(Convert.ToString(Value), out name, out address);
            var r = new PropBag();
            r.Set(Tags.PR_DISPLAY_NAME, name);
            r.Set(Tags.PR_ADDRTYPE, "SMTP");
            r.Set(Tags.PR_EMAIL_ADDRESS, address);
            r.Set(Tags.PR_SMTP_ADDRESS, address);
            r.Set(Tags.PR_ENTRYID, Variant.Bytes(AddressBook.OneOffId(name, "SMTP", address)));
            r.Set(Tags.PR_DISPLAY_TYPE, 0);
            r.Set(Tags.PR_RECIPIENT_TYPE, 1);
            r.Set(Tags.PR_OBJECT_TYPE, 6);
            r.Set(Tags.PR_ROWID, List.Count);
            List.Add(r);
            mail.H.Dirty = true;
            return new RDORecipient(mail, r);
        }

        public void Remove(int Index)
        {
            List.Remove(this[Index].Props);
            mail.H.Dirty = true;
        }

        public void Clear()
        {
            List.Clear();
            mail.H.Dirty = true;
        }

        /// <summary>The recipient table of the message.</summary>
        public MAPITable MAPITable
        {
            get { return new MAPITable(() => List.ToList().Select(r => (Func<int, object>)r.Get).ToList()); }
        }

        public IEnumerator GetEnumerator()
        {
            return List.ToList().Select(r => new RDORecipient(mail, r)).GetEnumerator();
        }
    }

    public class RDORecipient : _MAPIProp
    {
        readonly RDOMail mail;
        internal readonly PropBag Props;

        internal RDORecipient(RDOMail mail, PropBag props)
        {
            this.mail = mail;
            Props = props;
        }

        internal override object GetProp(int tag)
        {
            return Props.Get(tag);
        }

        internal override void SetProp(int tag, object value)
        {
            Props.Set(tag, value);
            mail.H.Dirty = true;
        }

        internal override IEnumerable<int> PropTags
        {
            get { return Props.PropTags; }
        }

        public string Name
        {
            get { return Str(Tags.PR_DISPLAY_NAME); }
        }

        public string Address
        {
            get { return Str(Tags.PR_EMAIL_ADDRESS); }
        }

        /// <summary>olTo 1, olCC 2, olBCC 3.</summary>
        public int Type
        {
            get { return Int(Tags.PR_RECIPIENT_TYPE, 1); }
            set { SetProp(Tags.PR_RECIPIENT_TYPE, value); }
        }

        public RDOAddressEntry AddressEntry
        {
            get { return new RDOAddressEntry(Name, Str(Tags.PR_ADDRTYPE), Address); }
        }
    }
}
