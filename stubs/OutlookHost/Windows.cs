// Stand-in for Outlook's windows: the main window (explorer) with the add-in's ribbon buttons, the
// folder tree and the items of the current folder, and one window per opened item (inspector).
// Selecting a folder switches the explorer's folder, selecting items sets its selection, a double
// click opens the item, a ribbon button calls the add-in's callback. The window follows the
// mailbox through Redemption's store events.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Redemption;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookHost
{
    /// <summary>
    /// Shows the mailbox in a form: the explorer's folder tree, the items of its current folder and
    /// the add-in's explorer ribbon controls, and it opens an InspectorWindow for each new
    /// inspector. An updating flag keeps the tree and the list from writing back into the explorer
    /// while ShowFolders and ShowFolder refill them. Store, ribbon and inspector events can come on
    /// other threads, so they reach the form through Later, which drops them until the window
    /// handle exists. Unlike Outlook, whose ribbon has tabs, groups and menus, every clickable
    /// control with an id becomes a flat button here, and an inspector shows its item as read-only
    /// text, even a draft.
    /// </summary>
    class MainWindow : Form
    {
        readonly AddInDomain host;
        readonly FlowLayoutPanel ribbon = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36 };
        readonly TreeView folders = new TreeView { Dock = DockStyle.Left, Width = 220, HideSelection = false };
        readonly ListView items = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
        readonly RDOStore store;
        bool updating;

        public MainWindow(AddInDomain host)
        {
            this.host = host;
            Size = new Size(900, 600);
            items.Columns.Add("Item", 600);
            items.Columns.Add("Entry id", 250);
            Controls.Add(items);
            Controls.Add(folders);
            Controls.Add(ribbon);

            var explorer = host.Outlook.ActiveExplorer();
            explorer.FolderSwitch += () => ShowFolder();
            folders.AfterSelect += (s, e) =>
            {
                if (!updating && e.Node != null && ((Outlook.MAPIFolder)e.Node.Tag).EntryID != explorer.CurrentFolder.EntryID)
                    host.Commands.SwitchFolder((Outlook.MAPIFolder)e.Node.Tag);
            };
            items.SelectedIndexChanged += (s, e) =>
            {
                if (updating)
                    return;
                explorer.ClearSelection();
                foreach (ListViewItem row in items.SelectedItems)
                    explorer.AddToSelection(row.Tag);
            };
            items.DoubleClick += (s, e) =>
            {
                if (items.SelectedItems.Count > 0)
                    ((dynamic)items.SelectedItems[0].Tag).Display(false);
            };
            host.Outlook.Inspectors.NewInspector += inspector => Later(() => new InspectorWindow(host, inspector).Show());
            host.Ribbon.Invalidated += () => Later(ShowRibbon);

            // follow the mailbox: any saved, deleted or moved item or folder
            var session = RedemptionLoader.new_RDOSession();
            session.MAPIOBJECT = host.Outlook.Session.MAPIOBJECT;
            store = session.Stores.DefaultStore;
            store.OnMessageCreated += id => Later(ShowFolder);
            store.OnMessageModified += id => Later(ShowFolder);
            store.OnMessageDeleted += id => Later(ShowFolder);
            store.OnMessageMoved += id => Later(ShowFolder);
            store.OnFolderCreated += id => Later(ShowFolders);
            store.OnFolderDeleted += id => Later(ShowFolders);
            store.OnFolderModified += id => Later(ShowFolders);
            ShowFolders();
        }

        /// <summary>Runs on the window's thread when it gets there (events come from any thread).</summary>
        void Later(Action action)
        {
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke(action);
        }

        void ShowFolders()
        {
            updating = true;
            folders.BeginUpdate();
            folders.Nodes.Clear();
            foreach (Outlook.MAPIFolder f in host.Outlook.Session.DefaultStore.GetRootFolder().Folders)
                folders.Nodes.Add(Node(f));
            folders.ExpandAll();
            folders.EndUpdate();
            updating = false;
            ShowFolder();
        }

        static TreeNode Node(Outlook.MAPIFolder folder)
        {
            var node = new TreeNode(folder.Name) { Tag = folder };
            foreach (Outlook.MAPIFolder child in folder.Folders)
                node.Nodes.Add(Node(child));
            return node;
        }

        void ShowFolder()
        {
            var current = host.Outlook.ActiveExplorer().CurrentFolder;
            Text = host.Outlook.ActiveExplorer().Caption;
            updating = true;
            folders.SelectedNode = All(folders.Nodes).FirstOrDefault(n => ((Outlook.MAPIFolder)n.Tag).EntryID == current.EntryID);
            items.BeginUpdate();
            items.Items.Clear();
            foreach (object item in current.Items)
                items.Items.Add(new ListViewItem(new[] { Commands.Describe(item), (string)((dynamic)item).EntryID }) { Tag = item });
            items.EndUpdate();
            updating = false;
        }

        static System.Collections.Generic.IEnumerable<TreeNode> All(TreeNodeCollection nodes)
        {
            foreach (TreeNode n in nodes)
            {
                yield return n;
                foreach (var c in All(n.Nodes))
                    yield return c;
            }
        }

        /// <summary>The add-in's buttons of the explorer ribbon.</summary>
        public void ShowRibbon()
        {
            Buttons(host.Ribbon, ribbon, RibbonHost.ExplorerRibbonId, host.Outlook.ActiveExplorer());
        }

        internal static void Buttons(RibbonHost ribbonHost, FlowLayoutPanel panel, string ribbonId, object context)
        {
            panel.Controls.Clear();
            foreach (var control in ribbonHost.Controls(ribbonId))
            {
                string id = control.Attribute("id").Value;
                var button = new Button { Text = ribbonHost.Label(control, context), AutoSize = true };
                button.Click += (s, e) =>
                {
                    try
                    {
                        ribbonHost.Click(id);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error: " + AddInDomain.Unwrap(ex));
                    }
                };
                panel.Controls.Add(button);
            }
        }
    }

    /// <summary>An opened item: its subject, body and the add-in's buttons of the item's ribbon.</summary>
    class InspectorWindow : Form
    {
        bool closing;

        public InspectorWindow(AddInDomain host, Outlook.Inspector inspector)
        {
            object item = inspector.CurrentItem;
            Text = inspector.Caption;
            Size = new Size(600, 400);
            var ribbon = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36 };
            var body = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = Commands.Describe(item) + "\r\n\r\n" + ((dynamic)item).Body };
            Controls.Add(body);
            Controls.Add(ribbon);

            string ribbonId = RibbonHost.InspectorRibbonId(item);
            try
            {
                host.Ribbon.Load(ribbonId);
            }
            catch (Exception ex)
            {
                Console.WriteLine("The add-in failed in GetCustomUI(" + ribbonId + "): " + AddInDomain.Unwrap(ex));
            }
            Load += (s, e) => MainWindow.Buttons(host.Ribbon, ribbon, ribbonId, inspector);
            ((Outlook.InspectorEvents_10_Event)inspector).Close += () =>
            {
                if (!closing)
                    BeginInvoke((Action)Close);
            };
            FormClosed += (s, e) =>
            {
                closing = true;
                if (host.Outlook.Inspectors.Cast<Outlook.Inspector>().Contains(inspector))
                    inspector.Close(Outlook.OlInspectorClose.olDiscard);
            };
        }
    }
}
