/*
 * Keeps the local database's folder records in step with Outlook folder events read through
 * Redemption. HandleEvent opens one data context and sends the event to the create, update or
 * delete handler according to EventType. The create and update handlers load the folder from its
 * store, map it to a Folder entity, and release the COM objects when done. FindExistingItem
 * matches a stored record in three steps: by the old entry id, then by the current entry id in the
 * same store, then by app namespace, external id and item type. When called for a non-create
 * event, DeriveValues looks for a record with the same app identifiers. If it finds one, it copies
 * that record's entry id and store id into OldEntryId and StoreEntryId, so later lookups can find
 * a folder whose Outlook id has changed.
 */
using System;
using System.Collections.Generic;
using miriDor.Controller.Outlook.Mapper;
using miriDor.Model.Entities;
using miriDor.Utilities.Logging;

namespace miriDor.Controller.Outlook.Events
{
    class FolderEvent : OutlookEvent
    {
        public FolderEvent()
        {
            EventSource = OutlookEventSource.Folder;
        }

        public override void HandleEvent(Redemption.IRDOSession session)
        {
            // The context is disposed when the handler returns. Event types other than create,
            // update and delete fall through and do nothing.
            using (var dataCtx = DataProvider.CreateDataContext(false, "velveto"))
            {
                if (EventType == OutlookEventType.Create)
                {
                    HandleCreate(session, dataCtx);
                }
                else if (EventType == OutlookEventType.Update)
                {
                    HandleUpdate(session, dataCtx);
                }
                else if (EventType == OutlookEventType.Delete)
                {
                    HandleDelete(session, dataCtx);
                }
                
            }
        }


        #region Handle Events

        void HandleCreate(Redemption.IRDOSession session, Model.DataProvider.IDataContext dataCtx)
        {
            var store = session.GetStoreFromID(StoreEntryId);
            Redemption.RDOFolder folder = null;
            try
            {
                folder = store.GetFolderFromID(EntryId);
            }
            catch (Exception ex)
            {
                // The folder was never obtained, so only the store is released before returning.
                Utilities.Logging.Logger.Log("FolderEvent - HandleCreate - Error loading folder from store.. skipping.. " + ex.Message, LogLevel.enduser, false, Severity.warning, "velveto");
                Utilities.ComUtil.FinalReleaseObject(store);
                return;
            }

            var entityFolder = folder.AsFolderEntity();

            // A match by either entry id or by the app identifiers counts as existing, so the same
            // folder is never inserted twice.
            var existingItem = FindExistingItem(dataCtx, entityFolder.appNamespace, entityFolder.externalId, entityFolder.defaultItemType);

            //only add folder to DB if it is an app folder created by the platform
            //app folders are always created by the platform, this is just an additional check
            if (existingItem == null && entityFolder.IsAppCreated())
            {
                // Every other case reaches the log line below. That includes a folder that is new
                // but not app-created.
                dataCtx.Insert(entityFolder);
            }
            else
            {
                miriDor.Utilities.Logging.Logger.Log("FolderEvent - HandleCreate - Folder already exists, skipping.. " + folder.Name, LogLevel.enduser, false, Severity.warning, "velveto");
            }

            // Both COM objects are released after the database work, on the insert path and the
            // skip path alike.
            Utilities.ComUtil.FinalReleaseObjects(new object[] { folder, store});
        }

        void HandleUpdate(Redemption.IRDOSession session, Model.DataProvider.IDataContext dataCtx)
        {
            var store = session.GetStoreFromID(StoreEntryId);
            Redemption.RDOFolder folder = null;
            try
            {
                folder = store.GetFolderFromID(EntryId);
            }
            catch (Exception ex)
            {
                Utilities.Logging.Logger.Log("FolderEvent - HandleUpdate - Error loading folder from store.. skipping.. " + ex.Message, LogLevel.enduser, false, Severity.warning, "velveto");
                Utilities.ComUtil.FinalReleaseObject(store);
                return;
            }

            var entityFolder = folder.AsFolderEntity();
            var existingItem = FindExistingItem(dataCtx, entityFolder.appNamespace, entityFolder.externalId, entityFolder.defaultItemType);

            if (existingItem != null)
            {
                //If app has set the necessary fields to identify the folder - keep them, otherwise take the existing ones
                if (string.IsNullOrWhiteSpace(entityFolder.appNamespace) || string.IsNullOrWhiteSpace(entityFolder.externalId))
                {
                    // If either identifier is blank, all three values come from the stored record.
                    // For example, a namespace of "crm" with a blank external id is replaced as
                    // well. This keeps the identifiers and their data together.
                    entityFolder.appNamespace = existingItem.appNamespace;
                    entityFolder.externalId = existingItem.externalId;
                    entityFolder.externalData = existingItem.externalData;
                    
                }

                //Always keep the internal Id
                entityFolder.internalLocalId = existingItem.internalLocalId;

                // Update receives both the stored record and the new entity built from Outlook.
                dataCtx.Update(existingItem, entityFolder);
            }

			// When no record matches, nothing is written, but the COM objects are still released.
			Utilities.ComUtil.FinalReleaseObjects(new object[] { folder, store });
        }

        void HandleDelete(Redemption.IRDOSession session, Model.DataProvider.IDataContext dataCtx)
        {
			// OldEntryId is preferred when present, for example after DeriveValues has filled it
			// in. Otherwise the current entry id is used.
			var entryId = OldEntryId ?? this.EntryId;

			var existingFolder = dataCtx.Fetch<Model.Entities.Folder>(f => f.entryId == entryId && f.storeId == this.StoreEntryId);
			
			//We need to manually delete cascading calendar items because Outlook doesn't provide information about what was removed
			if (existingFolder != null && existingFolder.Count > 0)
			{
				//Delete all calendarItems
				System.Collections.IList entities = null;
				// Only the first matching record is used. Only appointment and task folders
				// cascade to child rows. For any other type, entities stays null and only the
				// folder row is deleted.
				switch (existingFolder[0].defaultItemType)
				{
					case Redemption.rdoItemType.olAppointmentItem:
						// Child rows are matched by parent entry id alone, without the store id.
						entities = dataCtx.Fetch<Model.Entities.CalendarItem>(c => c.parentEntryId == entryId);
						break;
					case Redemption.rdoItemType.olTaskItem:
						entities = dataCtx.Fetch<Model.Entities.Task>(t => t.parentEntryId == entryId);
						break;
				}
				if (entities != null && entities.Count > 0)
				{
					foreach (Model.EntityCore.OutlookEntity cItem in entities)
						dataCtx.Delete(cItem, false);
				}
				dataCtx.Delete(existingFolder[0], false);
			}
        }


        #endregion

        #region Common Methods

        /// <summary>
        /// The first step that finds a record wins. The default type of olMailItem matters only in
        /// the third step, because the first two steps ignore type.
        /// </summary>
        Folder FindExistingItem(Model.DataProvider.IDataContext dataCtx, string appNamespace = null, string externalId = null, Redemption.rdoItemType type = Redemption.rdoItemType.olMailItem)
        {
            Model.Entities.Folder folder = null;

            // This step is skipped when OldEntryId is blank. The lookup then starts from the
            // current entry id.
            if (!string.IsNullOrWhiteSpace(OldEntryId))
            {
                //first look for entryId if its a change of subfolders
				var list = dataCtx.Fetch<Folder>(c => c.entryId == this.OldEntryId && c.storeId == this.StoreEntryId);
                if (list != null && list.Count > 0)
                {
                    
                    folder = list[0];
                }
            }

            if (folder == null)
            {
				var list = dataCtx.Fetch<Folder>(c => c.entryId == this.EntryId && c.storeId == this.StoreEntryId);
                if (list != null && list.Count > 0)
                {
                    folder = list[0];
                }
            }

            // The app-identifier search runs only when both identifiers are non-blank. Without
            // them, a folder with a new entry id is treated as unknown.
            if (folder == null && !string.IsNullOrWhiteSpace(appNamespace) && !string.IsNullOrWhiteSpace(externalId))
            {
                //Next Check
                //does account have an existing folder with same Id and same type? -> we will just update the existing one
                //Otherwise -> create new folder

				var list = dataCtx.Fetch<Folder>(c => c.appNamespace == appNamespace && c.externalId == externalId && (int)c.defaultItemType == (int)type);

                if (list != null && list.Count > 0)
                {
                    folder = list[0];
                }
            }

            return folder;
        }

        #endregion

        /// <summary>
        /// Mutates this event's OldEntryId and StoreEntryId, which HandleDelete and
        /// FindExistingItem read afterwards.
        /// </summary>
        public override void DeriveValues(Redemption.IRDOSession session, Redemption.IRDOStore store)
        {
            //Not needed on create or if the old entryId is already known
            //Search by appNamespace, externalId and item type of the folder
            if (this.EventType == OutlookEventType.Create || !string.IsNullOrWhiteSpace(OldEntryId))
            {
                return;
            }

            using (var dataCtx = DataProvider.CreateDataContext(false, "velveto"))
            {
				// If a record already exists under the current entry id in this store, there is
				// nothing to derive.
				List<Folder> existingFolders = dataCtx.Fetch<Folder>(f => f.entryId == this.EntryId && f.storeId == this.StoreEntryId);

                //Folder already exists
                if (existingFolders != null && existingFolders.Count > 0)
                {
                    return;
                }

                //Folder doesn't exist already -> try to find it by its app identifiers
                Redemption.RDOFolder folder = null;
                try
                {
                    // The folder is loaded from the store passed in, not looked up through the
                    // session.
                    folder = store.GetFolderFromID(EntryId);
                }
                catch (Exception ex)
                {
                    // The failure is only logged. The folder stays null, so no values are derived.
                    miriDor.Utilities.Logging.Logger.Log("FolderEvent - DeriveValues - Could not get folder from Outlook, possibly not an app folder: " + ex.Message, LogLevel.enduser, false, Severity.warning, "velveto");
                }

                if (folder != null)
                {
                    var entityFolder = folder.AsFolderEntity();

                    //If app has set the necessary fields to identify the folder
                    //append values to the event object
                    if (!string.IsNullOrWhiteSpace(entityFolder.appNamespace) && !string.IsNullOrWhiteSpace(entityFolder.externalId))
                    {
						var list = dataCtx.Fetch<Folder>(f => f.appNamespace == entityFolder.appNamespace && f.externalId == entityFolder.externalId && (int)f.defaultItemType == (int)entityFolder.defaultItemType);
                        if (list != null && list.Count > 0)
                        {
                            // With these values set, FindExistingItem's first step and
                            // HandleDelete's entry-id lookup match the stored record by its
                            // recorded ids.
                            OldEntryId = list[0].entryId;
                            StoreEntryId = list[0].storeId;
                        }
                    }

                    // Only the folder is released here. The store was passed in by the caller.
                    miriDor.Utilities.ComUtil.FinalReleaseObject(folder);
                }
            }
        }
    }
}
