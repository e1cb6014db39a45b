/*
 * Finds the appointments in the user's calendar folders that changed or disappeared since the last
 * scan, and brings the calendar items stored in the database up to date. OnInitialize picks the
 * folders and the cutoff time, RestrictTable turns each folder's rows into modification or
 * deletion records, and ProcessItem handles each record. In Full index mode, changes are collected
 * in three buffers that FlushBuffer writes to the database. In other modes, each change is queued
 * right away as a Create, Update or Delete event. The shared possibleDeletions set links
 * RestrictTable to the deletions ProcessItem is allowed to apply.
 */
using Redemption;
using System;
using System.Collections.Generic;
using System.Linq;
using miriDor.Action.Annotations;
using miriDor.Model.DataProvider;
using miriDor.Model.EntityCore;
using miriDor.Model.Entities;
using miriDor.Utilities.Logging;
using System.Windows.Threading;
using miriDor.Controller.Outlook.Mapper;
using miriDor.Utilities;
using miriDor.Controller.Outlook.Events;
using miriDor.Settings;
using NPoco;



namespace miriDor.Controller.Outlook.Indexing
{
    [AsyncAction()]
    [Priority(0)]
    class CalendarIndexerAction : ItemIndexerAction
    {
        /// <summary>
        /// Record that RestrictTable hands to ProcessItem for each item: the entry id to work on
        /// and whether it changed or should be deleted.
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

        IEmailAddressRepository emailAddressRepo;
        /// <summary>
        /// Entry ids found in the database but not in the scanned folder; it is replaced for each
        /// folder by RestrictTable, and ProcessModify may remove ids from it.
        /// </summary>
        private HashSet<string> possibleDeletions;
        /// <summary>
        /// Cutoff for modified items; DateTime.MinValue lets every item that has a last-modified
        /// time pass.
        /// </summary>
        private DateTime lastScanDateTime;

        /// <summary>
        /// Decides in ProcessAdd, ProcessModify and ProcessDelete whether a change goes into a
        /// buffer (Full) or becomes an event right away.
        /// </summary>
        IndexMode currentIndexMode;
        List<CalendarItem> transactionBufferInsert = new List<CalendarItem>();
        /// <summary>
        /// Each entry pairs the database row, at index 0, with the new entity, at index 1, for
        /// DataContext.Update.
        /// </summary>
        List<CalendarItem[]> transactionBufferModify = new List<CalendarItem[]>();
        List<CalendarItem> transactionBufferDelete = new List<CalendarItem>();

        public CalendarIndexerAction([MessageProvider]IDataProvider messageDataProvider, IMapiProvider sessionProv, UserParameters param, OutlookIndexerJobQueue jobQueue, IOutlookEventScheduler eventScheduler, OutlookEventFactory eventFactory)
            : base(rdoItemType.olAppointmentItem, messageDataProvider, sessionProv, param, jobQueue,eventScheduler, eventFactory)
        {
            emailAddressRepo = sessionProv.GetEmailAddressRepository();
        }

        public override string ActionStatusMessage
        {
            get { return "Collection appointment information..."; }
        }

        protected override void OnInitialize(IndexJob job)
        {
            RDOStore store = OutlookInbox.GetUserStoreWithIPMSubtree(OutlookSession, UserParameters);

            RDOFolder[] folders;
            if (job.IndexMode == IndexMode.Single)
            {
                folders = new RDOFolder[] { store.GetFolderFromID(job.Id) };
            }
            else
            {
                folders = EnumSubfolders(rdoDefaultFolders.olFolderCalendar, store);
            }

            // The order of these tags sets the row indices read in RestrictTable: 0 entry id, 1
            // and 2 the two binary tags, 3 last modification time.
            int[] readPropTags = new int[] {
                (int)MAPITags.PR_ENTRYID, 
                0x66700102,
                0x0FFB0102,
                (int)MAPITags.PR_LAST_MODIFICATION_TIME
            };
            
            Configure(folders, new RDOStore[] { store }, readPropTags, "IPM.Appointment", new MapiSortOptions { SortParams = Redemption.MAPITags.PR_FtCn, SortOrder = true});

            // A Full index ignores the stored time, so every item is handled again; Single and
            // incremental jobs only take items changed after the last scan.
            if (UserParameters["indexer.lastCalendarScan"] != null && job.IndexMode != IndexMode.Full)
            {
                lastScanDateTime = ((string)UserParameters["indexer.lastCalendarScan"]).FromTickString();
            }
            else
                lastScanDateTime = DateTime.MinValue;
            currentIndexMode = job.IndexMode;
            // Stored before any folder is scanned, so an item changed during this run is newer
            // than the stored time on the next run.
            UserParameters["indexer.lastCalendarScan"] = StringUtil.ToTickString(DateTime.UtcNow);

        }


        /// <summary>
        /// Example: the database holds A, B and C for this folder, and the folder rows give A
        /// (changed after the cutoff) and B (older); the result is a Modification for A and a
        /// Deletion for C.
        /// </summary>
        protected override List<object> RestrictTable(object[] table)
        {
            List<object> restrictedTable = new List<object>();

            var entryIdsInDb = GetFolderItems(this.CurrentScanFolder.EntryID);

            for (int i = 0; i < table.Length; i++)
            {
                if (table[i] != null)
                {
                    string id = null;
                    object[] row = (object[])table[i];

                    // Rows without an entry id are skipped and do not remove any id from the
                    // database set.
                    if (!(row[0].IsMapiNotFound()))
                    {
                        if (!(row[1].IsMapiNotFound()))
                            id = StringUtil.ObjectArrayToString(row[1]);
                        else
                            id = StringUtil.ObjectArrayToString(row[0]);
                        
                        // Removed before the last-modified checks, so an item that is present but
                        // unchanged, or has no last-modified time, is never a deletion candidate.
                        entryIdsInDb.Remove(id);


                        if (row[3].IsMapiNotFound() || !( row[3] is DateTime))
                        {
                            Logger.Log("Error in indexer: CalendarItem does not have LastModified property...", LogLevel.enduser, false, Severity.error);
                            continue;
                        }


                        // Example: with a cutoff of 10:00, an item modified at 09:30 is skipped
                        // and one modified at 10:15 is kept.
                        if ((DateTime)row[3] < lastScanDateTime)
                            continue;

                        restrictedTable.Add(new EntryModification { EntryId = id, Modification = ModificationType.Modification });
                        
                    }
                }
            }

            //possible deletions because these entries were also in DB but are not found on the mapi scanned folder
            foreach (var entryId in entryIdsInDb)
            {
                restrictedTable.Add(new EntryModification { EntryId = entryId, Modification = ModificationType.Deletion });
            }
            // ProcessItem checks this set before deleting, so a later removal from it cancels a
            // queued Deletion record.
            possibleDeletions = entryIdsInDb;

            return restrictedTable;
        }

        private HashSet<string> GetFolderItems(string folderId)
        {
            var sql = Sql.Builder.Select(Entity.GetColumnName<CalendarItem>(c => c.entryId))
                            .From(Entity.GetTableName<CalendarItem>())
                            .Where(Entity.GetColumnName<CalendarItem>(c => c.parentEntryId) + " = @0", folderId);

            var entityIds = DataContext.Fetch<String>(sql.SQL, sql.Arguments);

            return new HashSet<string>(entityIds);
        }


        private OutlookEvent GetCalendarEventFromEntity(CalendarItem entity)
        {
            var evt = EventFactory.CreateEvent(OutlookEventSource.Calendar);
            evt.EntryId = entity.entryId;
            evt.ParentEntryId = entity.parentEntryId;
            evt.StoreEntryId = entity.storeId;
            evt.GlobalId = entity.globalAppointmentId;
            return evt;
        }

        /// <summary>
        /// Records come from RestrictTable, with the Modification records listed ahead of the
        /// Deletion records.
        /// </summary>
        protected override void ProcessItem(RDOStore store, dynamic record)
        {
            EntryModification entry = (EntryModification)record;

            if (entry.Modification == ModificationType.Deletion)
            {
                // ProcessModify may have removed this id after an earlier record, and then the row
                // is kept.
                if (possibleDeletions.Contains(entry.EntryId))
                {
                    var itemsInDb = DataContext.Fetch<CalendarItem>(i => i.storeId == store.EntryID && i.entryId == entry.EntryId);
                    // Deletes only when exactly one row matches both the store and the entry id;
                    // no match or several matches leave the database as it is.
                    if (itemsInDb != null && itemsInDb.Count == 1)
                    {
                        ProcessDelete(itemsInDb[0]);
                    }
                }
                //Do nothing, if entry was not contained in db. It could happen if user adds and deletes calendar item between two scans.
                return;
            }
            
            //entry.Modification == ModificationType.Modification
            RDOAppointmentItem appt = this.OutlookSession.GetMessageFromID(entry.EntryId) as RDOAppointmentItem;
            CalendarItem entity = appt.AsCalendarItemEntity(emailAddressRepo, OutlookSession);


            // Only appointments that report IsAppCreated are compared with the database here;
            // other items get no change in this method.
            if (entity.IsAppCreated())
            {
                List<CalendarItem> dbItems = DataContext.Fetch<CalendarItem>(i => i.appNamespace == entity.appNamespace && i.externalId == entity.externalId);
                // A missing row, or more than one row with the same namespace and external id, is
                // logged and leads to an add.
                if (dbItems == null || dbItems.Count != 1)
                {
                    string extData = (entity.externalData == null) ? "<no ext. data given>" : entity.externalData;
                    Logger.Log("Error in 2nd persistence: App created appointment was not found in DB: " + entity.appNamespace + "/" + entity.externalId + "/" + extData, LogLevel.enduser, false, Severity.warning);
                    ProcessAdd(entity);
                }
                else
                {
                    CalendarItem dbItem = dbItems[0];
                    string diff;
                    if ((diff = entity.EqualsWithDiff(dbItem)) == null)
                    {
                        //all is ok
                    }
                    else
                    {
                        string extData = (entity.externalData == null) ? "<no ext. data given>" : entity.externalData;
                        Logger.Log("Error in 2nd persistence: App created appointment was not up to date in DB: " + entity.appNamespace + "/" + entity.externalId + "/" + extData + "\r\n" + diff, LogLevel.enduser, false, Severity.warning);
                        // Keeps the database's own local id so the update targets the existing
                        // row.
                        entity.internalLocalId = dbItem.internalLocalId;
                        ProcessModify(dbItem, entity);
                        // Keeps the database row's entry id from being deleted by a Deletion
                        // record that comes later in this folder.
                        possibleDeletions.Remove(dbItem.entryId);
                    }
                }
            }

            // Releases the Redemption COM object after each item, so it is not held open for the
            // whole scan.
            ComUtil.FinalReleaseObjects(appt);
        }


        /// <summary>
        /// ProcessAdd, ProcessModify and ProcessDelete share this pattern: in Full mode the entity
        /// is buffered for FlushBuffer; otherwise an event carrying its ids is queued.
        /// </summary>
        private void ProcessAdd(CalendarItem entity)
        {
            if (currentIndexMode == IndexMode.Full)
            {
                this.transactionBufferInsert.Add(entity);
            }
            else
            {
                var evt = this.GetCalendarEventFromEntity(entity);
                evt.EventType = OutlookEventType.Create;
                EventScheduler.EnqueueEvent(evt);
            }
        }

        private void ProcessModify(CalendarItem oldEntity, CalendarItem newEntity)
        {
            if (currentIndexMode == IndexMode.Full)
            {
                this.transactionBufferModify.Add(new CalendarItem[] { oldEntity, newEntity });
            }
            else
            {
                var evt = this.GetCalendarEventFromEntity(newEntity);
                evt.OldEntryId = oldEntity.entryId;
                evt.EventType = OutlookEventType.Update;
                EventScheduler.EnqueueEvent(evt);
            }
        }

        private void ProcessDelete(CalendarItem entity)
        {
            if (currentIndexMode == IndexMode.Full)
            {
                this.transactionBufferDelete.Add(entity);
            }
            else
            {
                var evt = this.GetCalendarEventFromEntity(entity);
                evt.EventType = OutlookEventType.Delete;
                EventScheduler.EnqueueEvent(evt);
            }
        }

        protected override bool ScanSubfolders()
        {
            return true;
        }

        /// <summary>
        /// Applies the buffers in this order: deletes, then updates, then inserts.
        /// </summary>
        protected override void FlushBuffer(bool lastFlushInSession)
        {
            // Each row has its own try block, so one failed write is logged and the rest of the
            // buffer is still written.
            foreach (CalendarItem entity in transactionBufferDelete)
            {
                try
                {
                    this.DataContext.Delete(entity, false);
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error in 2nd persistence: Deletion of calendar item not possible " + entity.subject + "(" + entity.entryId + ")", ex, LogLevel.enduser, Severity.error);
                }
            }

            foreach (var entity in transactionBufferModify)
            {
                try
                {
                    this.DataContext.Update<CalendarItem>(entity[0], entity[1]);

                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error in 2nd persistence: Update of calendar item not possible " + entity[1].subject + "(" + entity[1].entryId + ")", ex, LogLevel.enduser, Severity.error);

                }
            }


            foreach (CalendarItem entity in transactionBufferInsert)
            {
                try
                {
                    this.DataContext.Insert(entity);
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error in 2nd persistence: Insert of calendar item not possible " + entity.subject + "(" + entity.entryId + ")", ex, LogLevel.enduser, Severity.error);
                }
            }

            // All buffers are cleared whether or not their writes succeeded, so a failed row is
            // not tried again in a later flush.
            transactionBufferDelete.Clear();
            transactionBufferModify.Clear();
            transactionBufferInsert.Clear();

            // Marks the first calendar scan as complete only after the last flush of the session.
            if (lastFlushInSession)
            {
                UserParameters["indexer.firstCalendarScanComplete"] = "1";
            }
        }

    }
}
