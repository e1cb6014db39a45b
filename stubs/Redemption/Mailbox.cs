// Stand-in for Redemption (Interop.Redemption): the MAPI store behind it. Outlook's MAPI subsystem is
// not here, so this keeps one mailbox in memory for the whole AppDomain: a default store with the
// IPM subtree and Outlook's default folders, the profile's accounts, messages with their properties
// (by tag; named properties get ids from 0x8000 up), recipients and attachments, and the store
// notifications (created, modified, deleted, moved) that RDOStore and RDOItems turn into events.
// Every RDO object (and every Outlook object of the Office stand-in, which wraps RDO objects) reads
// and writes this mailbox, so both views see the same items.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

// the Outlook stand-in (Office.dll) works on the same mailbox objects
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Office")]

namespace Redemption
{
    /// <summary>Property tags and named-property ids.</summary>
    internal static class Tags
    {
        public const int PT_UNSPECIFIED = 0x0000, PT_LONG = 0x0003, PT_BOOLEAN = 0x000B, PT_STRING8 = 0x001E,
            PT_UNICODE = 0x001F, PT_SYSTIME = 0x0040, PT_BINARY = 0x0102, PT_MV_UNICODE = 0x101F, PT_I8 = 0x0014;

        public const int PR_IMPORTANCE = 0x00170003, PR_MESSAGE_CLASS = 0x001A001F, PR_SENSITIVITY = 0x00360003,
            PR_SUBJECT = 0x0037001F, PR_CLIENT_SUBMIT_TIME = 0x00390040, PR_RESPONSE_REQUESTED = 0x0063000B,
            PR_CONVERSATION_TOPIC = 0x0070001F, PR_SENDER_ENTRYID = 0x0C190102, PR_SENDER_NAME = 0x0C1A001F,
            PR_SENDER_ADDRTYPE = 0x0C1E001F, PR_SENDER_EMAIL_ADDRESS = 0x0C1F001F, PR_RECIPIENT_TYPE = 0x0C150003,
            PR_MESSAGE_DELIVERY_TIME = 0x0E060040, PR_MESSAGE_FLAGS = 0x0E070003, PR_PARENT_ENTRYID = 0x0E090102,
            PR_HASATTACH = 0x0E1B000B, PR_ATTACH_SIZE = 0x0E200003, PR_ATTACH_NUM = 0x0E210003,
            PR_RECORD_KEY = 0x0FF90102, PR_STORE_ENTRYID = 0x0FFB0102, PR_OBJECT_TYPE = 0x0FFE0003,
            PR_ENTRYID = 0x0FFF0102, PR_BODY = 0x1000001F, PR_HTML = 0x1013001F, PR_INTERNET_MESSAGE_ID = 0x1035001F,
            PR_FLAG_STATUS = 0x10900003, PR_ROWID = 0x30000003, PR_DISPLAY_NAME = 0x3001001F, PR_ADDRTYPE = 0x3002001F,
            PR_EMAIL_ADDRESS = 0x3003001F, PR_CREATION_TIME = 0x30070040, PR_LAST_MODIFICATION_TIME = 0x30080040,
            PR_IPM_SUBTREE_ENTRYID = 0x35E00102, PR_CONTENT_COUNT = 0x36020003, PR_CONTAINER_CLASS = 0x3613001F,
            PR_ATTACH_DATA_BIN = 0x37010102, PR_ATTACH_FILENAME = 0x3704001F, PR_ATTACH_METHOD = 0x37050003,
            PR_ATTACH_LONG_FILENAME = 0x3707001F, PR_ATTACH_MIME_TAG = 0x370E001F, PR_DISPLAY_TYPE = 0x39000003,
            PR_SMTP_ADDRESS = 0x39FE001F, PR_WEDDING_ANNIVERSARY = 0x3A410040, PR_BIRTHDAY = 0x3A420040,
            PR_GENDER = 0x3A4D0003, PR_SENDER_SMTP_ADDRESS = 0x5D01001F, PR_LONGTERM_ENTRYID_FROM_TABLE = 0x66700102,
            PR_CHANGE_NUMBER = 0x67A40014, PR_ATTACHMENT_HIDDEN = 0x7FFE000B, PR_EMS_AB_PROXY_ADDRESSES = unchecked((int)0x800F101F);

        public const int MSGFLAG_READ = 0x01, MSGFLAG_UNSENT = 0x08;

        public const string PS_PUBLIC_STRINGS = "{00020329-0000-0000-C000-000000000046}";
        public const string PSETID_Appointment = "{00062002-0000-0000-C000-000000000046}";
        public const string PSETID_Task = "{00062003-0000-0000-C000-000000000046}";
        public const string PSETID_Address = "{00062004-0000-0000-C000-000000000046}";
        public const string PSETID_Common = "{00062008-0000-0000-C000-000000000046}";
        public const string PSETID_Meeting = "{6ED8DA90-450B-101B-98DA-00AA003F1305}";

        static readonly Dictionary<string, int> named = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public static int Id(int tag)
        {
            return (tag >> 16) & 0xFFFF;
        }

        public static int Type(int tag)
        {
            return tag & 0xFFFF;
        }

        /// <summary>Tag of a named property: its id (allocated on first use) with the given type.</summary>
        public static int Named(string guid, object lidOrName, int type)
        {
            string key = new Guid(guid).ToString("B") + "/" + (lidOrName is string ? "s:" + lidOrName : "i:" + Convert.ToInt32(lidOrName));
            lock (named)
            {
                int id;
                if (!named.TryGetValue(key, out id))
                {
                    // Named-property ids come from one table for the whole AppDomain, so every
                    // store gets the same id for the same name. Real MAPI maps names to ids
                    // separately in each store (GetIDsFromNames), so one name can have different
                    // ids in two stores. Ids only grow, starting at 0x8000, and stay reserved
                    // until the process ends.
                    id = 0x8000 + named.Count;
                    named[key] = id;
                }
                return (id << 16) | type;
            }
        }

        /// <summary>Turns a tag given as a number, a MAPITags member or a DASL name into a tag.</summary>
        public static int Resolve(object tag)
        {
            if (tag == null)
                throw new ArgumentNullException("PropTag");
            var s = tag as string;
            if (s == null)
                return unchecked((int)Convert.ToInt64(tag, CultureInfo.InvariantCulture));

            const string proptag = "http://schemas.microsoft.com/mapi/proptag/";
            const string id = "http://schemas.microsoft.com/mapi/id/";
            const string str = "http://schemas.microsoft.com/mapi/string/";
            if (s.StartsWith(proptag, StringComparison.OrdinalIgnoreCase))
                return unchecked((int)Convert.ToUInt32(s.Substring(proptag.Length).Replace("0x", ""), 16));
            if (s.StartsWith(id, StringComparison.OrdinalIgnoreCase) || s.StartsWith(str, StringComparison.OrdinalIgnoreCase))
            {
                bool isId = s.StartsWith(id, StringComparison.OrdinalIgnoreCase);
                string rest = s.Substring(isId ? id.Length : str.Length);
                int slash = rest.IndexOf('/');
                string guid = rest.Substring(0, slash), name = rest.Substring(slash + 1);
                if (!isId)
                    return Named(guid, name, PT_UNSPECIFIED);
                name = name.Replace("0x", "");
                int lid = Convert.ToInt32(name.Length > 4 ? name.Substring(0, 4) : name, 16);
                int type = name.Length > 4 ? Convert.ToInt32(name.Substring(4), 16) : PT_UNSPECIFIED;
                return Named(guid, lid, type);
            }
            // Of the urn: DASL names, only the all-day-event flag maps to a fixed property in this
            // stub. Outlook maps other known names, such as urn:schemas:httpmail:subject, to their
            // own property tags. In this stub such names fall through to the last line and become
            // string named properties in PS_PUBLIC_STRINGS.
            if (s.Equals("urn:schemas:calendar:alldayevent", StringComparison.OrdinalIgnoreCase))
                return Named(PSETID_Appointment, 0x8215, PT_BOOLEAN);
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return unchecked((int)Convert.ToUInt32(s.Substring(2), 16));
            // any other DASL name (urn:schemas:...) is kept as a named string property
            return Named(PS_PUBLIC_STRINGS, s, PT_UNSPECIFIED);
        }
    }

    /// <summary>Property values keyed by property id; the type is kept for GetPropList.</summary>
    internal sealed class PropBag
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        readonly Dictionary<int, int> types = new Dictionary<int, int>();

        public object Get(int tag)
        {
            object v;
            return values.TryGetValue(Tags.Id(tag), out v) ? v : null;
        }

        public void Set(int tag, object value)
        {
            int id = Tags.Id(tag);
            value = Variant.ToStored(value);
            if (value == null)
            {
                values.Remove(id);
                types.Remove(id);
                return;
            }
            values[id] = value;
            types[id] = Tags.Type(tag) != Tags.PT_UNSPECIFIED ? Tags.Type(tag) : Variant.TypeOf(value);
        }

        public IEnumerable<int> PropTags
        {
            get { return values.Keys.Select(id => (id << 16) | types[id]).ToList(); }
        }

        public PropBag Clone()
        {
            var c = new PropBag();
            foreach (var kv in values)
            {
                c.values[kv.Key] = kv.Value;
                c.types[kv.Key] = types[kv.Key];
            }
            return c;
        }
    }

    /// <summary>Conversions between stored values and what RDO hands out (binary as object[] of bytes).</summary>
    internal static class Variant
    {
        public static object ToStored(object value)
        {
            if (value == null || value is System.Reflection.Missing)
                return null;
            var arr = value as object[];
            if (arr != null)
            {
                if (arr.All(o => o is byte))
                    return arr.Select(o => (byte)o).ToArray();
                return arr.Select(o => Convert.ToString(o, CultureInfo.InvariantCulture)).ToArray();
            }
            if (value is DateTime)
            {
                var d = (DateTime)value;
                return d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : DateTime.SpecifyKind(d, DateTimeKind.Utc);
            }
            return value;
        }

        public static int TypeOf(object value)
        {
            if (value is string) return Tags.PT_UNICODE;
            if (value is bool) return Tags.PT_BOOLEAN;
            if (value is DateTime) return Tags.PT_SYSTIME;
            if (value is byte[]) return Tags.PT_BINARY;
            if (value is string[]) return Tags.PT_MV_UNICODE;
            if (value is long) return Tags.PT_I8;
            if (value is double || value is float) return 0x0005;
            return Tags.PT_LONG;
        }

        public static object ToRdo(object value)
        {
            var bytes = value as byte[];
            if (bytes != null)
                return bytes.Select(b => (object)b).ToArray();
            return value;
        }

        public static byte[] Bytes(string hex)
        {
            if (hex == null)
                return null;
            var b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++)
                b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return b;
        }

        public static string Hex(byte[] bytes)
        {
            return bytes == null ? null : string.Concat(bytes.Select(b => b.ToString("X2")));
        }
    }

    internal static class MapiError
    {
        public const int MAPI_E_NOT_FOUND = unchecked((int)0x8004010F), MAPI_E_OBJECT_DELETED = unchecked((int)0x8004010A),
            MAPI_E_COLLISION = unchecked((int)0x80040604), MAPI_E_INVALID_ENTRYID = unchecked((int)0x80040107),
            MAPI_E_NOT_INITIALIZED = unchecked((int)0x80040605);

        public static COMException Error(int hr, string message)
        {
            return new COMException(message, hr);
        }
    }

    /// <summary>Content of a message: properties, attachments (each a property bag) and recipients.</summary>
    internal sealed class MessageContent
    {
        public PropBag Props = new PropBag();
        public List<PropBag> Attachments = new List<PropBag>();
        public List<PropBag> Recipients = new List<PropBag>();
        public int NextAttachNum;

        public MessageContent Clone()
        {
            return new MessageContent
            {
                Props = Props.Clone(),
                Attachments = Attachments.Select(a => a.Clone()).ToList(),
                Recipients = Recipients.Select(r => r.Clone()).ToList(),
                NextAttachNum = NextAttachNum
            };
        }
    }

    internal sealed class StoreData
    {
        public string EntryId;
        public PropBag Props = new PropBag();
        public FolderData Root, IpmSubtree;
        public Dictionary<rdoDefaultFolders, FolderData> Defaults = new Dictionary<rdoDefaultFolders, FolderData>();
    }

    internal sealed class FolderData
    {
        public StoreData Store;
        public string EntryId;
        public FolderData Parent;
        public PropBag Props = new PropBag();
        public int DefaultItemType;
        public List<FolderData> Folders = new List<FolderData>();
        public List<MessageRecord> Items = new List<MessageRecord>(), Hidden = new List<MessageRecord>();
        public bool Deleted;

        public string Name
        {
            get { return (string)Props.Get(Tags.PR_DISPLAY_NAME); }
            set { Props.Set(Tags.PR_DISPLAY_NAME, value); }
        }
    }

    /// <summary>A saved message in a folder; Content is what the last save wrote.</summary>
    internal sealed class MessageRecord
    {
        public string EntryId;
        public FolderData Folder;
        public bool Associated;
        public MessageContent Content;
        public bool Deleted;
    }

    internal sealed class AccountData
    {
        public rdoAccountType Type;
        public string Name, Address;
        public StoreData Delivery;
    }

    /// <summary>
    /// An opened (or new) message: a working copy of the content that Save writes back. RDO objects
    /// and the Outlook objects wrapping them share one handle (it is their MAPIOBJECT).
    /// </summary>
    internal sealed class MessageHandle
    {
        public MessageRecord Record;
        public FolderData NewFolder;
        public bool Associated;
        public MessageContent Content;
        public bool Dirty;

        public FolderData Folder
        {
            get { return Record != null ? Record.Folder : NewFolder; }
        }

        public string EntryId
        {
            get { return Record != null ? Record.EntryId : ""; }
        }

        public static MessageHandle Open(MessageRecord r)
        {
            lock (Mailbox.Sync)
            {
                return new MessageHandle { Record = r, Associated = r.Associated, Content = r.Content.Clone() };
            }
        }

        public static MessageHandle New(FolderData folder, bool associated, string messageClass)
        {
            var h = new MessageHandle { NewFolder = folder, Associated = associated, Content = new MessageContent(), Dirty = true };
            h.Content.Props.Set(Tags.PR_MESSAGE_CLASS, messageClass);
            h.Content.Props.Set(Tags.PR_MESSAGE_FLAGS, Tags.MSGFLAG_UNSENT | Tags.MSGFLAG_READ);
            h.Content.Props.Set(Tags.PR_IMPORTANCE, 1);
            h.Content.Props.Set(Tags.PR_SENSITIVITY, 0);
            return h;
        }

        /// <summary>A property of the message as MAPI gives it: the ids are computed, the rest stored.</summary>
        public object Get(int tag)
        {
            return Mailbox.MessageProp(Content, Record, Folder, tag);
        }
    }

    internal enum ChangeKind
    {
        MessageCreated, MessageModified, MessageDeleted, MessageMoved,
        FolderCreated, FolderModified, FolderDeleted
    }

    /// <summary>One store notification.</summary>
    internal sealed class Change
    {
        public ChangeKind Kind;
        public StoreData Store;
        public string EntryId, ParentId, OldParentId, OldEntryId;
        /// <summary>Folder holding the message (after the change), or the folder itself.</summary>
        public FolderData Folder, OldFolder;
        public MessageRecord Record;
        public bool Associated;
    }

    /// <summary>The IMAPISession behind a logged-on RDOSession or Outlook NameSpace (their MAPIOBJECT).</summary>
    internal sealed class MailboxSession
    {
        public static readonly MailboxSession Instance = new MailboxSession();
    }

    internal static class Mailbox
    {
        public static readonly object Sync = new object();
        public static readonly List<StoreData> Stores = new List<StoreData>();
        public static readonly List<AccountData> Accounts = new List<AccountData>();
        public static StoreData DefaultStore;

        static readonly Dictionary<string, StoreData> storeIds = new Dictionary<string, StoreData>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, FolderData> folderIds = new Dictionary<string, FolderData>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, MessageRecord> messageIds = new Dictionary<string, MessageRecord>(StringComparer.OrdinalIgnoreCase);
        // One fixed provider, so the profile's ids stay the same from one start to the next, as Outlook's do.
        static readonly string provider = "5E1F0A7C3B9D4E21A6C88D0F2B47E913";
        static int counter;
        static long changeNumber;
        static DateTime lastStamp;

        /// <summary>Store notifications, raised after the change, outside the mailbox lock.</summary>
        public static event Action<Change> Changed;

        static Mailbox()
        {
            const string user = "user@example.org";
            DefaultStore = CreateStore("Mailbox - " + user);
            // These five accounts are fixed, and only the POP3 one has a delivery store. Real
            // RDOSession accounts are read from the Outlook profile, so their number, types and
            // addresses depend on that profile.
            Accounts.Add(new AccountData { Type = rdoAccountType.atPOP3, Name = user, Address = user, Delivery = DefaultStore });
            Accounts.Add(new AccountData { Type = rdoAccountType.atIMAP, Name = "imap.user@example.org", Address = "imap.user@example.org" });
            Accounts.Add(new AccountData { Type = rdoAccountType.atExchange, Name = "Microsoft Exchange", Address = "exchange.user@example.org" });
            Accounts.Add(new AccountData { Type = rdoAccountType.atEAS, Name = "eas.user@example.org", Address = "eas.user@example.org" });
            Accounts.Add(new AccountData { Type = rdoAccountType.atMAPI, Name = "Other MAPI account", Address = "mapi.user@example.org" });
        }

        static string NewId(string kind)
        {
            return "00000000" + provider + kind + (++counter).ToString("X8");
        }

        static readonly Dictionary<string, StoreData> pstFiles = new Dictionary<string, StoreData>(StringComparer.OrdinalIgnoreCase);

        public static StoreData AddPstStore(string path, string name)
        {
            lock (Sync)
            {
                StoreData s;
                // No PST file is created or opened on disk. The path only keys an in-memory store,
                // so adding the same full path again returns the same store. That store is lost
                // when the process ends. Redemption's AddPSTStore creates or opens the actual
                // file.
                string full = System.IO.Path.GetFullPath(path);
                if (!pstFiles.TryGetValue(full, out s))
                    pstFiles[full] = s = CreateStore(name);
                return s;
            }
        }

        static StoreData CreateStore(string name)
        {
            var s = new StoreData { EntryId = NewId("01") };
            s.Props.Set(Tags.PR_DISPLAY_NAME, name);
            s.Root = NewFolder(s, null, "", 0);
            s.IpmSubtree = NewFolder(s, s.Root, "Top of Information Store", 0);
            // Only these ten default folders are created in this stub. An Outlook mailbox also has
            // others, such as Junk E-mail, so Defaults has no entry for those folders here.
            var defaults = new[]
            {
                Tuple.Create(rdoDefaultFolders.olFolderInbox, "Inbox", 0, "IPF.Note"),
                Tuple.Create(rdoDefaultFolders.olFolderOutbox, "Outbox", 0, "IPF.Note"),
                Tuple.Create(rdoDefaultFolders.olFolderSentMail, "Sent Items", 0, "IPF.Note"),
                Tuple.Create(rdoDefaultFolders.olFolderDeletedItems, "Deleted Items", 0, "IPF.Note"),
                Tuple.Create(rdoDefaultFolders.olFolderDrafts, "Drafts", 0, "IPF.Note"),
                Tuple.Create(rdoDefaultFolders.olFolderCalendar, "Calendar", 1, "IPF.Appointment"),
                Tuple.Create(rdoDefaultFolders.olFolderContacts, "Contacts", 2, "IPF.Contact"),
                Tuple.Create(rdoDefaultFolders.olFolderTasks, "Tasks", 3, "IPF.Task"),
                Tuple.Create(rdoDefaultFolders.olFolderJournal, "Journal", 4, "IPF.Journal"),
                Tuple.Create(rdoDefaultFolders.olFolderNotes, "Notes", 5, "IPF.StickyNote")
            };
            foreach (var d in defaults)
            {
                var f = NewFolder(s, s.IpmSubtree, d.Item2, d.Item3);
                f.Props.Set(Tags.PR_CONTAINER_CLASS, d.Item4);
                s.Defaults[d.Item1] = f;
            }
            Stores.Add(s);
            storeIds[s.EntryId] = s;
            return s;
        }

        static FolderData NewFolder(StoreData s, FolderData parent, string name, int itemType)
        {
            var f = new FolderData { Store = s, EntryId = NewId("02"), Parent = parent, Name = name, DefaultItemType = itemType };
            if (parent != null)
                parent.Folders.Add(f);
            folderIds[f.EntryId] = f;
            return f;
        }

        public static StoreData FindStore(string entryId)
        {
            lock (Sync)
            {
                StoreData s;
                if (entryId != null && storeIds.TryGetValue(entryId, out s))
                    return s;
            }
            throw MapiError.Error(MapiError.MAPI_E_NOT_FOUND, "Store not found: " + entryId);
        }

        public static FolderData FindFolder(string entryId, StoreData store = null)
        {
            lock (Sync)
            {
                FolderData f;
                if (entryId != null && folderIds.TryGetValue(entryId, out f) && (store == null || f.Store == store))
                    return f;
            }
            throw MapiError.Error(MapiError.MAPI_E_NOT_FOUND, "Folder not found: " + entryId);
        }

        public static MessageRecord FindMessage(string entryId, StoreData store = null)
        {
            lock (Sync)
            {
                MessageRecord r;
                if (entryId != null && messageIds.TryGetValue(entryId, out r) && (store == null || r.Folder.Store == store))
                    return r;
            }
            throw MapiError.Error(MapiError.MAPI_E_NOT_FOUND, "Message not found: " + entryId);
        }

        /// <summary>A message property as MAPI gives it: ids computed from where the message is.</summary>
        public static object MessageProp(MessageContent content, MessageRecord record, FolderData folder, int tag)
        {
            switch (Tags.Id(tag))
            {
                case 0x0FFF: // PR_ENTRYID
                case 0x6670: // PR_LONGTERM_ENTRYID_FROM_TABLE
                case 0x0FF9: // PR_RECORD_KEY
                    return record == null ? null : Variant.Bytes(record.EntryId);
                case 0x0E09: // PR_PARENT_ENTRYID
                    return folder == null ? null : Variant.Bytes(folder.EntryId);
                case 0x0FFB: // PR_STORE_ENTRYID
                    return folder == null ? null : Variant.Bytes(folder.Store.EntryId);
                case 0x0E1B: // PR_HASATTACH
                    return content.Attachments.Count > 0;
                default:
                    return content.Props.Get(tag);
            }
        }

        static DateTime Stamp()
        {
            var now = DateTime.UtcNow;
            if (now <= lastStamp)
                now = lastStamp.AddTicks(1);
            lastStamp = now;
            return now;
        }

        /// <summary>Writes the handle's content into its folder: creates the message or updates it.</summary>
        public static void Save(MessageHandle h)
        {
            Change change;
            lock (Sync)
            {
                var stamp = Stamp();
                h.Content.Props.Set(Tags.PR_LAST_MODIFICATION_TIME, stamp);
                h.Content.Props.Set(Tags.PR_CHANGE_NUMBER, ++changeNumber);
                if (h.Record == null)
                {
                    if (h.NewFolder == null || h.NewFolder.Deleted)
                        throw MapiError.Error(MapiError.MAPI_E_OBJECT_DELETED, "The folder of the message no longer exists");
                    if (h.Content.Props.Get(Tags.PR_CREATION_TIME) == null)
                        h.Content.Props.Set(Tags.PR_CREATION_TIME, stamp);
                    var r = new MessageRecord { EntryId = NewId("03"), Folder = h.NewFolder, Associated = h.Associated };
                    (r.Associated ? r.Folder.Hidden : r.Folder.Items).Add(r);
                    messageIds[r.EntryId] = r;
                    h.Record = r;
                    change = new Change { Kind = ChangeKind.MessageCreated };
                }
                else
                {
                    if (h.Record.Deleted)
                        throw MapiError.Error(MapiError.MAPI_E_OBJECT_DELETED, "The message has been deleted");
                    change = new Change { Kind = ChangeKind.MessageModified };
                }
                h.Record.Content = h.Content.Clone();
                h.Dirty = false;
                FillMessageChange(change, h.Record);
            }
            Raise(change);
        }

        static void FillMessageChange(Change c, MessageRecord r)
        {
            c.Store = r.Folder.Store;
            c.EntryId = r.EntryId;
            c.ParentId = r.Folder.EntryId;
            c.Folder = r.Folder;
            c.Record = r;
            c.Associated = r.Associated;
        }

        public static void DeleteMessage(MessageRecord r)
        {
            var change = new Change { Kind = ChangeKind.MessageDeleted };
            lock (Sync)
            {
                if (r.Deleted)
                    return;
                (r.Associated ? r.Folder.Hidden : r.Folder.Items).Remove(r);
                messageIds.Remove(r.EntryId);
                r.Deleted = true;
                FillMessageChange(change, r);
            }
            Raise(change);
        }

        public static void MoveMessage(MessageRecord r, FolderData target)
        {
            var change = new Change { Kind = ChangeKind.MessageMoved };
            lock (Sync)
            {
                if (r.Deleted || target.Deleted)
                    throw MapiError.Error(MapiError.MAPI_E_OBJECT_DELETED, "The message or the target folder has been deleted");
                change.OldFolder = r.Folder;
                change.OldParentId = r.Folder.EntryId;
                change.OldEntryId = r.EntryId;
                (r.Associated ? r.Folder.Hidden : r.Folder.Items).Remove(r);
                // The record keeps its entry id across the move, so OldEntryId and EntryId in the
                // change are equal, and FindMessage still finds it under the old id. In Outlook's
                // PST and Exchange stores, a moved message normally gets a new entry id.
                r.Folder = target;
                (r.Associated ? target.Hidden : target.Items).Add(r);
                FillMessageChange(change, r);
            }
            Raise(change);
        }

        public static FolderData CreateFolder(FolderData parent, string name)
        {
            FolderData f;
            lock (Sync)
            {
                if (parent.Deleted)
                    throw MapiError.Error(MapiError.MAPI_E_OBJECT_DELETED, "The parent folder has been deleted");
                if (parent.Folders.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
                    throw MapiError.Error(MapiError.MAPI_E_COLLISION, "A folder named " + name + " already exists");
                f = NewFolder(parent.Store, parent, name, parent.DefaultItemType);
                var cls = parent.Props.Get(Tags.PR_CONTAINER_CLASS);
                if (cls != null)
                    f.Props.Set(Tags.PR_CONTAINER_CLASS, cls);
            }
            Raise(FolderChange(ChangeKind.FolderCreated, f));
            return f;
        }

        public static void FolderModified(FolderData f)
        {
            Raise(FolderChange(ChangeKind.FolderModified, f));
        }

        public static void DeleteFolder(FolderData f)
        {
            lock (Sync)
            {
                if (f.Deleted)
                    return;
                if (f.Parent == null || f.Store.Defaults.ContainsValue(f) || f == f.Store.IpmSubtree)
                    throw MapiError.Error(unchecked((int)0x80070005), "A default folder cannot be deleted");
                f.Parent.Folders.Remove(f);
                Forget(f);
            }
            Raise(FolderChange(ChangeKind.FolderDeleted, f));
        }

        static void Forget(FolderData f)
        {
            f.Deleted = true;
            folderIds.Remove(f.EntryId);
            foreach (var r in f.Items.Concat(f.Hidden))
            {
                r.Deleted = true;
                messageIds.Remove(r.EntryId);
            }
            foreach (var c in f.Folders)
                Forget(c);
        }

        static Change FolderChange(ChangeKind kind, FolderData f)
        {
            return new Change { Kind = kind, Store = f.Store, EntryId = f.EntryId, ParentId = f.Parent == null ? null : f.Parent.EntryId, Folder = f };
        }

        static void Raise(Change change)
        {
            var handler = Changed;
            if (handler == null)
                return;
            // As with COM events, a failing sink neither stops the other sinks nor the caller.
            foreach (Action<Change> sink in handler.GetInvocationList())
            {
                try
                {
                    sink(change);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Redemption stand-in: event sink failed: " + ex);
                }
            }
        }
    }

    /// <summary>
    /// Address book entry ids: one-off entry ids (the MAPI one-off format: provider uid, then display
    /// name, address type and address in UTF-16), so any address can be looked up again from its id.
    /// Exchange users are one-offs of type EX whose SMTP address is kept here.
    /// </summary>
    internal static class AddressBook
    {
        static readonly byte[] oneOffUid = { 0x81, 0x2B, 0x1F, 0xA4, 0xBE, 0xA3, 0x10, 0x19, 0x9D, 0x6E, 0x00, 0xDD, 0x01, 0x0F, 0x54, 0x02 };
        static readonly Dictionary<string, string> exchangeSmtp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static string ExchangeUser(string smtp)
        {
            // The distinguished name is made from the text before the @ and is remembered only in
            // this table. SmtpOf can therefore resolve an EX address only if it was produced here;
            // otherwise it returns null. In Exchange, the legacy DN and its SMTP address come from
            // the directory.
            string dn = "/o=ExampleOrganization/ou=Exchange Administrative Group/cn=Recipients/cn=" + smtp.Split('@')[0];
            lock (exchangeSmtp)
                exchangeSmtp[dn] = smtp;
            return dn;
        }

        public static string SmtpOf(string type, string address)
        {
            if (!"EX".Equals(type, StringComparison.OrdinalIgnoreCase))
                return address;
            string smtp;
            lock (exchangeSmtp)
                return exchangeSmtp.TryGetValue(address ?? "", out smtp) ? smtp : null;
        }

        public static string OneOffId(string name, string type, string address)
        {
            var bytes = new List<byte>(new byte[4]);
            bytes.AddRange(oneOffUid);
            bytes.AddRange(new byte[] { 0, 0, 0x90, 0x01 });
            foreach (var s in new[] { name ?? address, type, address })
                bytes.AddRange(Encoding.Unicode.GetBytes(s + "\0"));
            return Variant.Hex(bytes.ToArray());
        }

        public static bool TryDecode(string entryId, out string name, out string type, out string address)
        {
            name = type = address = null;
            byte[] b;
            try
            {
                b = Variant.Bytes(entryId);
            }
            catch (Exception)
            {
                return false;
            }
            if (b == null || b.Length < 24 || !b.Skip(4).Take(16).SequenceEqual(oneOffUid))
                return false;
            var parts = Encoding.Unicode.GetString(b, 24, b.Length - 24).Split('\0');
            if (parts.Length < 3)
                return false;
            name = parts[0];
            type = parts[1];
            address = parts[2];
            return true;
        }

        /// <summary>Splits "Name &lt;address&gt;" (or a bare address) into name and address.</summary>
        public static void Parse(string text, out string name, out string address)
        {
            text = (text ?? "").Trim();
            int lt = text.LastIndexOf('<');
            if (lt >= 0 && text.EndsWith(">"))
            {
                address = text.Substring(lt + 1, text.Length - lt - 2).Trim();
                name = text.Substring(0, lt).Trim().Trim('"');
                if (name.Length == 0)
                    name = address;
            }
            else
            {
                name = address = text;
            }
        }
    }
}
