/*
 * Turns Redemption notifications from one watched MAPI store and its folders into OutlookEvent
 * objects and hands them to the event scheduler, except folder collection changes, which queue an
 * indexing job instead. Each handler resolves the affected message or folder by entry ID, asks the
 * event factory for an event of the matching source, fills in entry, parent and store IDs, and
 * marks it Create, Update or Delete. The pstFolders list is the shared filter: several handlers
 * consult IsFolderWatchActive, so items outside watched folders are dropped or, when moved out,
 * reported as deletions. Handlers catch and log exceptions rather than letting them escape.
 * UninitializeEventing releases the cached folders, the store and the session, once.
 */
#region

using System;
using System.Collections.Generic;
using Redemption;
using miriDor.Utilities;
using miriDor.Utilities.Logging;

#endregion

namespace miriDor.Controller.Outlook.Events
{
    internal partial class OutlookStoreEventProvider
    {
        #region Fields

        /// <summary>
        /// Receives built events through EnqueueEvent; these handlers only build and enqueue them.
        /// </summary>
        private IOutlookEventScheduler eventScheduler;
        /// <summary>
        /// Chooses the concrete event for a source; it may return null, and the item builders treat
        /// null as a reason to skip.
        /// </summary>
        private OutlookEventFactory eventFactory;
        private IMapiProvider mapiProvider;
        private Settings.UserParameters userParameters;
        private Indexing.OutlookIndexerJobQueue indexerQueue;
        /// <summary>
        /// Set once UninitializeEventing has released the COM objects, so a second call does
        /// nothing.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Passed through to AddFolderItems when a watched folder gains a new subfolder.
        /// </summary>
        private bool storeEventsOnly;
        /// <summary>
        /// Stamped onto events built from IDs alone; events built from an opened item take the
        /// store ID from the item instead.
        /// </summary>
        private string storeEntryId;
        private RDOSession mapiSession;
        /// <summary>
        /// Store whose notifications are handled below; every entry ID lookup in these handlers
        /// goes through it.
        /// </summary>
        private RDOStore watchedStore;
        /// <summary>
        /// Folders under watch; IsFolderWatchActive matches entry IDs against it, and
        /// UninitializeEventing releases each one.
        /// </summary>
        private List<OutlookCachedFolder> pstFolders;

        #endregion

        #region constructors

        /// <summary>
        ///     Eventprovider for local MAPI store
        /// </summary>
        /// <param name="scheduler"></param>
        /// <param name="factory"></param>
        public OutlookStoreEventProvider(IOutlookEventScheduler scheduler, OutlookEventFactory factory, IMapiProvider prov, Settings.UserParameters param, Indexing.OutlookIndexerJobQueue indexerQueue)
        {
            eventScheduler = scheduler;
            this.eventFactory = factory;
            mapiProvider = prov;
            this.userParameters = param;
            this.indexerQueue = indexerQueue;
            // Starts empty, so until folders are added every watch check fails: created and
            // deleted items are dropped and moved items are reported as deletions.
            this.pstFolders = new List<OutlookCachedFolder>();
        }

        #endregion

        #region cleanup

        public void UninitializeEventing()
        {
            // Guards against releasing the same COM objects twice.
            if (this.disposed == false)
            {
                foreach (OutlookCachedFolder entry in this.pstFolders)
                {
                    // Cached folders are released before the store and session.
                    entry.Release();
                }

                ComUtil.FinalReleaseObjects(watchedStore, mapiSession);

                this.disposed = true;
            }
        }

        #endregion

        #region eventhandling PSTs

        /// <summary>
        /// Linear scan using ordinal, case-sensitive string equality, so IDs must be in exactly the
        /// same string form as the cached ones; a null ID matches only a cached null.
        /// </summary>
        private bool IsFolderWatchActive(string entryId)
        {
            foreach (OutlookCachedFolder entry in this.pstFolders)
            {
                if (entry.EntryId == entryId)
                {
                    return true;
                }
            }

            return false;
        }

        #endregion

        #region helpers

        /// <summary>
        /// Only appointments and tasks count; contacts fall through to the default and, like every
        /// other type, return false.
        /// </summary>
        private bool IsSupportedItemType(rdoItemType type)
        {
            switch (type)
            {
                case rdoItemType.olAppointmentItem:
                case rdoItemType.olTaskItem:
                    return true;
                case rdoItemType.olContactItem:
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns a new list on each call, naming the default folders that hold the two supported
        /// item types.
        /// </summary>
        private List<rdoDefaultFolders> GetSupportedDefaultFolders()
        {
            return new List<rdoDefaultFolders>()
            {
                rdoDefaultFolders.olFolderCalendar,
                rdoDefaultFolders.olFolderTasks
            };
        }

        #endregion

        #region RDO-Eventhandling

        /// <summary>
        /// Does not emit an event; it queues a Single-mode index job for the folder, keyed by its
        /// entry ID and default item type.
        /// </summary>
        private void folder_CollectionModified(RDOFolder folder)
        {
            try
            {
                indexerQueue.AddJob(new Indexing.IndexJob() { IndexMode = Indexing.IndexMode.Single, ItemType = (rdoItemType)folder.DefaultItemType, Id = folder.EntryID });
            }
            catch (Exception ex)
            {
                Logger.LogWithException("Error in CollectionModified", ex, LogLevel.enduser, Severity.error);
            }
            // Sits outside the try, so the folder is released whether or not queuing succeeded.
            ComUtil.FinalReleaseObject(folder);
        }

        /// <summary>
        /// Flow: validate the COM wrapper, build the event from the item, mark it Update, let
        /// HandleItem read from the item while it is still alive, enqueue the event, then release
        /// the item.
        /// </summary>
        private void folder_ItemChange(RDOMail item)
        {
            try
            {
                if (!ComUtil.CheckComObject(item)) { return; }
                OutlookEvent outlookEvent = this.GetEventFromRedemptionItem(item);
                // Unsupported items and the folder identification mail release the item here and
                // leave.
                if (outlookEvent == null) { ComUtil.FinalReleaseObject(item); return; }
                outlookEvent.EventType = OutlookEventType.Update;

                // We perform Handling in background using com wrappers without temporary runtime objects
                outlookEvent.HandleItem(item);

                // Enqueued only after HandleItem, so the scheduler receives an event already
                // populated from the live item.
                this.eventScheduler.EnqueueEvent(outlookEvent);
            }
            catch (Exception ex)
            {
                Logger.LogWithException("Serious event provider error, ending event handler folder_ItemChange", ex, LogLevel.enduser, Severity.error);
            }

            // Reached both after success and after a logged exception, so the item is released at
            // this single point for both.
            ComUtil.FinalReleaseObject(item);
        }

        /// <summary>
        /// Same flow as folder_ItemChange, but marked Create and without HandleItem, so the event
        /// carries only the IDs and global ID read by GetEventFromRedemptionItem.
        /// </summary>
        private void folder_ItemAdd(RDOMail item)
        {
            try
            {
                if (!ComUtil.CheckComObject(item)) { return; }
                OutlookEvent outlookEvent = this.GetEventFromRedemptionItem(item);
                if (outlookEvent == null) { ComUtil.FinalReleaseObject(item); return; }
                outlookEvent.EventType = OutlookEventType.Create;
                this.eventScheduler.EnqueueEvent(outlookEvent);
            }
            catch (Exception ex)
            {
                Logger.LogWithException("Serious event provider error, ending event handler folder_ItemAdd", ex, LogLevel.enduser, Severity.error);
            }
            ComUtil.FinalReleaseObject(item);
        }

        /// <summary>
        /// Builds the event from the IDs without opening the message; its type comes from the
        /// parent folder. No watch check is made, so modifications in any folder whose type the
        /// factory supports are enqueued.
        /// </summary>
        private void watchedStore_OnMessageModifiedEx(string EntryID, string ParentEntryID)
        {
            try
            {
                OutlookEvent outlookEvent = GetEventFromEntryId(EntryID, ParentEntryID);

                if (outlookEvent == null)
                {
                    return;
                }
                outlookEvent.EventType = OutlookEventType.Update;

                this.eventScheduler.EnqueueEvent(outlookEvent);
            }
            catch (Exception ex)
            {
                Logger.LogWithException("Serious event provider error, ending event handler watchedStore_OnMessageModifiedEx", ex, LogLevel.enduser, Severity.error);
            }
        }

        /// <summary>
        /// Opens the message to build the event. A load failure is logged as a warning and leaves
        /// the event null, so nothing is enqueued. No watch check is made here either.
        /// </summary>
        private void watchedStore_OnMessageModified(string EntryID)
        {
            try
            {
                RDOMail item = null;
                OutlookEvent outlookEvent = null;
                try
                {
                    item = this.watchedStore.GetMessageFromID(EntryID);
                    outlookEvent = GetEventFromRedemptionItem(item);
                    // Released before enqueuing; the event already holds the IDs read from the
                    // item.
                    ComUtil.FinalReleaseObject(item);
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error while loading mail from Exchange!", ex, LogLevel.enduser, Severity.warning);
                }

                if (outlookEvent == null)
                {
                    return;
                }
                outlookEvent.EventType = OutlookEventType.Update;
                this.eventScheduler.EnqueueEvent(outlookEvent);
            }
            catch (Exception ex)
            {
                Logger.LogWithException("Serious event provider error, ending event handler watchedStore_OnMessageModified", ex, LogLevel.enduser, Severity.error);
            }
        }

        /// <summary>
        /// Create path for a new message: open it, build the event, drop it unless its parent
        /// folder is watched, read GlobalId again, then enqueue.
        /// </summary>
        private void watchedStore_OnMessageCreated(string EntryID)
        {
            try
            {
                OutlookEvent outlookEvent = null;
                try
                {
                    RDOMail item = this.watchedStore.GetMessageFromID(EntryID);
                    outlookEvent = GetEventFromRedemptionItem(item);

                    // Example: a new item whose parent ID is not in pstFolders is released and
                    // produces no event.
                    if (outlookEvent == null || IsFolderWatchActive(outlookEvent.ParentEntryId) == false)
                    {
                        ComUtil.FinalReleaseObject(item);
                        return;
                    }

                    // This is important because if there is no imported version in picture, GlobalId will be null
                    outlookEvent.GlobalId = item.GetGlobalId();

                    ComUtil.FinalReleaseObject(item);
                }
                catch (Exception)
                {
                    // Ignore because this will happen if item is an appointment and MAPI is not ready to return it yet
                    // eg. sent out meeting requests
                }


                // If GetGlobalId threw after the event was built, outlookEvent is still set and is
                // enqueued with the GlobalId read earlier; only a failure while opening the item
                // or building the event leaves it null here.
                if (outlookEvent == null)
                {
                    return;
                }
                outlookEvent.EventType = OutlookEventType.Create;
                this.eventScheduler.EnqueueEvent(outlookEvent);
            }
            catch (Exception ex)
            {
                Logger.LogWithException("Serious event provider error, ending event handler watchedStore_OnMessageCreated", ex, LogLevel.enduser, Severity.error);
            }
        }

        /// <summary>
        /// Same as watchedStore_OnMessageCreated. The ParentEntryID argument is not consulted; the
        /// watch check uses the parent ID read from the opened item.
        /// </summary>
        private void watchedStore_OnMessageCreatedEx(string EntryID, string ParentEntryID)
        {
            try
            {
                OutlookEvent outlookEvent = null;
                try
                {
                    RDOMail item = this.watchedStore.GetMessageFromID(EntryID);
                    outlookEvent = GetEventFromRedemptionItem(item);

                    if (outlookEvent == null || IsFolderWatchActive(outlookEvent.ParentEntryId) == false)
                    {
                        ComUtil.FinalReleaseObject(item);
                        return;
                    }

                    // This is important because if there is no imported version in picture, GlobalId will be null
                    outlookEvent.GlobalId = item.GetGlobalId();

                    ComUtil.FinalReleaseObject(item);
                }
                catch (Exception)
                {
                    // Ignore because this will happen if item is an appointment and MAPI is not ready to return it yet
                    // eg. sent out meeting requests
                }


                if (outlookEvent == null)
                {
                    return;
                }
                outlookEvent.EventType = OutlookEventType.Create;
                this.eventScheduler.EnqueueEvent(outlookEvent);
            }
            catch (Exception ex)
            {
                Logger.LogWithException("Serious event provider error, ending event handler watchedStore_OnMessageCreatedEx", ex, LogLevel.enduser, Severity.error);
            }
        }

        /// <summary>
        /// The watch is checked first, so deletions outside watched folders skip the folder lookup;
        /// the event is then built from the IDs alone, without opening the message.
        /// </summary>
        private void watchedStore_OnMessageDeletedEx(string EntryID, string ParentEntryID)
        {
            try
            {
                if (IsFolderWatchActive(ParentEntryID) == false)
                {
                    return;
                }

                // A failed parent folder lookup throws into the catch below and is logged.
                OutlookEvent outlookEvent = GetEventFromEntryId(EntryID, ParentEntryID);
                if (outlookEvent == null)
                {
                    return;
                }
                outlookEvent.EventType = OutlookEventType.Delete;

                this.eventScheduler.EnqueueEvent(outlookEvent);
            }
            catch (Exception ex)
            {
                Logger.LogWithException("Serious event provider error, ending event handler watchedStore_OnMessageDeletedEx", ex, LogLevel.enduser, Severity.error);
            }
        }

        /// <summary>
        /// This notification carries no old entry ID, so null is passed on.
        /// </summary>
        private void watchedStore_OnMessageMovedEx(string EntryID, string OldParentEntryID, string NewParentEntryID)
        {
            watchedStore_OnMessageMoved3(EntryID, OldParentEntryID, NewParentEntryID, null);
        }

        /// <summary>
        /// The type comes from the old parent folder, but the outcome depends only on the
        /// destination. For example, moving from a watched Calendar into an unwatched folder gives
        /// Delete, and moving from an unwatched folder into a watched one gives Update.
        /// </summary>
        private void watchedStore_OnMessageMoved3(string EntryID, string OldParentEntryID, string NewParentEntryID, string OldEntryID)
        {
            try
            {
                OutlookEvent outlookEvent = GetEventFromEntryId(EntryID, OldEntryID, NewParentEntryID, OldParentEntryID);
                if (outlookEvent == null)
                {
                    return;
                }
                if (IsFolderWatchActive(NewParentEntryID) == false)
                {
                    outlookEvent.EventType = OutlookEventType.Delete;
                }
                else
                {
                    outlookEvent.EventType = OutlookEventType.Update;
                }

                this.eventScheduler.EnqueueEvent(outlookEvent);
            }
            catch (Exception ex)
            {
                Logger.LogWithException("Serious event provider error, ending event handler watchedStore_OnMessageMoved3", ex, LogLevel.enduser, Severity.error);
            }
        }

        /// <summary>
        /// No old entry ID is available, so null is passed on.
        /// </summary>
        private void watchedStore_OnFolderMovedEx(string EntryID, string OldParentEntryId, string NewParentEntryID)
        {
            watchedStore_OnFolderMoved3(EntryID, OldParentEntryId, NewParentEntryID, null);
        }

        /// <summary>
        /// Opens the moved folder by its entry ID; if that fails, the move is logged and ignored.
        /// </summary>
        private void watchedStore_OnFolderMoved3(string EntryID, string OldParentEntryId, string NewParentEntryID, string OldEntryID)
        {
            try
            {
                RDOFolder folder = null;
                try
                {
                    folder = this.watchedStore.GetFolderFromID(EntryID);
                }
                catch (Exception exFolder)
                {
                    Logger.LogWithException("Error while getting folder in create " + EntryID, exFolder, LogLevel.enduser, Severity.warning);
                    return;
                }
                OutlookEvent outlookEvent = this.eventFactory.CreateEvent(OutlookEventSource.Folder);
                // Falls back to the notified ID when the opened folder reports a blank one.
                outlookEvent.EntryId = string.IsNullOrWhiteSpace(folder.EntryID) ? EntryID : folder.EntryID;
                outlookEvent.OldEntryId = OldEntryID;
                outlookEvent.ParentEntryId = NewParentEntryID;
                outlookEvent.StoreEntryId = this.storeEntryId;
                outlookEvent.DeriveValues(this.mapiSession, this.watchedStore);

                // Same destination rule as for message moves: leaving the watched set is reported
                // as a deletion.
                if (IsFolderWatchActive(NewParentEntryID) == false)
                {
                    outlookEvent.EventType = OutlookEventType.Delete;
                }
                else
                {
                    outlookEvent.EventType = OutlookEventType.Update;
                }
                this.eventScheduler.EnqueueEvent(outlookEvent);
                ComUtil.FinalReleaseObject(folder);
            }
            catch (Exception ex)
            {
                Logger.LogWithException("Serious event provider error, ending event handler watchedStore_OnFolderMoved3", ex, LogLevel.enduser, Severity.error);
            }
        }

        /// <summary>
        /// Built from the ID alone, with no folder lookup and no watch check, so each reported
        /// folder deletion produces a Delete event unless creating or enqueuing it throws.
        /// </summary>
        private void watchedStore_OnFolderDeleted(string EntryID)
        {
            try
            {
                OutlookEvent outlookEvent = this.eventFactory.CreateEvent(OutlookEventSource.Folder);
                outlookEvent.EntryId = EntryID;
                outlookEvent.StoreEntryId = this.storeEntryId;
                outlookEvent.EventType = OutlookEventType.Delete;
                
                this.eventScheduler.EnqueueEvent(outlookEvent);
            }
            catch (Exception ex)
            {
                Logger.LogWithException("Serious event provider error, ending event handler watchedStore_OnFolderDeleted", ex, LogLevel.enduser, Severity.error);
            }
        }

        /// <summary>
        /// Only subfolders of watched folders are announced; their Create event is enqueued before
        /// AddFolderItems handles the folder's contents.
        /// </summary>
        private void watchedStore_OnFolderCreated(string EntryID)
        {
            try
            {
                RDOFolder folder = null;
                try
                {
                    folder = this.watchedStore.GetFolderFromID(EntryID);
                }
                catch (Exception exFolder)
                {
                    Logger.LogWithException("Error while getting folder in create " + EntryID, exFolder, LogLevel.enduser, Severity.warning);
                    return;
                }
                if (IsFolderWatchActive(folder.GetParentEntryId()) == true)
                {
                    OutlookEvent outlookEvent = this.eventFactory.CreateEvent(OutlookEventSource.Folder);
                    outlookEvent.EntryId = string.IsNullOrWhiteSpace(folder.EntryID) ? EntryID : folder.EntryID; 
                    outlookEvent.StoreEntryId = this.storeEntryId;
                    outlookEvent.ParentEntryId = folder.GetParentEntryId();
                    outlookEvent.EventType = OutlookEventType.Create;
                    this.eventScheduler.EnqueueEvent(outlookEvent);
                    // The folder is handed to AddFolderItems and is not released here; only the
                    // unwatched branch releases it.
                    AddFolderItems(folder, this.storeEventsOnly);
                }
                else
                {
                    ComUtil.FinalReleaseObjects(folder);
                }
            }
            catch (Exception ex)
            {
                Logger.LogWithException("Serious event provider error, ending event handler watchedStore_OnFolderCreated", ex, LogLevel.enduser, Severity.error);
            }
        }
        #endregion

        #region EventParse functions

        /// <summary>
        /// The caller keeps ownership of item, and nothing here releases it. Unlike the ID-based
        /// builders, this one takes the source type and the store ID from the item itself.
        /// </summary>
        private OutlookEvent GetEventFromRedemptionItem(RDOMail item)
        {
            // Special case, skip folder identification mail
            if (item.Subject == Settings.Constants.SubjectFolderIdentification)
            {
                return null;
            }

            // The factory returns null for sources it does not handle, and each caller then skips
            // the notification.
            OutlookEventSource evType = item.GetEventType();
            OutlookEvent ol = this.eventFactory.CreateEvent(evType);
            if (ol == null)
            {
                return null;
            }

            ol.EntryId = item.EntryID;
            ol.ParentEntryId = item.GetParentEntryId();
            ol.StoreEntryId = item.GetStoreEntryId();

            ol.GlobalId = item.GetGlobalId();
            return ol;
        }

        /// <summary>
        /// Used for notifications that give only IDs. The parent folder decides the event source,
        /// DeriveValues fills the rest from the session and store, and the parent folder is
        /// released on both exits. A failed folder lookup throws to the caller.
        /// </summary>
        private OutlookEvent GetEventFromEntryId(string entryId, string parentEntryId)
        {
            RDOFolder parentFolder = this.watchedStore.GetFolderFromID(parentEntryId);
            OutlookEventSource evType = parentFolder.GetEventType();
            OutlookEvent ol = this.eventFactory.CreateEvent(evType);
            if (ol == null)
            {
                ComUtil.FinalReleaseObject(parentFolder);
                return null;
            }
            ol.EntryId = entryId;
            ol.ParentEntryId = parentEntryId;
            ol.StoreEntryId = this.storeEntryId;
            ol.DeriveValues(mapiSession, watchedStore);
            ComUtil.FinalReleaseObject(parentFolder);
            return ol;
        }

        /// <summary>
        /// Move variant: the old parent decides the source type, and a failed lookup is logged and
        /// returns null instead of throwing. The event's ParentEntryId is the new parent.
        /// </summary>
        private OutlookEvent GetEventFromEntryId(string entryId, string oldEntryId, string parentEntryId, string oldParentEntryId)
        {
            RDOFolder parentFolder = null;
            try
            {
                parentFolder = this.watchedStore.GetFolderFromID(oldParentEntryId);
            }
            catch (Exception ex)
            {
                Logger.LogWithException("Error determining parent folder of item, skipping..", ex, LogLevel.enduser, Severity.warning);
                return null;
            }
            OutlookEventSource evType = parentFolder.GetEventType();
            OutlookEvent ol = this.eventFactory.CreateEvent(evType);
            if (ol == null)
            {
                ComUtil.FinalReleaseObject(parentFolder);
                return null;
            }
            ol.EntryId = entryId;
            ol.OldEntryId = oldEntryId;
            ol.ParentEntryId = parentEntryId;
            ol.OldParentEntryId = oldParentEntryId;
            ol.StoreEntryId = this.storeEntryId;
            ol.DeriveValues(mapiSession, watchedStore);
            ComUtil.FinalReleaseObject(parentFolder);
            return ol;
        }

        #endregion
    }
}
