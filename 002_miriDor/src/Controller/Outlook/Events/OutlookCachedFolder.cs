using System;
using Redemption;
using miriDor.Utilities;

namespace miriDor.Controller.Outlook.Events
{
    /// <summary>
    /// A folder the event provider watches. It keeps the folder's entry id; unless the store's own
    /// events are enough, it also holds the folder's item collection and forwards its item events
    /// until Release.
    /// </summary>
    internal class OutlookCachedFolder
    {
        private RDOFolder folder;
        private RDOItems items;
        private System.Action collectionModified;
        private System.Action<RDOMail> itemAdd;
        private System.Action<RDOMail> itemChange;

        public string EntryId { get; private set; }

        /// <summary>
        /// Only the id is kept (and the folder released) when storeEventsOnly is set.
        /// </summary>
        public OutlookCachedFolder(RDOFolder folder, bool storeEventsOnly, System.Action collectionModified, System.Action<RDOMail> itemAdd, System.Action<RDOMail> itemChange)
        {
            this.EntryId = folder.EntryID;
            if (storeEventsOnly)
            {
                ComUtil.FinalReleaseObject(folder);
                return;
            }

            this.folder = folder;
            this.collectionModified = collectionModified;
            this.itemAdd = itemAdd;
            this.itemChange = itemChange;
            this.items = folder.Items;
            this.items.ItemAdd += items_ItemAdd;
            this.items.ItemChange += items_ItemChange;
            this.items.CollectionModified += items_CollectionModified;
        }

        private void items_ItemAdd(object item)
        {
            itemAdd(item as RDOMail);
        }

        private void items_ItemChange(object item)
        {
            itemChange(item as RDOMail);
        }

        private void items_CollectionModified()
        {
            collectionModified();
        }

        /// <summary>
        /// Stops forwarding and drops the COM references; the entry id stays readable.
        /// </summary>
        public void Release()
        {
            if (items != null)
            {
                items.ItemAdd -= items_ItemAdd;
                items.ItemChange -= items_ItemChange;
                items.CollectionModified -= items_CollectionModified;
            }
            ComUtil.FinalReleaseObjects(items, folder);
            items = null;
            folder = null;
        }
    }
}
