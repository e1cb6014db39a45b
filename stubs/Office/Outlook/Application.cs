// Stand-in for the Outlook object model (Microsoft.Office.Interop.Outlook): the application, its MAPI
// namespace, the main window (explorer: current folder, selection, navigation pane and modules) and
// the item windows (inspectors), with the events the add-in and the host use. Outlook is not here:
// the mailbox is the Redemption stand-in's, the windows are whatever the host program shows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Outlook.StandIn;
using Redemption;

// the host program plays Outlook: it raises the application's events (new mail)
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("OutlookHost")]

namespace Microsoft.Office.Interop.Outlook
{
    public delegate void ApplicationEvents_11_NewMailExEventHandler(string EntryIDCollection);

    public class Application
    {
        readonly RDOSession rdo;
        readonly NameSpace session;
        readonly Explorer explorer;
        readonly Inspectors inspectors;

        /// <summary>Outlook over the mailbox of this AppDomain, with its main window showing the Inbox.</summary>
        public Application()
        {
            rdo = RedemptionLoader.new_RDOSession();
            rdo.Logon();
            session = new NameSpace(this, rdo);
            inspectors = new Inspectors(this);
            explorer = new Explorer(this, session.GetDefaultFolder(OlDefaultFolders.olFolderInbox));
        }

        public string Version
        {
            get { return "16.0.0.0"; }
        }

        public NameSpace Session
        {
            get { return session; }
        }

        public Explorer ActiveExplorer()
        {
            return explorer;
        }

        public Inspectors Inspectors
        {
            get { return inspectors; }
        }

        /// <summary>A new, unsaved item of the kind, in its default folder (mail: Drafts).</summary>
        public dynamic CreateItem(OlItemType ItemType)
        {
            rdoDefaultFolders folder;
            string cls = null;
            switch (ItemType)
            {
                case OlItemType.olAppointmentItem: folder = rdoDefaultFolders.olFolderCalendar; break;
                case OlItemType.olContactItem: folder = rdoDefaultFolders.olFolderContacts; break;
                case OlItemType.olTaskItem: folder = rdoDefaultFolders.olFolderTasks; break;
                case OlItemType.olJournalItem: folder = rdoDefaultFolders.olFolderJournal; break;
                case OlItemType.olNoteItem: folder = rdoDefaultFolders.olFolderNotes; break;
                case OlItemType.olPostItem: folder = rdoDefaultFolders.olFolderInbox; cls = "IPM.Post"; break;
                default: folder = rdoDefaultFolders.olFolderDrafts; cls = "IPM.Note"; break;
            }
            return OutlookItem.Wrap(this, rdo.GetDefaultFolder(folder).Items.Add(cls));
        }

        /// <summary>New mail arrived (the ids of the new items, comma-separated); the host raises it when it delivers.</summary>
        public event ApplicationEvents_11_NewMailExEventHandler NewMailEx;

        internal void OnNewMailEx(string entryIds)
        {
            NewMailEx?.Invoke(entryIds);
        }
    }

    public class NameSpace
    {
        readonly Application app;
        readonly RDOSession rdo;

        internal NameSpace(Application app, RDOSession rdo)
        {
            this.app = app;
            this.rdo = rdo;
        }

        public Application Application
        {
            get { return app; }
        }

        /// <summary>The MAPI session (IMAPISession); an RDOSession given it shares Outlook's logon.</summary>
        public object MAPIOBJECT
        {
            get { return rdo.MAPIOBJECT; }
        }

        public object GetItemFromID(string EntryIDItem, object EntryIDStore = null)
        {
            return OutlookItem.Wrap(app, rdo.GetMessageFromID(EntryIDItem, EntryIDStore));
        }

        public MAPIFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore = null)
        {
            return new Folder(app, rdo.GetFolderFromID(EntryIDFolder, EntryIDStore));
        }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            return new Folder(app, rdo.GetDefaultFolder((rdoDefaultFolders)FolderType));
        }

        public Store DefaultStore
        {
            get { return new Store(app, rdo.Stores.DefaultStore); }
        }

        /// <summary>The Send/Receive groups.</summary>
        public SyncObjects SyncObjects
        {
            get { return syncObjects; }
        }

        readonly SyncObjects syncObjects = new SyncObjects();

        /// <summary>Online when the default store belongs to an Exchange account, else no Exchange.</summary>
        public OlExchangeConnectionMode ExchangeConnectionMode
        {
            get
            {
                string store = rdo.Stores.DefaultStore.EntryID;
                bool exchange = rdo.Accounts.Cast<RDOAccount>().Any(a => a.IsExchange && a.DeliveryStore != null && a.DeliveryStore.EntryID == store);
                return exchange ? OlExchangeConnectionMode.olCachedConnectedFull : OlExchangeConnectionMode.olNoExchange;
            }
        }
    }

    /// <summary>1-based Send/Receive groups; the profile has the one group "All Accounts".</summary>
    public class SyncObjects
    {
        readonly List<SyncObject> groups = new List<SyncObject> { new SyncObject() };

        internal SyncObjects()
        {
        }

        public int Count
        {
            get { return groups.Count; }
        }

        public SyncObject this[object Index]
        {
            get { return groups[Convert.ToInt32(Index) - 1]; }
        }
    }

    public delegate void SyncObjectEvents_SyncEndEventHandler();

    /// <summary>
    /// A Send/Receive group. The mailbox is local and no server is there to send to or receive from,
    /// so a send/receive has nothing to transfer: Start raises SyncEnd straight away.
    /// </summary>
    public class SyncObject
    {
        internal SyncObject()
        {
        }

        public event SyncObjectEvents_SyncEndEventHandler SyncEnd;

        public void Start()
        {
            SyncEnd?.Invoke();
        }
    }

    public delegate void ExplorerEvents_10_BeforeFolderSwitchEventHandler(object NewFolder, ref bool Cancel);
    public delegate void ExplorerEvents_10_FolderSwitchEventHandler();
    public delegate void ExplorerEvents_10_InlineResponseCloseEventHandler();

    public interface ExplorerEvents_10_Event
    {
        event ExplorerEvents_10_BeforeFolderSwitchEventHandler BeforeFolderSwitch;
        event ExplorerEvents_10_FolderSwitchEventHandler FolderSwitch;
        event ExplorerEvents_10_InlineResponseCloseEventHandler InlineResponseClose;
    }

    /// <summary>Outlook's main window: the folder shown, the items selected in it, the navigation pane.</summary>
    public class Explorer : ExplorerEvents_10_Event
    {
        readonly List<object> selection = new List<object>();
        readonly NavigationPane navigationPane;
        MAPIFolder currentFolder;

        internal Explorer(Application app, MAPIFolder folder)
        {
            currentFolder = folder;
            navigationPane = new NavigationPane(app);
        }

        public string Caption
        {
            get { return currentFolder.Name + " - Outlook"; }
        }

        public event ExplorerEvents_10_BeforeFolderSwitchEventHandler BeforeFolderSwitch;
        public event ExplorerEvents_10_FolderSwitchEventHandler FolderSwitch;

        /// <summary>An inline response was closed (there is no inline response editor here: never raised).</summary>
        public event ExplorerEvents_10_InlineResponseCloseEventHandler InlineResponseClose;

        /// <summary>Switching raises BeforeFolderSwitch (which may cancel), then FolderSwitch.</summary>
        public MAPIFolder CurrentFolder
        {
            get { return currentFolder; }
            set
            {
                bool cancel = false;
                BeforeFolderSwitch?.Invoke(value, ref cancel);
                if (cancel)
                    return;
                currentFolder = value;
                selection.Clear();
                FolderSwitch?.Invoke();
            }
        }

        public Selection Selection
        {
            get { return new Selection(selection.ToList()); }
        }

        public void AddToSelection(object Item)
        {
            selection.Add(Item);
        }

        public void ClearSelection()
        {
            selection.Clear();
        }

        /// <summary>The reply being written in the reading pane: there is no such editor here, so none.</summary>
        public dynamic ActiveInlineResponse
        {
            get { return null; }
        }

        public object ActiveInlineResponseWordEditor
        {
            get { return null; }
        }

        public NavigationPane NavigationPane
        {
            get { return navigationPane; }
        }

        /// <summary>The host's window shows every pane (its folder tree is the navigation pane).</summary>
        public bool IsPaneVisible(OlPane Pane)
        {
            return true;
        }
    }

    /// <summary>1-based selected items.</summary>
    public class Selection
    {
        internal readonly List<object> List;

        internal Selection(List<object> items)
        {
            List = items;
        }

        public int Count
        {
            get { return List.Count; }
        }

        public object this[object Index]
        {
            get { return List[Convert.ToInt32(Index) - 1]; }
        }

        public virtual OlObjectClass Class
        {
            get { return OlObjectClass.olSelection; }
        }
    }

    /// <summary>Attachments selected in an item.</summary>
    public class AttachmentSelection : Selection
    {
        readonly object parent;

        internal AttachmentSelection(object parent, List<object> attachments) : base(attachments)
        {
            this.parent = parent;
        }

        public override OlObjectClass Class
        {
            get { return OlObjectClass.olAttachmentSelection; }
        }

        /// <summary>The item the attachments belong to.</summary>
        public dynamic Parent
        {
            get { return parent; }
        }
    }

    public class NavigationPane
    {
        readonly NavigationModules modules;

        internal NavigationPane(Application app)
        {
            modules = new NavigationModules(app);
        }

        public NavigationModules Modules
        {
            get { return modules; }
        }

        public bool IsCollapsed { get; set; }
    }

    /// <summary>The modules of the navigation pane (Mail, Calendar, Contacts, Tasks, Notes, Journal).</summary>
    public class NavigationModules
    {
        readonly List<NavigationModule> modules;

        internal NavigationModules(Application app)
        {
            var defaults = new[]
            {
                Tuple.Create(OlNavigationModuleType.olModuleMail, "Mail", "Favorites", OlDefaultFolders.olFolderInbox),
                Tuple.Create(OlNavigationModuleType.olModuleCalendar, "Calendar", "My Calendars", OlDefaultFolders.olFolderCalendar),
                Tuple.Create(OlNavigationModuleType.olModuleContacts, "Contacts", "My Contacts", OlDefaultFolders.olFolderContacts),
                Tuple.Create(OlNavigationModuleType.olModuleTasks, "Tasks", "My Tasks", OlDefaultFolders.olFolderTasks),
                Tuple.Create(OlNavigationModuleType.olModuleNotes, "Notes", "My Notes", OlDefaultFolders.olFolderNotes),
                Tuple.Create(OlNavigationModuleType.olModuleJournal, "Journal", "My Journals", OlDefaultFolders.olFolderJournal)
            };
            modules = defaults.Select(d =>
            {
                var module = new NavigationModule(d.Item1);
                module.NavigationGroups.Create(d.Item3).NavigationFolders.Add(app.Session.GetDefaultFolder(d.Item4));
                return module;
            }).ToList();
        }

        public NavigationModule GetNavigationModule(OlNavigationModuleType ModuleType)
        {
            return modules.First(m => m.NavigationModuleType == ModuleType);
        }
    }

    public class NavigationModule
    {
        internal NavigationModule(OlNavigationModuleType type)
        {
            NavigationModuleType = type;
            NavigationGroups = new NavigationGroups();
        }

        public OlNavigationModuleType NavigationModuleType { get; private set; }

        public NavigationGroups NavigationGroups { get; private set; }
    }

    /// <summary>1-based groups of a navigation module.</summary>
    public class NavigationGroups
    {
        readonly List<NavigationGroup> groups = new List<NavigationGroup>();

        internal NavigationGroups()
        {
        }

        public int Count
        {
            get { return groups.Count; }
        }

        public NavigationGroup Item(object Index)
        {
            return groups[Convert.ToInt32(Index) - 1];
        }

        public NavigationGroup Create(string GroupDisplayName)
        {
            var g = new NavigationGroup(GroupDisplayName);
            groups.Add(g);
            return g;
        }
    }

    public class NavigationGroup
    {
        internal NavigationGroup(string name)
        {
            Name = name;
            NavigationFolders = new NavigationFolders();
        }

        public string Name { get; set; }

        public NavigationFolders NavigationFolders { get; private set; }
    }

    /// <summary>1-based folders shown in a navigation group.</summary>
    public class NavigationFolders
    {
        readonly List<NavigationFolder> folders = new List<NavigationFolder>();

        internal NavigationFolders()
        {
        }

        public NavigationFolder Add(MAPIFolder Folder)
        {
            var f = new NavigationFolder(Folder);
            folders.Add(f);
            return f;
        }
    }

    public class NavigationFolder
    {
        internal NavigationFolder(MAPIFolder folder)
        {
            Folder = folder;
        }

        public MAPIFolder Folder { get; private set; }
    }

    public delegate void InspectorsEvents_NewInspectorEventHandler(Inspector Inspector);

    /// <summary>The open item windows.</summary>
    public class Inspectors : IEnumerable
    {
        readonly Application app;
        readonly List<Inspector> known = new List<Inspector>();
        readonly List<Inspector> open = new List<Inspector>();

        internal Inspectors(Application app)
        {
            this.app = app;
        }

        /// <summary>A window was opened for an item.</summary>
        public event InspectorsEvents_NewInspectorEventHandler NewInspector;

        /// <summary>The item's inspector (one per message); display opens it and raises NewInspector once.</summary>
        internal Inspector For(OutlookItem item, bool display)
        {
            Inspector inspector;
            bool opened = false;
            lock (open)
            {
                inspector = known.FirstOrDefault(i => i.Item.MAPIOBJECT == item.MAPIOBJECT);
                if (inspector == null)
                {
                    inspector = new Inspector(app, item);
                    known.Add(inspector);
                }
                if (display && !open.Contains(inspector))
                {
                    open.Add(inspector);
                    opened = true;
                }
            }
            if (opened)
                NewInspector?.Invoke(inspector);
            return inspector;
        }

        internal void Closed(Inspector inspector)
        {
            lock (open)
            {
                open.Remove(inspector);
                known.Remove(inspector);
            }
        }

        public IEnumerator GetEnumerator()
        {
            lock (open)
                return open.ToList().GetEnumerator();
        }
    }

    public delegate void InspectorEvents_10_CloseEventHandler();

    public interface InspectorEvents_10_Event
    {
        event InspectorEvents_10_CloseEventHandler Close;
    }

    /// <summary>An item window; its body editor is a Word document.</summary>
    public class Inspector : InspectorEvents_10_Event
    {
        readonly Application app;
        internal readonly OutlookItem Item;
        Word.Document wordEditor;
        InspectorEvents_10_CloseEventHandler close;

        internal Inspector(Application app, OutlookItem item)
        {
            this.app = app;
            Item = item;
        }

        public string Caption
        {
            get { return Item.Subject; }
        }

        public object CurrentItem
        {
            get { return Item; }
        }

        /// <summary>The Word document editing the item's body.</summary>
        public object WordEditor
        {
            get { return wordEditor ?? (wordEditor = new Word.Document(() => Item.Body)); }
        }

        /// <summary>Closes the window (saving the item first with olSave) and raises Close.</summary>
        public void Close(OlInspectorClose SaveMode)
        {
            if (SaveMode == OlInspectorClose.olSave)
                Item.Save();
            app.Inspectors.Closed(this);
            close?.Invoke();
        }

        event InspectorEvents_10_CloseEventHandler InspectorEvents_10_Event.Close
        {
            add { close += value; }
            remove { close -= value; }
        }
    }
}
