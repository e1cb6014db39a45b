// Stand-in for Redemption (Interop.Redemption): the session (RedemptionLoader.new_RDOSession, logon
// through Outlook's MAPIOBJECT), the profile's stores and accounts, the address book, and the store
// events (OnMessageCreated, OnMessageModified, ... , OnFolderCreated, ...) raised by the in-memory
// mailbox (Mailbox.cs) whenever anything saves, deletes or moves an item or folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Redemption
{
    /// <summary>
    /// Imitates Redemption's session layer over the shared in-memory mailbox.
    /// RedemptionLoader.new_RDOSession hands out an RDOSession. That session must be logged on,
    /// through Logon or by setting MAPIOBJECT to a MailboxSession, before its accounts, stores and
    /// ID lookups work. Stores and accounts wrap the static Mailbox data, so separate sessions see
    /// the same stores, folders, messages and accounts. An RDOStore subscribes to Mailbox.Changed
    /// the first time an event handler is added, and it forwards only changes to its own store to
    /// the matching handlers.
    /// </summary>
    public static class RedemptionLoader
    {
        public static RDOSession new_RDOSession()
        {
            return new RDOSession();
        }
    }

    public interface IRDOSession
    {
        object MAPIOBJECT { get; set; }
        RDOAccounts Accounts { get; }
        RDOStores Stores { get; }
        RDOStore GetStoreFromID(string EntryID, object Flags = null);
        RDOMail GetMessageFromID(string EntryIDMessage, object EntryIDStore = null, object Flags = null);
        RDOFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore = null, object Flags = null);
        RDOAddressEntry GetAddressEntryFromID(string EntryID, object Flags = null);
    }

    /// <summary>A MAPI session on the mailbox; usable once logged on (Logon, or MAPIOBJECT set to Outlook's).</summary>
    public class RDOSession : IRDOSession
    {
        bool loggedOn;

        internal RDOSession()
        {
        }

        void Check()
        {
            if (!loggedOn)
                throw MapiError.Error(MapiError.MAPI_E_NOT_INITIALIZED, "The RDOSession is not logged on");
        }

        /// <summary>
        /// This stub ignores every argument and only marks the session as logged on, whereas
        /// Redemption logs on to the named or default MAPI profile.
        /// </summary>
        public void Logon(object ProfileName = null, object Password = null, object ShowDialog = null, object NewSession = null, object ParentWindowHandle = null, object NoMailbox = null)
        {
            loggedOn = true;
        }

        /// <summary>The MAPI session (IMAPISession); setting Outlook's NameSpace.MAPIOBJECT shares its logon.</summary>
        public object MAPIOBJECT
        {
            get { return loggedOn ? MailboxSession.Instance : null; }
            set
            {
                if (!(value is MailboxSession))
                    throw new ArgumentException("MAPIOBJECT must be the MAPI session of Outlook's NameSpace (or of another RDOSession)");
                loggedOn = true;
            }
        }

        public RDOAccounts Accounts
        {
            get
            {
                Check();
                return new RDOAccounts(this);
            }
        }

        public RDOStores Stores
        {
            get
            {
                Check();
                return new RDOStores(this);
            }
        }

        /// <summary>The address book entry of the user of the default store's account.</summary>
        public RDOAddressEntry CurrentUser
        {
            get
            {
                Check();
                var account = Mailbox.Accounts.First(a => a.Delivery == Mailbox.DefaultStore);
                return new RDOAddressEntry(account.Address, "SMTP", account.Address);
            }
        }

        public RDOFolder GetDefaultFolder(rdoDefaultFolders FolderType)
        {
            return Stores.DefaultStore.GetDefaultFolder(FolderType);
        }

        public RDOStore GetStoreFromID(string EntryID, object Flags = null)
        {
            Check();
            return new RDOStore(this, Mailbox.FindStore(EntryID));
        }

        public RDOFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore = null, object Flags = null)
        {
            Check();
            return new RDOFolder(this, Mailbox.FindFolder(EntryIDFolder, StoreArg(EntryIDStore)));
        }

        public RDOMail GetMessageFromID(string EntryIDMessage, object EntryIDStore = null, object Flags = null)
        {
            Check();
            return RDOMail.Create(this, MessageHandle.Open(Mailbox.FindMessage(EntryIDMessage, StoreArg(EntryIDStore))));
        }

        static StoreData StoreArg(object entryIdStore)
        {
            var id = entryIdStore as string;
            return string.IsNullOrEmpty(id) ? null : Mailbox.FindStore(id);
        }

        /// <summary>The address entry behind an address book entry id; Flags (e.g. MAPI_CACHE_ONLY) change nothing here.</summary>
        public RDOAddressEntry GetAddressEntryFromID(string EntryID, object Flags = null)
        {
            Check();
            string name, type, address;
            if (!AddressBook.TryDecode(EntryID, out name, out type, out address))
                throw MapiError.Error(MapiError.MAPI_E_INVALID_ENTRYID, "Not an address book entry id: " + EntryID);
            return new RDOAddressEntry(name, type, address);
        }

        /// <summary>The RDO message over the same MAPI object as an Outlook item (through its MAPIOBJECT).</summary>
        public dynamic GetRDOObjectFromOutlookObject(object OutlookObject)
        {
            Check();
            var property = OutlookObject == null ? null : OutlookObject.GetType().GetProperty("MAPIOBJECT");
            object mapiObject = property == null ? null : property.GetValue(OutlookObject, null);
            if (mapiObject is MessageHandle)
                return RDOMail.Create(this, (MessageHandle)mapiObject);
            throw new ArgumentException("Not an Outlook item of this mailbox");
        }
    }

    /// <summary>1-based stores of the profile.</summary>
    public class RDOStores
    {
        readonly RDOSession session;

        internal RDOStores(RDOSession session)
        {
            this.session = session;
        }

        public int Count
        {
            get { return Mailbox.Stores.Count; }
        }

        public RDOStore Item(object Index)
        {
            var name = Index as string;
            var s = name != null
                ? Mailbox.Stores.FirstOrDefault(x => string.Equals((string)x.Props.Get(Tags.PR_DISPLAY_NAME), name, StringComparison.OrdinalIgnoreCase))
                : Mailbox.Stores.ElementAtOrDefault(Convert.ToInt32(Index) - 1);
            return s == null ? null : new RDOStore(session, s);
        }

        public RDOStore DefaultStore
        {
            get { return new RDOStore(session, Mailbox.DefaultStore); }
        }

        /// <summary>Adds a PST data file to the profile (the one already added from that path is reused). It lives in memory only.</summary>
        public RDOStore AddPSTStore(string Path, object Format = null, object DisplayName = null)
        {
            // Format is ignored in this stub, whereas Redemption uses it to choose the format of
            // the PST file it creates.
            return new RDOStore(session, Mailbox.AddPstStore(Path, DisplayName as string ?? System.IO.Path.GetFileNameWithoutExtension(Path)));
        }
    }

    public delegate void IRDOStoreEvents_OnMessageCreatedEventHandler(string EntryID);
    public delegate void IRDOStoreEvents_OnMessageModifiedEventHandler(string EntryID);
    public delegate void IRDOStoreEvents_OnMessageDeletedEventHandler(string EntryID);
    public delegate void IRDOStoreEvents_OnMessageMovedEventHandler(string EntryID);
    public delegate void IRDOStoreEvents_OnMessageCreatedExEventHandler(string EntryID, string ParentEntryID);
    public delegate void IRDOStoreEvents_OnMessageModifiedExEventHandler(string EntryID, string ParentEntryID);
    public delegate void IRDOStoreEvents_OnMessageDeletedExEventHandler(string EntryID, string ParentEntryID);
    public delegate void IRDOStoreEvents_OnMessageMovedExEventHandler(string EntryID, string OldParentEntryID, string NewParentEntryID);
    public delegate void IRDOStoreEvents_OnMessageMoved3EventHandler(string EntryID, string OldParentEntryID, string NewParentEntryID, string OldEntryID);
    public delegate void IRDOStoreEvents_OnFolderCreatedEventHandler(string EntryID);
    public delegate void IRDOStoreEvents_OnFolderModifiedEventHandler(string EntryID);
    public delegate void IRDOStoreEvents_OnFolderDeletedEventHandler(string EntryID);
    public delegate void IRDOStoreEvents_OnFolderMovedExEventHandler(string EntryID, string OldParentEntryID, string NewParentEntryID);
    public delegate void IRDOStoreEvents_OnFolderMoved3EventHandler(string EntryID, string OldParentEntryID, string NewParentEntryID, string OldEntryID);

    public interface IRDOStore
    {
        string EntryID { get; }
        string Name { get; }
        RDOFolder GetDefaultFolder(rdoDefaultFolders FolderType);
        RDOFolder GetFolderFromID(string EntryID, object Flags = null);
        RDOMail GetMessageFromID(string EntryID, object Flags = null);
        dynamic this[object PropTag] { get; set; }
    }

    public class RDOStore : _MAPIProp, IRDOStore
    {
        internal readonly StoreData D;
        readonly RDOSession session;

        internal RDOStore(RDOSession session, StoreData data)
        {
            this.session = session;
            D = data;
        }

        internal override object GetProp(int tag)
        {
            switch (Tags.Id(tag))
            {
                case 0x0FFF: // PR_ENTRYID
                case 0x0FFB: // PR_STORE_ENTRYID
                case 0x0FF9: // PR_RECORD_KEY
                    return Variant.Bytes(D.EntryId);
                case 0x35E0: // PR_IPM_SUBTREE_ENTRYID
                    return Variant.Bytes(D.IpmSubtree.EntryId);
                default:
                    lock (Mailbox.Sync)
                        return D.Props.Get(tag);
            }
        }

        internal override void SetProp(int tag, object value)
        {
            lock (Mailbox.Sync)
                D.Props.Set(tag, value);
        }

        internal override IEnumerable<int> PropTags
        {
            get
            {
                lock (Mailbox.Sync)
                    return D.Props.PropTags.Concat(new[] { Tags.PR_ENTRYID, Tags.PR_STORE_ENTRYID, Tags.PR_IPM_SUBTREE_ENTRYID }).ToList();
            }
        }

        public string EntryID
        {
            get { return D.EntryId; }
        }

        public string Name
        {
            get { return Str(Tags.PR_DISPLAY_NAME); }
        }

        public RDOFolder IPMRootFolder
        {
            get { return new RDOFolder(session, D.IpmSubtree); }
        }

        public RDOFolder GetDefaultFolder(rdoDefaultFolders FolderType)
        {
            FolderData f;
            if (!D.Defaults.TryGetValue(FolderType, out f))
                throw MapiError.Error(MapiError.MAPI_E_NOT_FOUND, "The store has no default folder " + FolderType);
            return new RDOFolder(session, f);
        }

        public RDOFolder GetFolderFromID(string EntryID, object Flags = null)
        {
            return new RDOFolder(session, Mailbox.FindFolder(EntryID, D));
        }

        public RDOMail GetMessageFromID(string EntryID, object Flags = null)
        {
            return RDOMail.Create(session, MessageHandle.Open(Mailbox.FindMessage(EntryID, D)));
        }

        // Store events: the sinks get the notification of this store's mailbox changes.
        IRDOStoreEvents_OnMessageCreatedEventHandler onMessageCreated;
        IRDOStoreEvents_OnMessageModifiedEventHandler onMessageModified;
        IRDOStoreEvents_OnMessageDeletedEventHandler onMessageDeleted;
        IRDOStoreEvents_OnMessageMovedEventHandler onMessageMoved;
        IRDOStoreEvents_OnMessageCreatedExEventHandler onMessageCreatedEx;
        IRDOStoreEvents_OnMessageModifiedExEventHandler onMessageModifiedEx;
        IRDOStoreEvents_OnMessageDeletedExEventHandler onMessageDeletedEx;
        IRDOStoreEvents_OnMessageMovedExEventHandler onMessageMovedEx;
        IRDOStoreEvents_OnMessageMoved3EventHandler onMessageMoved3;
        IRDOStoreEvents_OnFolderCreatedEventHandler onFolderCreated;
        IRDOStoreEvents_OnFolderModifiedEventHandler onFolderModified;
        IRDOStoreEvents_OnFolderDeletedEventHandler onFolderDeleted;
        bool hooked;

        void Hook()
        {
            if (!hooked)
            {
                hooked = true;
                Mailbox.Changed += OnChange;
            }
        }

        public event IRDOStoreEvents_OnMessageCreatedEventHandler OnMessageCreated { add { onMessageCreated += value; Hook(); } remove { onMessageCreated -= value; } }
        public event IRDOStoreEvents_OnMessageModifiedEventHandler OnMessageModified { add { onMessageModified += value; Hook(); } remove { onMessageModified -= value; } }
        public event IRDOStoreEvents_OnMessageDeletedEventHandler OnMessageDeleted { add { onMessageDeleted += value; Hook(); } remove { onMessageDeleted -= value; } }
        public event IRDOStoreEvents_OnMessageMovedEventHandler OnMessageMoved { add { onMessageMoved += value; Hook(); } remove { onMessageMoved -= value; } }
        public event IRDOStoreEvents_OnMessageCreatedExEventHandler OnMessageCreatedEx { add { onMessageCreatedEx += value; Hook(); } remove { onMessageCreatedEx -= value; } }
        public event IRDOStoreEvents_OnMessageModifiedExEventHandler OnMessageModifiedEx { add { onMessageModifiedEx += value; Hook(); } remove { onMessageModifiedEx -= value; } }
        public event IRDOStoreEvents_OnMessageDeletedExEventHandler OnMessageDeletedEx { add { onMessageDeletedEx += value; Hook(); } remove { onMessageDeletedEx -= value; } }
        public event IRDOStoreEvents_OnMessageMovedExEventHandler OnMessageMovedEx { add { onMessageMovedEx += value; Hook(); } remove { onMessageMovedEx -= value; } }
        public event IRDOStoreEvents_OnMessageMoved3EventHandler OnMessageMoved3 { add { onMessageMoved3 += value; Hook(); } remove { onMessageMoved3 -= value; } }
        public event IRDOStoreEvents_OnFolderCreatedEventHandler OnFolderCreated { add { onFolderCreated += value; Hook(); } remove { onFolderCreated -= value; } }
        public event IRDOStoreEvents_OnFolderModifiedEventHandler OnFolderModified { add { onFolderModified += value; Hook(); } remove { onFolderModified -= value; } }
        public event IRDOStoreEvents_OnFolderDeletedEventHandler OnFolderDeleted { add { onFolderDeleted += value; Hook(); } remove { onFolderDeleted -= value; } }
        /// <summary>Folders are never moved here (nothing moves them), so the two folder-move events are not raised.</summary>
        public event IRDOStoreEvents_OnFolderMovedExEventHandler OnFolderMovedEx { add { } remove { } }
        public event IRDOStoreEvents_OnFolderMoved3EventHandler OnFolderMoved3 { add { } remove { } }

        void OnChange(Change c)
        {
            if (c.Store != D)
                return;
            switch (c.Kind)
            {
                case ChangeKind.MessageCreated:
                    onMessageCreated?.Invoke(c.EntryId);
                    onMessageCreatedEx?.Invoke(c.EntryId, c.ParentId);
                    break;
                case ChangeKind.MessageModified:
                    onMessageModified?.Invoke(c.EntryId);
                    onMessageModifiedEx?.Invoke(c.EntryId, c.ParentId);
                    break;
                case ChangeKind.MessageDeleted:
                    onMessageDeleted?.Invoke(c.EntryId);
                    onMessageDeletedEx?.Invoke(c.EntryId, c.ParentId);
                    break;
                case ChangeKind.MessageMoved:
                    onMessageMoved?.Invoke(c.EntryId);
                    onMessageMovedEx?.Invoke(c.EntryId, c.OldParentId, c.ParentId);
                    onMessageMoved3?.Invoke(c.EntryId, c.OldParentId, c.ParentId, c.OldEntryId);
                    break;
                case ChangeKind.FolderCreated:
                    onFolderCreated?.Invoke(c.EntryId);
                    break;
                case ChangeKind.FolderModified:
                    onFolderModified?.Invoke(c.EntryId);
                    break;
                case ChangeKind.FolderDeleted:
                    onFolderDeleted?.Invoke(c.EntryId);
                    break;
            }
        }
    }

    /// <summary>1-based accounts of the profile.</summary>
    public class RDOAccounts : IEnumerable
    {
        readonly RDOSession session;

        internal RDOAccounts(RDOSession session)
        {
            this.session = session;
        }

        public int Count
        {
            get { return Mailbox.Accounts.Count; }
        }

        public RDOAccount Item(object Index)
        {
            var name = Index as string;
            var a = name != null
                ? Mailbox.Accounts.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
                : Mailbox.Accounts.ElementAtOrDefault(Convert.ToInt32(Index) - 1);
            return a == null ? null : RDOAccount.Create(session, a);
        }

        public IEnumerator GetEnumerator()
        {
            return Mailbox.Accounts.Select(a => RDOAccount.Create(session, a)).GetEnumerator();
        }
    }

    public class RDOAccount
    {
        internal readonly AccountData A;
        readonly RDOSession session;

        internal RDOAccount(RDOSession session, AccountData data)
        {
            this.session = session;
            A = data;
        }

        internal static RDOAccount Create(RDOSession session, AccountData a)
        {
            switch (a.Type)
            {
                case rdoAccountType.atExchange:
                    return new RDOExchangeAccount(session, a);
                case rdoAccountType.atIMAP:
                    return new RDOIMAPAccount(session, a);
                case rdoAccountType.atPOP3:
                    return new RDOPOP3Account(session, a);
                case rdoAccountType.atEAS:
                    return new RDOEASAccount(session, a);
                default:
                    return new RDOAccount(session, a);
            }
        }

        public string Name
        {
            get { return A.Name; }
        }

        public rdoAccountType AccountType
        {
            get { return A.Type; }
        }

        public string AccountTypeStr
        {
            get
            {
                switch (A.Type)
                {
                    case rdoAccountType.atExchange: return "Exchange";
                    case rdoAccountType.atIMAP: return "IMAP/SMTP";
                    case rdoAccountType.atPOP3: return "POP/SMTP";
                    case rdoAccountType.atEAS: return "Exchange ActiveSync";
                    default: return "MAPI";
                }
            }
        }

        public bool IsExchange
        {
            get { return A.Type == rdoAccountType.atExchange; }
        }

        public RDOAddressEntry CurrentUser
        {
            get { return new RDOAddressEntry(A.Address, "SMTP", A.Address); }
        }

        /// <summary>The store the account delivers to, or null (an account without a store of its own here).</summary>
        public RDOStore DeliveryStore
        {
            get { return A.Delivery == null ? null : new RDOStore(session, A.Delivery); }
        }
    }

    public class RDOExchangeAccount : RDOAccount
    {
        internal RDOExchangeAccount(RDOSession session, AccountData data) : base(session, data)
        {
        }

        /// <summary>The Exchange (EX) address entry of the mailbox user.</summary>
        public RDOAddressEntry User
        {
            get { return new RDOAddressEntry(A.Address, "EX", AddressBook.ExchangeUser(A.Address)); }
        }
    }

    public class RDOIMAPAccount : RDOAccount
    {
        internal RDOIMAPAccount(RDOSession session, AccountData data) : base(session, data)
        {
        }

        public string SMTPAddress
        {
            get { return A.Address; }
        }
    }

    public class RDOPOP3Account : RDOAccount
    {
        internal RDOPOP3Account(RDOSession session, AccountData data) : base(session, data)
        {
        }

        public string SMTPAddress
        {
            get { return A.Address; }
        }
    }

    public class RDOEASAccount : RDOAccount
    {
        internal RDOEASAccount(RDOSession session, AccountData data) : base(session, data)
        {
        }

        public string Email
        {
            get { return A.Address; }
        }
    }

    /// <summary>An address book entry (a mail user): SMTP, or an Exchange user (EX) with its SMTP proxy address.</summary>
    public class RDOAddressEntry : _MAPIProp
    {
        readonly PropBag props = new PropBag();

        internal RDOAddressEntry(string name, string type, string address)
        {
            string smtp = AddressBook.SmtpOf(type, address);
            props.Set(Tags.PR_DISPLAY_NAME, name ?? address);
            props.Set(Tags.PR_ADDRTYPE, type);
            props.Set(Tags.PR_EMAIL_ADDRESS, address);
            props.Set(Tags.PR_SMTP_ADDRESS, smtp);
            props.Set(Tags.PR_DISPLAY_TYPE, 0);
            props.Set(Tags.PR_OBJECT_TYPE, 6);
            props.Set(Tags.PR_ENTRYID, Variant.Bytes(AddressBook.OneOffId(name, type, address)));
            if (smtp != null && "EX".Equals(type, StringComparison.OrdinalIgnoreCase))
                props.Set(Tags.PR_EMS_AB_PROXY_ADDRESSES, new[] { "SMTP:" + smtp });
        }

        internal override object GetProp(int tag)
        {
            return props.Get(tag);
        }

        internal override void SetProp(int tag, object value)
        {
            throw MapiError.Error(unchecked((int)0x80070005), "Address book entries are read-only here");
        }

        internal override IEnumerable<int> PropTags
        {
            get { return props.PropTags; }
        }

        public string Type
        {
            get { return Str(Tags.PR_ADDRTYPE); }
        }

        public string Address
        {
            get { return Str(Tags.PR_EMAIL_ADDRESS); }
        }

        public string SMTPAddress
        {
            get { return Str(Tags.PR_SMTP_ADDRESS); }
        }

        /// <summary>0: a mail user.</summary>
        public int DisplayType
        {
            get { return Int(Tags.PR_DISPLAY_TYPE); }
        }
    }
}
