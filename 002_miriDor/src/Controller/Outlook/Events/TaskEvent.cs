using System;
using System.Linq;
using Redemption;
using miriDor.Controller.Outlook.Mapper;
using miriDor.Model.Entities;
using miriDor.Model.DataProvider;
using miriDor.Utilities.Logging;
using miriDor.Utilities;

namespace miriDor.Controller.Outlook.Events
{
    /// <summary>
    /// Handles Tasks
    /// </summary>
    class TaskEvent : OutlookEvent
    {
        #region Properties

        /// <summary>
        /// Task Item which got updated. With this instance we can find the old object on the db
        /// </summary>
        public Model.Entities.Task UpdatedItem { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Runs one queued task event against a fresh data context, which is disposed when the
        /// handler returns. An event type other than create, update or delete does nothing.
        /// </summary>
        public override void HandleEvent(IRDOSession session)
        {
            using (IDataContext dataCtx = DataProvider.CreateDataContext(false))
            {
                // Need to handle creation different than updates
                switch (EventType)
                {
                    case OutlookEventType.Create:
                        HandleCreation(dataCtx, session);
                        break;
                    case OutlookEventType.Update:
                        HandleUpdate(dataCtx, session);
                        break;
                    case OutlookEventType.Delete:
                        HandleDeletion(dataCtx, session);
                        break;
                }
            }
        }

        /// <summary>
        /// Only update events keep a snapshot of the item. HandleUpdate falls back to it when the
        /// message can no longer be loaded by its entry id.
        /// </summary>
        public override void HandleItem(RDOMail mail)
        {
            if (this.EventType == OutlookEventType.Update)
                UpdatedItem = (mail as RDOTaskItem).AsTaskEntity();
        }

        /// <summary>
        /// If the store can't load the message, the event is logged and dropped. A task already
        /// known by any identity is routed to HandleUpdate, so a repeated create never inserts a
        /// duplicate row.
        /// </summary>
        private void HandleCreation(IDataContext dataCtx, IRDOSession session)
        {           
            // First convert to task object
            RDOStore parent = session.GetStoreFromID(StoreEntryId);
            RDOMail mail = null;
            try
            {
                mail = parent.GetMessageFromID(EntryId) as RDOMail;
            }
            catch (Exception e) 
            {
                Logger.Log("TaskEvent - HandleCreate - Error loading task from store.. skipping.. " + e.Message, LogLevel.enduser);
                ComUtil.FinalReleaseObject(parent);
                return;
            }
            RDOTaskItem task = mail as RDOTaskItem;
            var newTask = task.AsTaskEntity();

            // Check if it already exists..
            var existingTask = FindExistingItem(dataCtx, newTask.appNamespace, newTask.externalId);
            if (existingTask != null)
            {
                Logger.Log("TaskEvent - HandleCreate - Task exists, routing to update.. " + existingTask.entryId + ":" + existingTask.subject, LogLevel.enduser);
                // COM objects are released before rerouting, since HandleUpdate opens the store
                // again itself.
                ComUtil.FinalReleaseObjects(task, parent);
                this.HandleUpdate(dataCtx, session);
                return;
            }
         
            // If there is no existing item, write it to DB
            if (newTask.IsAppCreated())
            {
                // Only app-created tasks are stored. Other tasks fall through to the cleanup and
                // leave the database unchanged.
                dataCtx.Insert(newTask);
            }
            // Clean up
            ComUtil.FinalReleaseObjects(task, parent);
        }

        /// <summary>
        /// Loads the current state from Outlook, falling back to the UpdatedItem snapshot. A null
        /// result or a task that isn't app-created ends the update without touching the database.
        /// </summary>
        private void HandleUpdate(IDataContext dataCtx, IRDOSession session)
        {
            // First convert to task object either from item or from .. well old Task object..
            // Outlook deletes the Entry Id .. something is going wrong.. dunno what it is..
            // So we need to convert the old Task object
            // First convert to task object
            RDOStore parent = session.GetStoreFromID(StoreEntryId);
            Model.Entities.Task newTask = null;
            RDOMail mail = null;
            try
            {
                mail = parent.GetMessageFromID(EntryId) as RDOMail;
                RDOTaskItem task = mail as RDOTaskItem;
                newTask = task.AsTaskEntity();
            }
            catch (Exception) 
            {
                // UpdatedItem is null unless HandleItem ran for an update event, so a failed load
                // can still end in the early return below.
                newTask = UpdatedItem;
            }

            if (newTask == null || !newTask.IsAppCreated())
            {
                ComUtil.FinalReleaseObjects(mail, parent);
                return;
            }    

            // Check if it exists
            var existingTask = FindExistingItem(dataCtx, newTask.appNamespace, newTask.externalId);
            if (existingTask == null)
            {
                // Sometimes we receive a call with update instead of create for a task mail
                // In this case, we just check if there is no internallocalid, which means that the item was never sent to the backend
                // Ignore, it will be created with the next sync. Otherwise report!
                if (newTask.IsTemporary())
                    HandleCreation(dataCtx, session); 
                else
                    Logger.Log("TaskEvent - Couldn't find updated item on DB.. skipping" + newTask.entryId + ":" + newTask.subject, LogLevel.enduser);
            }
            else
            {
                // Copy internal id, since it's not returned from OutlookLibrary..                
                newTask.internalLocalId = existingTask.internalLocalId;
                // The internal local id is copied first so that the update keeps the row's backend
                // link.
                dataCtx.Update(existingTask, newTask);
            }

            // Clean up..
            ComUtil.FinalReleaseObjects(mail, parent);
        }

        private void HandleDeletion(IDataContext dataCtx, IRDOSession session)
        {
            // Deletion can only match by entry ids or global id, because there is no item left to
            // read the namespace and external id from.
            var task = FindExistingItem(dataCtx);
            if (task != null)
            {
                dataCtx.Delete(task);
            }
            else
            {
                Logger.Log("TaskEvent - HandleDeletion - Item was not found on DB, skipping.." + EntryId, LogLevel.enduser);
            }
        }

        /// <summary>
        /// Lookup order: old entry id, then current entry id, both limited to this store; then the
        /// global id, which still matches after a move; then namespace plus external id. The first
        /// step that finds rows wins and uses only its first row. With no identifiers it returns
        /// null.
        /// </summary>
        private Model.Entities.Task FindExistingItem(IDataContext dataCtx, string appNamespace = null, string externalId = null)
        {
            Model.Entities.Task updatedItem = null;

            if (!string.IsNullOrWhiteSpace(OldEntryId))
            {
                var existingTask = dataCtx.Fetch<Model.Entities.Task>(c => c.entryId == OldEntryId && c.storeId == StoreEntryId);
                if (existingTask != null && existingTask.Count > 0)
                    updatedItem = existingTask[0];
            }

            if (updatedItem == null)
            {
                var existingTask = dataCtx.Fetch<Model.Entities.Task>(c => c.entryId == EntryId && c.storeId == StoreEntryId);
                if (existingTask != null && existingTask.Count > 0)
                    updatedItem = existingTask[0];
            }

            // If EntryID has changed due to move..                
            if (updatedItem == null && !string.IsNullOrWhiteSpace(GlobalId))
            {
                var existingTask = dataCtx.Fetch<Model.Entities.Task>(c => c.globalTaskId == GlobalId);
                if (existingTask != null && existingTask.Count > 0)
                    updatedItem = existingTask[0];
            }

            // app namespace & external id
            if (updatedItem == null && !string.IsNullOrWhiteSpace(appNamespace) && !string.IsNullOrWhiteSpace(externalId))
            {
                var existingTask = dataCtx.Fetch<Model.Entities.Task>(c => c.appNamespace == appNamespace && c.externalId == externalId);
                if (existingTask != null && existingTask.Count > 0)
                    updatedItem = existingTask[0];
            }

            return updatedItem;
        }

        /// <summary>
        /// Fills in GlobalId and OldEntryId for update and delete events so queues and lookups can
        /// match the task. Create events are skipped, and so is an event that already has both
        /// values.
        /// </summary>
        public override void DeriveValues(IRDOSession session, IRDOStore store)
        {
            // New items can't have an entry..
            if (EventType == OutlookEventType.Create)
                return;

            // Already fetched..
            if (!string.IsNullOrWhiteSpace(GlobalId) && !string.IsNullOrWhiteSpace(OldEntryId))
                return;

            using (IDataContext dataCtx = DataProvider.CreateDataContext(false))
            {
                // Replaces GlobalID.. on old item
                if (string.IsNullOrWhiteSpace(GlobalId) && !string.IsNullOrWhiteSpace(OldEntryId))
                {
                    // The database is used here instead of Outlook because it is cheaper. If no
                    // row matches, GlobalId stays empty and the method returns without asking
                    // Outlook.
                    var existingTask = dataCtx.Fetch<Model.Entities.Task>(i => i.storeId == StoreEntryId && i.entryId == OldEntryId);
                    if (existingTask != null && existingTask.Count > 0)
                    {
                        var t = existingTask[0];
                        this.GlobalId = t.globalTaskId;
                    }
                    return;
                }
                // Fetch from Outlook, which is slower..
                else if (string.IsNullOrWhiteSpace(GlobalId) && string.IsNullOrWhiteSpace(OldEntryId))
                {
                    RDOTaskItem task = null;
                    try
                    {
                        // A failed load is logged but not rethrown. With task null, the checks
                        // below are skipped and the event keeps its empty identifiers.
                        task = store.GetMessageFromID(EntryId) as RDOTaskItem;
                    }
                    catch (Exception e)
                    {
                        Logger.Log("TaskEvent - DeriveValues - Couldn't load task from Outlook, probably deleted, non app-item.." + EntryId + " -> " + e, LogLevel.enduser);
                    }
                    if (task != null && task.IsAppCreated())
                    {
                        var appItem = task.AsTaskEntity();

                        // Look it up via appnamspace/externalId
                        var existingTask = dataCtx.Fetch<Model.Entities.Task>(i => i.appNamespace == appItem.appNamespace && i.externalId == appItem.externalId);
                        if (existingTask != null && existingTask.Count > 0)
                        {
                            var t = existingTask[0];
                            OldEntryId = t.entryId;
                            GlobalId = t.globalTaskId;
                        }
                    }
                    // The database value is preferred. Outlook's own GlobalTaskID is used only
                    // when the database gave nothing, so a task that isn't app-created still gets
                    // a global id.
                    if (task != null && string.IsNullOrWhiteSpace(GlobalId) && !string.IsNullOrWhiteSpace(task.GlobalTaskID))
                    {
                        GlobalId = task.GlobalTaskID;
                    }
                    ComUtil.FinalReleaseObject(task);
                }
            }
        }

        #endregion
    }
}
