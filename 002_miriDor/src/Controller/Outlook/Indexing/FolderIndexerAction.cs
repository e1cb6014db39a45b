/*
 * Compares the application-created Outlook folders in the user's store with the folder rows in the
 * message database, and queues Create, Update and Delete folder events to bring the database in
 * line. DoProcessing first indexes every database folder by a key, then walks the default folder
 * of each event source type and scans its subfolders. ScanFolder removes each store folder it
 * matches from that index. Whatever is left in the index when the walk ends is reported as
 * deleted. The class runs asynchronously with priority 2.
 */
using Redemption;
using System;
using System.Collections.Generic;
using miriDor.Controller.Outlook.Events;
using miriDor.Controller.Outlook.Mapper;
using miriDor.Event;
using miriDor.Model.DataProvider;
using miriDor.Model.Entities;
using miriDor.Settings;
using miriDor.Utilities;

namespace miriDor.Controller.Outlook.Indexing
{
    using miriDor.Action.Annotations;

    [Priority(2)]
    [AsyncAction]
    class FolderIndexerAction : BaseIndexerAction
    {
        public FolderIndexerAction(
            [MessageProvider] IDataProvider messageDataProvider,
            IMapiProvider sessionProv, 
            UserParameters param, 
            IOutlookEventScheduler eventScheduler, 
            OutlookEventFactory eventFactory)
            : base(sessionProv, messageDataProvider, param, eventScheduler, eventFactory, "Indexer of folders")
        {
            databaseFolders = new Dictionary<string, Folder>();
        }

        /// <summary>
        /// The key is defaultItemType, appNamespace and externalId joined with no separator. For
        /// example, "Mail", "ns" and "42" give "Mailns42". Database folders and store folders use
        /// the same key.
        /// </summary>
        Dictionary<string, Folder> databaseFolders;

        protected override bool DoProcessing()
        {
            OutlookEventSource[] types = (OutlookEventSource[])Enum.GetValues(typeof(OutlookEventSource));
            RDOStore store = OutlookInbox.GetUserStoreWithIPMSubtree(OutlookSession, UserParameters);

            var folders = DataContext.Fetch<Folder>();
            foreach (var folder in folders) 
            {
                string hash = folder.defaultItemType + folder.appNamespace + folder.externalId;
                // If two database folders produce the same key, the one fetched later replaces the
                // earlier one.
                databaseFolders[hash] = folder;
            }

            foreach (OutlookEventSource eventType in types)
            {
                // Event sources with no implementation are skipped, and so is Folder itself,
                // because it has no default folder of its own.
                if (OutlookEventTypeExtensions.GetEventTypeImpl(eventType) == null || eventType == OutlookEventSource.Folder) 
                    continue;

                var enumMapper = OutlookEnumMapper.From<OutlookEventSource>().To<rdoDefaultFolders>();
                var desType = enumMapper.GetValue(eventType);

                // The event source is mapped to a Redemption default folder, and that folder's
                // subfolders are scanned. Each subfolder is released once scanned.
                RDOFolder[] folders2 = EnumSubfolders(desType, store);
                foreach (RDOFolder f in folders2) {
                    ScanFolder(f);
                    ComUtil.FinalReleaseObject(f);
                }
            }

            // Any entry still present was never matched by a store folder during the scan, so a
            // Delete event is queued for it using the stored IDs.
            if (databaseFolders.Count > 0)
            {
                foreach (Folder folder in databaseFolders.Values)
                {
                    OutlookEvent evt = EventFactory.CreateEvent(OutlookEventSource.Folder);

                    evt.EventType = OutlookEventType.Delete;
                    evt.EntryId = folder.entryId;
                    evt.ParentEntryId = folder.parentEntryId;
                    evt.StoreEntryId = folder.storeId;

                    EventScheduler.EnqueueEvent(evt);
                }
            }


            return true;
        }


        private void ScanFolder(RDOFolder folder)
        {
            Folder f = folder.AsFolderEntity();

            // Folders the application did not create are ignored entirely. They produce no event
            // and are not removed from the index.
            if (!f.IsAppCreated())
                return;

            string hash = f.defaultItemType + f.appNamespace + f.externalId;
            if (!databaseFolders.ContainsKey(hash))
            {
                // A key found in the store but not in the database means a new folder, so a Create
                // event is queued.
                OutlookEvent evt = EventFactory.CreateEvent(OutlookEventSource.Folder);
                evt.EventType = OutlookEventType.Create;
                evt.EntryId = f.entryId;
                evt.ParentEntryId = f.parentEntryId;
                evt.StoreEntryId = f.storeId;               
                EventScheduler.EnqueueEvent(evt);
            }
            else {
                if (!f.EqualsEntity(databaseFolders[hash]))
                {
                    OutlookEvent evt = EventFactory.CreateEvent(OutlookEventSource.Folder);
                    evt.EventType = OutlookEventType.Update;
                    evt.EntryId = f.entryId;
                    // OldEntryId carries the database entry ID, because the store folder's entry
                    // ID may differ from it.
                    evt.OldEntryId = databaseFolders[hash].entryId;
                    evt.ParentEntryId = f.parentEntryId;
                    evt.StoreEntryId = f.storeId;
                    EventScheduler.EnqueueEvent(evt);
                }

                // The match is removed whether or not the folder changed, so that it is not
                // reported as deleted.
                databaseFolders.Remove(hash);
            }
        }
    }
}
