// Stand-in for the Outlook object model (Microsoft.Office.Interop.Outlook): folders, folder and item
// collections (1-based) and stores, over the Redemption stand-in's mailbox.
using System;
using System.Collections;
using System.Linq;
using Microsoft.Office.Interop.Outlook.StandIn;
using Redemption;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// Only Name, EntryID, InAppFolderSyncObject, Items, Folders and Delete are here; Outlook's
    /// folder members such as Parent, FolderPath or MoveTo are missing.
    /// </summary>
    public class MAPIFolder
    {
        internal readonly Application App;
        internal readonly RDOFolder Rdo;

        internal MAPIFolder(Application app, RDOFolder rdo)
        {
            App = app;
            Rdo = rdo;
        }

        public string Name
        {
            get { return Rdo.Name; }
        }

        public string EntryID
        {
            get { return Rdo.EntryID; }
        }

        static readonly string syncTag = "http://schemas.microsoft.com/mapi/string/{00062008-0000-0000-C000-000000000046}/InAppFolderSyncObject";

        /// <summary>Whether the folder is synchronized in the Send/Receive group "Application Folders".</summary>
        public bool InAppFolderSyncObject
        {
            get { return Rdo[syncTag] is bool && (bool)Rdo[syncTag]; }
            set { Rdo[syncTag] = value; }
        }

        public Items Items
        {
            get { return new Items(App, Rdo.Items); }
        }

        public Folders Folders
        {
            get { return new Folders(App, Rdo.Folders); }
        }

        public void Delete()
        {
            Rdo.Delete();
        }
    }

    public class Folder : MAPIFolder
    {
        internal Folder(Application app, RDOFolder rdo) : base(app, rdo)
        {
        }
    }

    /// <summary>1-based subfolders.</summary>
    public class Folders : IEnumerable
    {
        readonly Application app;
        readonly RDOFolders rdo;

        internal Folders(Application app, RDOFolders rdo)
        {
            this.app = app;
            this.rdo = rdo;
        }

        public int Count
        {
            get { return rdo.Count; }
        }

        /// <summary>By 1-based index or by name.</summary>
        public MAPIFolder this[object Index]
        {
            get
            {
                var f = rdo.Item(Index);
                if (f == null)
                    throw new System.Runtime.InteropServices.COMException("The attempted operation failed. An object could not be found.", unchecked((int)0x8004010F));
                return new Folder(app, f);
            }
        }

        public MAPIFolder Add(string Name, object Type = null)
        {
            return new Folder(app, rdo.Add(Name, Type));
        }

        public IEnumerator GetEnumerator()
        {
            return rdo.Cast<RDOFolder>().Select(f => new Folder(app, f)).GetEnumerator();
        }
    }

    /// <summary>1-based items of a folder.</summary>
    public class Items : IEnumerable
    {
        readonly Application app;
        readonly RDOItems rdo;

        internal Items(Application app, RDOItems rdo)
        {
            this.app = app;
            this.rdo = rdo;
        }

        /// <summary>
        /// Unlike Outlook's Items, this one has no indexer, Add, Find, Restrict or Sort, so items
        /// can be reached only by enumerating them, and OutlookItem.Wrap wraps each one.
        /// </summary>
        public int Count
        {
            get { return rdo.Count; }
        }

        /// <summary>Deletes the item at the index.</summary>
        public void Remove(int Index)
        {
            rdo[Index].Delete(redDeleteFlags.dfMoveToDeletedItems);
        }

        public IEnumerator GetEnumerator()
        {
            return rdo.Cast<RDOMail>().Select(m => OutlookItem.Wrap(app, m)).GetEnumerator();
        }
    }

    public class Store
    {
        readonly Application app;
        readonly RDOStore rdo;

        internal Store(Application app, RDOStore rdo)
        {
            this.app = app;
            this.rdo = rdo;
        }

        /// <summary>The top of the store's folder tree (its IPM subtree).</summary>
        public MAPIFolder GetRootFolder()
        {
            return new Folder(app, rdo.IPMRootFolder);
        }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            return new Folder(app, rdo.GetDefaultFolder((rdoDefaultFolders)FolderType));
        }
    }
}
