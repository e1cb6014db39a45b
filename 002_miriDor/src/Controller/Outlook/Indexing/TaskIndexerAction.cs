/*
 * Synchronizes Outlook task items with the Task table of the local database as an
 * ItemIndexerAction. OnInitialize picks the folders and the cutoff time; RestrictTable compares
 * each fetched folder table with the database rows for that folder and yields modification and
 * deletion records; ProcessItem turns those into adds, updates or deletes. In Full mode these are
 * buffered and written by FlushBuffer, otherwise each becomes an OutlookEvent handed to the
 * EventScheduler. ProcessItem reads the possibleDeletions set left by RestrictTable, so a folder's
 * table must be restricted before its records are processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using NPoco;
using Redemption;
using miriDor.Action.Annotations;
using miriDor.Controller.Outlook.Events;
using miriDor.Controller.Outlook.Indexing;
using miriDor.Controller.Outlook.Mapper;
using miriDor.Model.DataProvider;
using miriDor.Model.Entities;
using miriDor.Model.EntityCore;
using miriDor.Settings;
using miriDor.Utilities;
using miriDor.Utilities.Logging;

namespace miriDor.Controller.Outlook.Indexing
{
    using Entities = miriDor.Model.Entities;

    /// <summary>
    /// A worker action which (during idle phases) indexes task folders.
    /// </summary>
    [Priority(1), AsyncAction]
    class TaskIndexerAction : ItemIndexerAction
    {
        /// <summary>
        /// Constructs a new TaskIndexerAction.
        /// </summary>
        /// <param name="messageDataProvider"></param>
        /// <param name="sessionProv"></param>
        /// <param name="param"></param>
        /// <param name="jobQueue"></param>
        /// <param name="eventScheduler"></param>
        /// <param name="eventFactory"></param>
        public TaskIndexerAction([MessageProvider] IDataProvider messageDataProvider, IMapiProvider sessionProv, miriDor.Settings.UserParameters param, OutlookIndexerJobQueue jobQueue, IOutlookEventScheduler eventScheduler, OutlookEventFactory eventFactory)
            : base(rdoItemType.olTaskItem, messageDataProvider, sessionProv, param, jobQueue, eventScheduler, eventFactory)
        {
        }

        /// <summary>
        /// The status text shown when this action is executed.
        /// </summary>
        public override string ActionStatusMessage
        {
            get
            {
                return "Collection task information...";
            }
        }

        /// <summary>
        /// Is called when the indexing process is started.
        /// </summary>
        protected override void OnInitialize(IndexJob job)
        {
            // Get store from user inbox
            var store = OutlookInbox.GetUserStoreWithIPMSubtree(OutlookSession, UserParameters);

            // Collect Folders
            RDOFolder[] folders;
            // Single mode indexes only the folder whose id the job carries; other modes enumerate
            // subfolders under the store's default tasks folder.
            if (job.IndexMode == IndexMode.Single)
            {
                folders = new RDOFolder[] { store.GetFolderFromID(job.Id) };
            }
            else
            {
                folders = EnumSubfolders(rdoDefaultFolders.olFolderTasks, store);
            }

            // Fields: PR_ENTRYID, PR_LONGTERM_ENTRYID_FROM_TABLE, PR_STORE_ENTRYID, PR_LAST_MODIFICATION_TIME
            int[] fields = new int[] { 0x0FFF0102, 0x66700102, 0x0FFB0102, 0x30080040 };
            // Set Filter
            Configure(folders, new RDOStore[] { store }, fields, "IPM.Task",
                new MapiSortOptions() { SortParams = MAPITags.PR_FtCn, SortOrder = true });

            // Incremental modes reuse the stored last-scan time as cutoff; Full mode, or no stored
            // value, uses DateTime.MinValue so every item with a modification time is reported.
            if (UserParameters["indexer.lastTaskScan"] != null && job.IndexMode != IndexMode.Full)
            {
                lastScanDateTime = StringUtil.FromTickString(UserParameters["indexer.lastTaskScan"]);
            }
            else
            {
                lastScanDateTime = DateTime.MinValue;
            }

            currentIndexMode = job.IndexMode;
            // The new scan time is stored before the scan runs, so items changed while it runs
            // fall at or after the next cutoff and are seen again.
            UserParameters["indexer.lastTaskScan"] = StringUtil.ToTickString(DateTime.UtcNow);
        }

        /// <summary>
        /// Processes an item.
        /// </summary>
        /// <param name="store"></param>
        /// <param name="record"></param>
        protected override void ProcessItem(RDOStore store, object record)
        {
            // RestrictTable only produces EntryModification objects, so this cast holds for its
            // records.
            EntryModification entry = (EntryModification) record;

            if (entry.Modification == ModificationType.Modification)
            {
                // Get task entity from OOM task item
                var task = store.GetMessageFromID(entry.EntryId) as RDOTaskItem;
                var entity = task.AsTaskEntity();

                // Only app-created tasks are compared with the database; for other tasks this
                // branch just releases the COM object.
                if (entity.IsAppCreated()) // App-created
                {
                    // The database row is matched on appNamespace plus externalId rather than on
                    // the Outlook entry id.
                    List<Entities.Task> entities = DataContext.Fetch<Entities.Task>(a => a.appNamespace == entity.appNamespace && a.externalId == entity.externalId);

                    // Zero matches and several matches are both treated as missing: a warning is
                    // logged and the task goes through the add path.
                    if (entities == null || entities.Count != 1)  // not found in db
                    {
                        string extData = entity.externalData == null ? "<no ext. data given>" : entity.externalData;
                        Logger.Log("Error in 2nd persistence: App created task was not found in DB: " + entity.appNamespace + "/" + entity.externalId + "/" + extData, LogLevel.enduser, false, Severity.warning);
                        ProcessAdd(entity);
                    }
                    else // check for modified
                    {
                        Entities.Task dbEntity = entities[0];
                        string modified_log;
                        // EqualsWithDiff returns null when the entities match and otherwise a text
                        // of the differences, which is appended to the warning.
                        if ((modified_log = entity.EqualsWithDiff(dbEntity)) != null) // do check
                        {
                            string extData = entity.externalData == null ? "<no ext. data given>" : entity.externalData;
                            Logger.Log("Error in 2nd persistence: App created task was not up to date in DB: " + entity.appNamespace + "/" + entity.externalId + "/" + extData + "\r\n" + modified_log, LogLevel.enduser, false, Severity.warning);
                            // Set internal id
                            entity.internalLocalId = dbEntity.internalLocalId;
                            // The old row travels with the new values; in Full mode both are
                            // buffered as a pair for DataContext.Update.
                            ProcessModify(dbEntity, entity);
                            // An entry id that turns up here is no longer a deletion candidate for
                            // this folder.
                            possibleDeletions.Remove(dbEntity.entryId);
                        }
                    }
                }

                // Clean up
                ComUtil.FinalReleaseObjects(task);
            }
            else if (entry.Modification == ModificationType.Deletion)
            {
                // A deletion is acted on only while its id is still a candidate from the latest
                // RestrictTable call; otherwise the record is dropped.
                if (!possibleDeletions.Contains(entry.EntryId))
                    return;

                // The row must match both this store and the entry id; only a single match is
                // deleted, so none or several leave the database unchanged.
                List<Entities.Task> entities = DataContext.Fetch<Entities.Task>(t => t.storeId == store.EntryID && t.entryId == entry.EntryId);
                if (entities != null && entities.Count == 1)
                    ProcessDelete(entities[0]);
            }

            // A handled deletion record is taken out of the candidate set; RestrictTable builds a
            // new set for each table.
            if (entry.Modification == ModificationType.Deletion)
                possibleDeletions.Remove(entry.EntryId);
        }

        /// <summary>
        /// Processes an add operation.
        /// </summary>
        private void ProcessAdd(Entities.Task entity)
        {
            // Full mode buffers the row for FlushBuffer; other modes send a Create event instead
            // of writing the database.
            if (currentIndexMode == IndexMode.Full)
            {
                transactionBufferInsert.Add(entity);
            }
            else
            {
                var task = GetTaskEventFromEntity(entity);
                task.EventType = OutlookEventType.Create;
                EventScheduler.EnqueueEvent(task);
            }
        }

        /// <summary>
        /// Processes a modify operation.
        /// </summary>
        /// <param name="oldEntity"></param>
        /// <param name="newEntity"></param>
        private void ProcessModify(Entities.Task oldEntity, Entities.Task newEntity)
        {
            if (currentIndexMode == IndexMode.Full)
            {
                transactionBufferModify.Add(new[] {oldEntity, newEntity});
            }
            else
            {
                var task = GetTaskEventFromEntity(newEntity);
                // Update events also carry the database row's entry id as OldEntryId.
                task.OldEntryId = oldEntity.entryId;
                task.EventType = OutlookEventType.Update;
                EventScheduler.EnqueueEvent(task);
            }
        }

        /// <summary>
        /// Processes a delete operation.
        /// </summary>
        /// <param name="entity"></param>
        private void ProcessDelete(Entities.Task entity)
        {
            // Full mode buffers the row for FlushBuffer; other modes send a Delete event instead.
            if (currentIndexMode == IndexMode.Full)
            {
                transactionBufferDelete.Add(entity);
            }
            else
            {
                var task = GetTaskEventFromEntity(entity);
                task.EventType = OutlookEventType.Delete;
                EventScheduler.EnqueueEvent(task);
            }
        }

        /// <summary>
        /// Get a task event from an entity.
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        private OutlookEvent GetTaskEventFromEntity(Entities.Task entity)
        {
            // Only identifiers are copied here; each caller sets EventType afterwards.
            OutlookEvent @event = EventFactory.CreateEvent(OutlookEventSource.Task);
            @event.EntryId = entity.entryId;
            @event.ParentEntryId = entity.parentEntryId;
            @event.StoreEntryId = entity.storeId;
            @event.GlobalId = entity.globalTaskId;

            return @event;
        }

        protected override bool ScanSubfolders()
        {
            return true;
        }

        /// <param name="lastFlushInSession"></param>
        protected override void FlushBuffer(bool lastFlushInSession)
        {
            // Process deletions
            foreach (Entities.Task task in transactionBufferDelete)
            {
                // Deletions are written first, then updates, then inserts; each row has its own
                // try, so one failing write is logged and the rest continue.
                try
                {
                    DataContext.Delete(task);
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error in 2nd persistence: Deletion of task not possible " + task.subject + "(" + task.entryId + ")", ex);
                }
            }

            // Process modifications
            foreach (var pair in transactionBufferModify)
            {
                try
                {
                    DataContext.Update<Entities.Task>(pair[0], pair[1]);
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error in 2nd persistence: Update of task not possible " + pair[1].subject + "(" + pair[1].entryId + ")", ex);
                }
            }

            // Process additions
            foreach (Entities.Task entity in transactionBufferInsert)
            {
                try
                {
                    DataContext.Insert(entity);
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error in 2nd persistence: Insert of task not possible " + entity.subject + "(" + entity.entryId + ")", ex);
                }
            }

            // The buffers are cleared even when writes failed, so a failed row is not retried by
            // the next flush.
            transactionBufferDelete.Clear();
            transactionBufferModify.Clear();
            transactionBufferInsert.Clear();

            // After the last flush of a session this parameter records that a first task scan has
            // completed.
            if (lastFlushInSession)
            {
                UserParameters["indexer.firstTaskScanComplete"] = "1";
            }
        }

        /// <summary>
        /// From here on: code for scanning for new, deleted and updated tasks
        /// </summary>

        protected override List<object> RestrictTable(object[] table)
        {
            // Example: the database holds A, B and C for this folder, the table returns A and B,
            // and only B changed after the cutoff. The result is a Modification for B and a
            // Deletion for C, and possibleDeletions becomes {C}.
            List<object> modifications = new List<object>();
            
            // Collect folder items from db
            HashSet<string> dbItems = GetFolderItems(CurrentScanFolder.EntryID);

            // Process fetched table
            foreach(object row in table)
            {
                // Null rows and rows lacking the first id column are skipped; a database row they
                // match stays in dbItems and is reported as a deletion.
                if (row == null) continue;

                string entryId = null;
                object[] propArray = (object[]) row;

                // Determine entry id
                if (MapiUtil.IsMapiNotFound(propArray[0]))
                    continue;

                // The second column, when present, is preferred as entry id with the first as
                // fallback; the same string strikes the row from dbItems, so it must match the
                // form kept in the entryId column.
                if (!MapiUtil.IsMapiNotFound(propArray[1])) {
                    entryId = StringUtil.ObjectArrayToString(propArray[1]);
                } else
                {
                    entryId = StringUtil.ObjectArrayToString(propArray[0]);
                }

                // Remove found items from db record
                dbItems.Remove(entryId);

                // A row without a DateTime in the fourth column is logged and yields no record;
                // having been removed from dbItems, it is not reported as deleted either.
                if (MapiUtil.IsMapiNotFound(propArray[3]) || !(propArray[3] is DateTime))
                {
                    Logger.Log("Error in indexer: Task does not have LastModified property...", LogLevel.enduser, false, Severity.error);
                }
                else if ((DateTime)propArray[3] >= lastScanDateTime)
                {
                    // The comparison is inclusive: with a cutoff of 10:00:00, an item last
                    // modified at exactly 10:00:00 is reported.
                    var entry = new EntryModification()
                    {
                        EntryId = entryId,
                        Modification = ModificationType.Modification
                    };

                    modifications.Add(entry);
                }
            }

            // Remaining items in dbItems are deleted. But these also contain items that have been moved accross folders -
            // these items will be returned in the table so they are save to not be processed. Groupwise nontheless we
            // need to check for deletions
            foreach(string entryId in dbItems)
            {
                var entry = new EntryModification()
                {
                    EntryId = entryId,
                    Modification = ModificationType.Deletion
                };

                modifications.Add(entry);
            }

            // The same set object becomes possibleDeletions, replacing the previous folder's set,
            // and ProcessItem removes ids from it as it handles them.
            possibleDeletions = dbItems;

            return modifications;
        }

        /// <summary>
        /// Gets a collection of task entity ids in a given folder.
        /// </summary>
        /// <returns>The set containing the entry ids.</returns>
        private HashSet<string> GetFolderItems(string folderId)
        {
            // Column and table names come from the Task entity mapping; the folder id goes in as
            // parameter @0.
            var entryIdColumn = Entity.GetColumnName<Entities.Task>(c => c.entryId);
            var sql = NPoco.Sql
                            .Builder
                            .Select(entryIdColumn)
                            .From(Entity.GetTableName<Entities.Task>())
                            .Where(Entity.GetColumnName<Entities.Task>(c => c.parentEntryId) + " = @0", folderId);

            // Fetch
            var dbItemIds = DataContext.Fetch<string>(sql.SQL, sql.Arguments);

            // Duplicate ids from the query collapse into one set entry.
            return new HashSet<string>(dbItemIds);
        }

        /// <summary>
        /// Pending Full-mode writes, filled by the Process methods and emptied by FlushBuffer.
        /// </summary>
        private List<Entities.Task> transactionBufferInsert = new List<Entities.Task>();
        /// <summary>
        /// Each element is a pair: index 0 is the database row, index 1 the new values.
        /// </summary>
        private List<Entities.Task[]> transactionBufferModify = new List<Entities.Task[]>();
        private List<Entities.Task> transactionBufferDelete = new List<Entities.Task>();
        /// <summary>
        /// Entry ids reported as deleted by the last RestrictTable call and not yet handled.
        /// </summary>
        private HashSet<string> possibleDeletions;
        /// <summary>
        /// Cutoff for reporting modifications, set in OnInitialize.
        /// </summary>
        private DateTime lastScanDateTime;
        private IndexMode currentIndexMode;

        /// <summary>
        /// Record passed from RestrictTable to ProcessItem.
        /// </summary>
        private class EntryModification
        {
            public string EntryId { get; set; }
            public ModificationType Modification { get; set; }
        }

        private enum ModificationType
        {
            Modification,
            Deletion
        }
    }
}
