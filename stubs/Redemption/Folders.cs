// Stand-in for Redemption (Interop.Redemption): folders, subfolder and item collections (1-based, as
// COM collections are), and the item events (ItemAdd, ItemChange, ItemRemove, CollectionModified) the
// in-memory mailbox (Mailbox.cs) raises for the folder's items.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Redemption
{
    /// <summary>
    /// Wraps the in-memory mailbox's FolderData and MessageRecord objects. Each property read or
    /// collection access copies what it needs under Mailbox.Sync, so a collection is a snapshot
    /// taken at that call, and an index is checked against the list of that moment. Writes and
    /// deletions go to Mailbox, whose Changed event RDOItems narrows to its own folder and hidden
    /// flag before raising ItemAdd, ItemChange or CollectionModified, and only once a handler has
    /// been added.
    /// </summary>
    public class RDOFolder : _MAPIProp
    {
        internal readonly FolderData F;
        internal readonly RDOSession S;

        internal RDOFolder(RDOSession session, FolderData data)
        {
            S = session;
            F = data;
        }

        internal override object GetProp(int tag)
        {
            switch (Tags.Id(tag))
            {
                case 0x0FFF: // PR_ENTRYID
                case 0x0FF9: // PR_RECORD_KEY
                    return Variant.Bytes(F.EntryId);
                case 0x0E09: // PR_PARENT_ENTRYID (the root is its own parent)
                    return Variant.Bytes((F.Parent ?? F).EntryId);
                case 0x0FFB: // PR_STORE_ENTRYID
                    return Variant.Bytes(F.Store.EntryId);
                case 0x3602: // PR_CONTENT_COUNT
                    lock (Mailbox.Sync)
                        return F.Items.Count;
                default:
                    lock (Mailbox.Sync)
                        return F.Props.Get(tag);
            }
        }

        internal override void SetProp(int tag, object value)
        {
            lock (Mailbox.Sync)
                F.Props.Set(tag, value);
        }

        internal override IEnumerable<int> PropTags
        {
            get
            {
                lock (Mailbox.Sync)
                    return F.Props.PropTags.Concat(new[] { Tags.PR_ENTRYID, Tags.PR_PARENT_ENTRYID, Tags.PR_STORE_ENTRYID, Tags.PR_CONTENT_COUNT }).ToList();
            }
        }

        public string EntryID
        {
            get { return F.EntryId; }
        }

        public string StoreID
        {
            get { return F.Store.EntryId; }
        }

        public string Name
        {
            get { return Str(Tags.PR_DISPLAY_NAME); }
        }

        /// <summary>An rdoItemType value.</summary>
        public int DefaultItemType
        {
            get { return F.DefaultItemType; }
        }

        public RDOItems Items
        {
            get { return new RDOItems(this, false); }
        }

        /// <summary>The folder's associated (hidden) messages.</summary>
        public RDOItems HiddenItems
        {
            get { return new RDOItems(this, true); }
        }

        public RDOFolders Folders
        {
            get { return new RDOFolders(this); }
        }

        public RDOStore Store
        {
            get { return new RDOStore(S, F.Store); }
        }

        /// <summary>Folder properties are written at once; Save reports the change (OnFolderModified).</summary>
        public void Save()
        {
            Mailbox.FolderModified(F);
        }

        public void Delete()
        {
            Mailbox.DeleteFolder(F);
        }
    }

    /// <summary>1-based subfolders of a folder.</summary>
    public class RDOFolders : IEnumerable
    {
        readonly RDOFolder parent;

        internal RDOFolders(RDOFolder parent)
        {
            this.parent = parent;
        }

        List<FolderData> List
        {
            get
            {
                lock (Mailbox.Sync)
                    return parent.F.Folders.ToList();
            }
        }

        public int Count
        {
            get { return List.Count; }
        }

        [IndexerName("_Item")]
        public RDOFolder this[int Index]
        {
            get { return Item(Index); }
        }

        /// <summary>By 1-based index or by name; null when there is none.</summary>
        public RDOFolder Item(object Index)
        {
            var list = List;
            var name = Index as string;
            var f = name != null
                ? list.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
                : list.ElementAtOrDefault(Convert.ToInt32(Index) - 1);
            return f == null ? null : new RDOFolder(parent.S, f);
        }

        /// <summary>A new subfolder holding the parent's kind of items.</summary>
        public RDOFolder Add(string Name, object Type = null)
        {
            // The Type argument is ignored in this stub, so the new folder always takes the
            // parent's kind of items, whereas Redemption uses Type to choose the new folder's
            // kind.
            return new RDOFolder(parent.S, Mailbox.CreateFolder(parent.F, Name));
        }

        public IEnumerator GetEnumerator()
        {
            return List.Select(f => new RDOFolder(parent.S, f)).GetEnumerator();
        }
    }

    public delegate void IRDOItemsEvents_ItemAddEventHandler(RDOMail Item);
    public delegate void IRDOItemsEvents_ItemChangeEventHandler(RDOMail Item);
    public delegate void IRDOItemsEvents_CollectionModifiedEventHandler();

    /// <summary>
    /// 1-based messages (or hidden messages) of a folder. Events: ItemAdd (saved into or moved into the
    /// folder), ItemChange (saved again), CollectionModified (an item deleted or moved out: it can no
    /// longer be handed over, the collection has to be read again).
    /// </summary>
    public class RDOItems : IEnumerable
    {
        readonly RDOFolder folder;
        readonly bool hidden;

        internal RDOItems(RDOFolder folder, bool hidden)
        {
            this.folder = folder;
            this.hidden = hidden;
        }

        List<MessageRecord> List
        {
            get
            {
                lock (Mailbox.Sync)
                    return (hidden ? folder.F.Hidden : folder.F.Items).ToList();
            }
        }

        public int Count
        {
            get { return List.Count; }
        }

        [IndexerName("_Item")]
        public RDOMail this[int Index]
        {
            get
            {
                var list = List;
                if (Index < 1 || Index > list.Count)
                    throw new IndexOutOfRangeException("Item index " + Index + " out of range 1.." + list.Count);
                return RDOMail.Create(folder.S, MessageHandle.Open(list[Index - 1]));
            }
        }

        /// <summary>A new, unsaved message of the given class (default: the folder's kind of item).</summary>
        public RDOMail Add(object MessageClass = null)
        {
            string cls = MessageClass as string;
            if (string.IsNullOrEmpty(cls))
            {
                switch ((rdoItemType)folder.F.DefaultItemType)
                {
                    case rdoItemType.olAppointmentItem: cls = "IPM.Appointment"; break;
                    case rdoItemType.olContactItem: cls = "IPM.Contact"; break;
                    case rdoItemType.olTaskItem: cls = "IPM.Task"; break;
                    case rdoItemType.olJournalItem: cls = "IPM.Activity"; break;
                    case rdoItemType.olNoteItem: cls = "IPM.StickyNote"; break;
                    default: cls = "IPM.Note"; break;
                }
            }
            return RDOMail.Create(folder.S, MessageHandle.New(folder.F, hidden, cls));
        }

        /// <summary>
        /// First message matching an Outlook-style filter: comparisons of item properties joined by AND,
        /// e.g. "Subject='velveto.folderIdentification'" or "[MessageClass] = 'IPM.Note' AND [UnRead] = True".
        /// </summary>
        public RDOMail Find(string Filter)
        {
            var conditions = Regex.Split(Filter, @"\s+AND\s+", RegexOptions.IgnoreCase)
                .Select(c => Regex.Match(c.Trim(), @"^\[?(\w+)\]?\s*(=|<>|>=|<=|>|<)\s*(.+)$"))
                .ToList();
            if (conditions.Any(m => !m.Success))
                throw new ArgumentException("Filter not understood: " + Filter);
            foreach (var record in List)
            {
                var mail = RDOMail.Create(folder.S, MessageHandle.Open(record));
                if (conditions.All(m => Matches(mail, m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value.Trim())))
                    return mail;
            }
            return null;
        }

        static bool Matches(RDOMail mail, string property, string op, string literal)
        {
            var p = mail.GetType().GetProperty(property);
            if (p == null)
                throw new ArgumentException("Unknown property in filter: " + property);
            object value = p.GetValue(mail, null);
            if (literal.Length >= 2 && (literal[0] == '\'' || literal[0] == '"') && literal[literal.Length - 1] == literal[0])
                literal = literal.Substring(1, literal.Length - 2).Replace("''", "'");
            int cmp;
            if (value is DateTime)
                cmp = ((DateTime)value).CompareTo(DateTime.Parse(literal, CultureInfo.InvariantCulture));
            else if (value is bool)
                cmp = ((bool)value).CompareTo(bool.Parse(literal));
            else if (value is int || value is Enum)
                cmp = Convert.ToInt32(value).CompareTo(int.Parse(literal, CultureInfo.InvariantCulture));
            else
                cmp = string.Compare(Convert.ToString(value, CultureInfo.InvariantCulture), literal, StringComparison.OrdinalIgnoreCase);
            switch (op)
            {
                case "=": return cmp == 0;
                case "<>": return cmp != 0;
                case ">": return cmp > 0;
                case "<": return cmp < 0;
                case ">=": return cmp >= 0;
                default: return cmp <= 0;
            }
        }

        /// <summary>The contents table of the folder (saved messages).</summary>
        public MAPITable MAPITable
        {
            get { return new MAPITable(() => List.Select(r => (Func<int, object>)(tag => Row(r, tag))).ToList()); }
        }

        static object Row(MessageRecord r, int tag)
        {
            lock (Mailbox.Sync)
                return Mailbox.MessageProp(r.Content, r, r.Folder, tag);
        }

        public IEnumerator GetEnumerator()
        {
            return List.Select(r => RDOMail.Create(folder.S, MessageHandle.Open(r))).GetEnumerator();
        }

        IRDOItemsEvents_ItemAddEventHandler itemAdd;
        IRDOItemsEvents_ItemChangeEventHandler itemChange;
        IRDOItemsEvents_CollectionModifiedEventHandler collectionModified;
        bool hooked;

        void Hook()
        {
            if (!hooked)
            {
                hooked = true;
                Mailbox.Changed += OnChange;
            }
        }

        public event IRDOItemsEvents_ItemAddEventHandler ItemAdd { add { itemAdd += value; Hook(); } remove { itemAdd -= value; } }
        public event IRDOItemsEvents_ItemChangeEventHandler ItemChange { add { itemChange += value; Hook(); } remove { itemChange -= value; } }
        public event IRDOItemsEvents_CollectionModifiedEventHandler CollectionModified { add { collectionModified += value; Hook(); } remove { collectionModified -= value; } }

        void OnChange(Change c)
        {
            if (c.Record == null || c.Associated != hidden)
                return;
            bool here = c.Folder == folder.F && !c.Record.Deleted, left = false;
            switch (c.Kind)
            {
                case ChangeKind.MessageCreated:
                    if (here && itemAdd != null)
                        itemAdd(RDOMail.Create(folder.S, MessageHandle.Open(c.Record)));
                    break;
                case ChangeKind.MessageModified:
                    if (here && itemChange != null)
                        itemChange(RDOMail.Create(folder.S, MessageHandle.Open(c.Record)));
                    break;
                case ChangeKind.MessageMoved:
                    if (here && itemAdd != null)
                        itemAdd(RDOMail.Create(folder.S, MessageHandle.Open(c.Record)));
                    left = c.OldFolder == folder.F;
                    break;
                case ChangeKind.MessageDeleted:
                    left = c.Folder == folder.F;
                    break;
            }
            if (left)
                collectionModified?.Invoke();
        }
    }
}
