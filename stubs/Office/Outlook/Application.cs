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
    public delegate void ApplicationEvents_11_ItemSendEventHandler(object Item, ref bool Cancel);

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

        public string Name
        {
            get { return "Outlook"; }
        }

        public string Version
        {
            get { return "16.0.0.0"; }
        }

        public NameSpace Session
        {
            get { return session; }
        }

        public NameSpace GetNamespace(string Type)
        {
            return session;
        }

        public Explorer ActiveExplorer()
        {
            return explorer;
        }

        public Inspector ActiveInspector()
        {
            return inspectors.Active;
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

        /// <summary>New mail arrived (the ids of the new items, comma-separated).</summary>
        public event ApplicationEvents_11_NewMailExEventHandler NewMailEx;

        /// <summary>An item is about to be sent; setting Cancel keeps it.</summary>
        public event ApplicationEvents_11_ItemSendEventHandler ItemSend;

        internal void OnNewMailEx(string entryIds)
        {
            NewMailEx?.Invoke(entryIds);
        }

        internal bool OnItemSend(object item)
        {
            bool cancel = false;
            ItemSend?.Invoke(item, ref cancel);
            return !cancel;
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

        public string Type
        {
            get { return "MAPI"; }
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
    public class SyncObjects : IEnumerable
    {
        readonly List<SyncObject> groups = new List<SyncObject> { new SyncObject("All Accounts") };

        internal SyncObjects()
        {
        }

        public int Count
        {
            get { return groups.Count; }
        }

        public SyncObject this[object Index]
        {
            get { return Index is string ? groups.FirstOrDefault(g => g.Name == (string)Index) : groups[Convert.ToInt32(Index) - 1]; }
        }

        public IEnumerator GetEnumerator()
        {
            return groups.GetEnumerator();
        }
    }

    public delegate void SyncObjectEvents_SyncStartEventHandler();
    public delegate void SyncObjectEvents_SyncEndEventHandler();

    /// <summary>
    /// A Send/Receive group. The mailbox is local and no server is there to send to or receive from,
    /// so a send/receive has nothing to transfer: Start raises SyncStart and SyncEnd straight away.
    /// </summary>
    public class SyncObject
    {
        internal SyncObject(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public event SyncObjectEvents_SyncStartEventHandler SyncStart;
        public event SyncObjectEvents_SyncEndEventHandler SyncEnd;

        public void Start()
        {
            SyncStart?.Invoke();
            SyncEnd?.Invoke();
        }

        public void Stop()
        {
        }
    }

    public delegate void ExplorerEvents_10_BeforeFolderSwitchEventHandler(object NewFolder, ref bool Cancel);
    public delegate void ExplorerEvents_10_FolderSwitchEventHandler();
    public delegate void ExplorerEvents_10_SelectionChangeEventHandler();
    public delegate void ExplorerEvents_10_InlineResponseCloseEventHandler();

    public interface ExplorerEvents_10_Event
    {
        event ExplorerEvents_10_BeforeFolderSwitchEventHandler BeforeFolderSwitch;
        event ExplorerEvents_10_FolderSwitchEventHandler FolderSwitch;
        event ExplorerEvents_10_SelectionChangeEventHandler SelectionChange;
        event ExplorerEvents_10_InlineResponseCloseEventHandler InlineResponseClose;
    }

    /// <summary>Outlook's main window: the folder shown, the items selected in it, the navigation pane.</summary>
    public class Explorer : ExplorerEvents_10_Event
    {
        readonly Application app;
        readonly List<object> selection = new List<object>();
        readonly NavigationPane navigationPane;
        readonly HashSet<OlPane> hiddenPanes = new HashSet<OlPane>();
        MAPIFolder currentFolder;

        internal Explorer(Application app, MAPIFolder folder)
        {
            this.app = app;
            currentFolder = folder;
            navigationPane = new NavigationPane(app);
        }

        public Application Application
        {
            get { return app; }
        }

        public string Caption
        {
            get { return currentFolder.Name + " - Outlook"; }
        }

        public event ExplorerEvents_10_BeforeFolderSwitchEventHandler BeforeFolderSwitch;
        public event ExplorerEvents_10_FolderSwitchEventHandler FolderSwitch;
        public event ExplorerEvents_10_SelectionChangeEventHandler SelectionChange;

        /// <summary>An inline response was closed (there is no inline response editor here: never raised).</summary>
        public event ExplorerEvents_10_InlineResponseCloseEventHandler InlineResponseClose;

        /// <summary>Switching raises BeforeFolderSwitch (which may cancel), then FolderSwitch and SelectionChange.</summary>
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
                SelectionChange?.Invoke();
            }
        }

        public Selection Selection
        {
            get { return new Selection(selection.ToList()); }
        }

        public void AddToSelection(object Item)
        {
            selection.Add(Item);
            SelectionChange?.Invoke();
        }

        public void ClearSelection()
        {
            selection.Clear();
            SelectionChange?.Invoke();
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

        public bool IsPaneVisible(OlPane Pane)
        {
            return !hiddenPanes.Contains(Pane);
        }

        public void ShowPane(OlPane Pane, bool Visible)
        {
            if (Visible)
                hiddenPanes.Remove(Pane);
            else
                hiddenPanes.Add(Pane);
        }
    }

    /// <summary>1-based selected items.</summary>
    public class Selection : IEnumerable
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

        public IEnumerator GetEnumerator()
        {
            return List.GetEnumerator();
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
    public class NavigationModules : IEnumerable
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
                var module = new NavigationModule(d.Item1, d.Item2);
                module.NavigationGroups.Create(d.Item3).NavigationFolders.Add(app.Session.GetDefaultFolder(d.Item4));
                return module;
            }).ToList();
        }

        public int Count
        {
            get { return modules.Count; }
        }

        public NavigationModule this[object Index]
        {
            get { return Index is string ? modules.FirstOrDefault(m => m.Name == (string)Index) : modules[Convert.ToInt32(Index) - 1]; }
        }

        public NavigationModule GetNavigationModule(OlNavigationModuleType ModuleType)
        {
            return modules.First(m => m.NavigationModuleType == ModuleType);
        }

        public IEnumerator GetEnumerator()
        {
            return modules.GetEnumerator();
        }
    }

    public class NavigationModule
    {
        internal NavigationModule(OlNavigationModuleType type, string name)
        {
            NavigationModuleType = type;
            Name = name;
            NavigationGroups = new NavigationGroups();
            Visible = true;
        }

        public OlNavigationModuleType NavigationModuleType { get; private set; }

        public string Name { get; private set; }

        public bool Visible { get; set; }

        public NavigationGroups NavigationGroups { get; private set; }
    }

    /// <summary>1-based groups of a navigation module.</summary>
    public class NavigationGroups : IEnumerable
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
            return Index is string ? groups.FirstOrDefault(g => g.Name == (string)Index) : groups[Convert.ToInt32(Index) - 1];
        }

        public NavigationGroup Create(string GroupDisplayName)
        {
            var g = new NavigationGroup(GroupDisplayName);
            groups.Add(g);
            return g;
        }

        public IEnumerator GetEnumerator()
        {
            return groups.GetEnumerator();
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
    public class NavigationFolders : IEnumerable
    {
        readonly List<NavigationFolder> folders = new List<NavigationFolder>();

        internal NavigationFolders()
        {
        }

        public int Count
        {
            get { return folders.Count; }
        }

        public NavigationFolder this[object Index]
        {
            get { return folders[Convert.ToInt32(Index) - 1]; }
        }

        public NavigationFolder Add(MAPIFolder Folder)
        {
            var f = new NavigationFolder(Folder);
            folders.Add(f);
            return f;
        }

        public IEnumerator GetEnumerator()
        {
            return folders.GetEnumerator();
        }
    }

    public class NavigationFolder
    {
        internal NavigationFolder(MAPIFolder folder)
        {
            Folder = folder;
            DisplayName = folder.Name;
        }

        public MAPIFolder Folder { get; private set; }

        public string DisplayName { get; set; }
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

        public int Count
        {
            get
            {
                lock (open)
                    return open.Count;
            }
        }

        public Inspector this[object Index]
        {
            get
            {
                lock (open)
                    return open[Convert.ToInt32(Index) - 1];
            }
        }

        /// <summary>A window was opened for an item.</summary>
        public event InspectorsEvents_NewInspectorEventHandler NewInspector;

        public Inspector Add(object Item)
        {
            return For((OutlookItem)Item, true);
        }

        internal Inspector Active
        {
            get
            {
                lock (open)
                    return open.LastOrDefault();
            }
        }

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

        public Application Application
        {
            get { return app; }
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

        public void Display(object Modal = null)
        {
            app.Inspectors.For(Item, true);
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
