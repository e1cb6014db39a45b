/*
 * Base for per-item-type indexers. A subclass calls Configure with folders, stores, columns, a
 * message class and an optional sort. DoProcessing then runs each queued job for
 * ResponsibleItemType, or a single Delta job if the queue has none, over every configured folder.
 * Each folder's MAPI table is restricted to the message class and to rows that have one named
 * binary property, read in batches, narrowed by RestrictTable and passed row by row to
 * ProcessItem. Buffered results are flushed inside a data transaction every FlushLimit items and
 * at the end of each job, and status events with forced garbage collection are throttled to one
 * per three seconds.
 */
using System;
using System.Collections.Generic;
using miriDor.Action.Actions;
using System.Diagnostics;
using miriDor.Controller.Outlook.Events;
using miriDor.Model.Entities;
using miriDor.Settings;
using miriDor.Utilities;
using miriDor.Utilities.Logging;

namespace miriDor.Controller.Outlook.Indexing
{
    abstract class ItemIndexerAction : BaseIndexerAction
    {
        private Redemption.RDOFolder[] foldersToScan;
        private Redemption.RDOStore[] baseStores;
        private MapiSortOptions sortOptions;
        private int[] requestedColumns;
        private string messageClassRestriction;

        protected Redemption.RDOFolder CurrentScanFolder { get; set; }
        protected OutlookIndexerJobQueue JobQueue { get; set; }
        /// <summary>
        /// Sent as the status text of every ActionStatusUpdate event.
        /// </summary>
        public abstract string ActionStatusMessage { get; }

        /// <summary>
        /// 1,000 ms per second times 3, as it is compared with Environment.TickCount, which counts
        /// milliseconds.
        /// </summary>
        private long ticksFor3Secs = 1000 * 3;
        private long lastStatusUpdate;
        public event ActionStatusEvent ActionStatusUpdate;
        /// <summary>
        /// A flush happens when processedItems is a multiple of 200. The counter runs across all
        /// folders and subfolders of a run, so flush points do not restart per folder.
        /// </summary>
        protected const int FlushLimit = 200;

        private int processedItems;

        protected abstract List<object> RestrictTable(object[] table);
        protected abstract void OnInitialize(IndexJob mode);
        protected abstract void ProcessItem(Redemption.RDOStore store, object item);
        protected abstract bool ScanSubfolders();

        /// <summary>
        /// Selects which jobs DoProcessing takes from the queue.
        /// </summary>
        public Redemption.rdoItemType ResponsibleItemType { get; set; }



        public ItemIndexerAction(Redemption.rdoItemType responsibleFor, miriDor.Model.DataProvider.IDataProvider messageDataProvider, 
            IMapiProvider sessionProvider, UserParameters param, OutlookIndexerJobQueue queue,
            IOutlookEventScheduler scheduler,OutlookEventFactory eventFactory)
            : base(sessionProvider , messageDataProvider , param , scheduler, eventFactory, "Indexer of " + responsibleFor)
        {
            ResponsibleItemType = responsibleFor;
            JobQueue = queue;
        }
        



        /// <summary>
        /// Configure must run before DoProcessing, whose loops read foldersToScan and baseStores
        /// without null checks; a null sort means the table keeps its own order.
        /// </summary>
        protected void Configure(Redemption.RDOFolder[] folders, Redemption.RDOStore[] stores, int[] columns,string messageClass, MapiSortOptions options = null)
        {
            baseStores = stores;
            foldersToScan = folders;
            requestedColumns = columns;
            messageClassRestriction = messageClass;
            sortOptions = options;
        }

        protected override bool DoProcessing()
        {
            processedItems = 1; //Should start with 1 to avoid flushes from index 0
            lastStatusUpdate = 0;
            
            var jobs = JobQueue.GetJobs(ResponsibleItemType);

            // With no queued job, a default Delta job is added so a run still scans the folders
            // once.
            if (jobs.Count == 0)
            {
                jobs.Add(new IndexJob(){IndexMode = IndexMode.Delta});
            }

            foreach (var job in jobs)
            {

                // Lets the subclass prepare for this job's mode before any folder of the job is
                // read.
                OnInitialize(job);
                

                for (int j = 0; j < foldersToScan.Length; j++)
                {
                    // Not forced here, so the status event and collection fire only if three
                    // seconds have passed since the last one.
                    CleanAndNotifiy();
                    
                    CurrentScanFolder = foldersToScan[j];

                    Redemption.RDOItems items = CurrentScanFolder.Items;
                    var table = items.MAPITable;
                    var userStore = CurrentScanFolder.Store;

                    // Empty folders skip the table work, but their table and items are still
                    // released below.
                    if (items.Count > 0)
                    {
                        int tagsToInclude = 0x0102; // PT_BINARY
                        // The tag from GetIDsFromNames is ORed with PT_BINARY, so the existence
                        // restriction in ProcessMapiTable looks the property up as binary.
                        int userPropertiesTag = (int)CurrentScanFolder.GetIDsFromNames("{00062008-0000-0000-C000-000000000046}", 0x8540);

                        userPropertiesTag |= tagsToInclude;

                        //Configure the MapiTable and then process it
                        ProcessMapiTable(userStore, table, userPropertiesTag);
                    }

                    ComUtil.FinalReleaseObjects(table, items);
                    ComUtil.ReleaseObjects(userStore);
                }

                // Only a single folder's job walks its subfolders here: the other jobs' folders
                // already hold every subfolder, which would else be indexed twice.
                if (ScanSubfolders() && job.IndexMode == IndexMode.Single)
                {
                    for (var i = 0; i < foldersToScan.Length; i++)
                    {
                        var folders = foldersToScan[i].Folders;
                        var store = foldersToScan[i].Store;
                        // Redemption folder collections are 1-based, so the index runs from 1 to
                        // Count inclusive.
                        for (var j = 1; j <= folders.Count; j++)
                        {
                            var folder = folders[j];
                            IndexSubfolder(store, folder);

                            ComUtil.FinalReleaseObjects(folder);
                        }
                        ComUtil.FinalReleaseObjects(folders, store);
                    }
                }

                

                // Passes finalFlush = true, which reaches FlushBuffer as lastFlushInSession once
                // at the end of each job.
                FlushBufferInternal(true);

                Trace.WriteLine("Finishing crawl.." + DateTime.Now);

                // Forced, so a status event with the final count goes out after every job
                // regardless of the throttle.
                CleanAndNotifiy(true);
            }

            // Runs once after all jobs, handing every configured folder and store to ComUtil for
            // final release.
            for (var i = 0; i < foldersToScan.Length; i++)
                ComUtil.FinalReleaseObject(foldersToScan[i]);
            for (var i = 0; i < baseStores.Length; i++)
                ComUtil.FinalReleaseObjects(baseStores[i]);

            return true;
        }

        /// <summary>
        /// Restricts the table to rows whose PR_MESSAGE_CLASS_W equals messageClassRestriction AND
        /// that have userPropertiesTag, then sets columns and the optional sort. It reads all rows
        /// into one array, lets RestrictTable pick the items and calls ProcessItem for each.
        /// </summary>
        private void ProcessMapiTable(Redemption.RDOStore userStore, Redemption.MAPITable table, int userPropertiesTag)
        {
            var tableFilter = table.Filter;

            //Clearing filter
            tableFilter.Clear();

            var restrictionAnd = (Redemption.RestrictionAnd) tableFilter.SetKind(Redemption.RestrictionKind.RES_AND);
            var restrictionProp = (Redemption.RestrictionProperty) restrictionAnd.Add(Redemption.RestrictionKind.RES_PROPERTY);
            restrictionProp.ulPropTag = 0x001A001F; // PR_MESSAGE_CLASS_W
            restrictionProp.relop = Redemption.PropsRelop.RELOP_EQ;
            restrictionProp.lpProp = messageClassRestriction;

            var restrictionExists = (Redemption.RestrictionExist) restrictionAnd.Add(Redemption.RestrictionKind.RES_EXIST);
            restrictionExists.ulPropTag = userPropertiesTag;

            //Apply the filter
            tableFilter.Restrict();

            table.Columns = requestedColumns;

            if (sortOptions != null)
            {
                table.Sort(sortOptions.SortParams, sortOptions.SortOrder);
            }

            // Set the cursor to first row of MAPI table.
            table.GoToFirst();

            

            // The first read asks for 50 rows, and later reads ask for batchSize. For example, a
            // first read of 50 rows is neither below nor equal to 30, so nothing changes; a
            // following full read of 30 equals batchSize and, being under 50, stops the adapting,
            // so later reads stay at 30. A short read of 20 against 30 would instead lower
            // batchSize to 29.
            object[] rows = table.GetRows(50);
            var batchSize = 30;  // rows to request from each call to MAPITable.GetRows()
            var stopAdaptingBatchSize = false;
            // Maintain a count of the items returned because GetRows might not
            // return the requested number of items.
            var tableRowCount = 0;
            // Sized to the row count after the restriction. If GetRows returns fewer rows in
            // total, the trailing slots stay null and reach RestrictTable as nulls.
            var rowArray = new object[table.RowCount];

            while (rows != null && rows.Length > 0)
            {
                // Adapt batchSize if not returning the same number of items as table.GetRows
                if (!stopAdaptingBatchSize)
                {
                    if (rows.Length < batchSize)
                    {
                        if (batchSize > 50) stopAdaptingBatchSize = true;
                        batchSize--;
                    }
                    else if (rows.Length == batchSize )
                    {
                        if (batchSize < 50) stopAdaptingBatchSize = true;
                        else batchSize++;
                    }
                }

                // When a batch would run past the array, only the part that fits is copied and
                // reading stops.
                if (rowArray.Length < tableRowCount + rows.Length)
                {
                    Array.Copy(rows, 0, rowArray, tableRowCount, rowArray.Length - tableRowCount);
                    break;
                }
                Array.Copy(rows, 0, rowArray, tableRowCount, rows.Length);
                tableRowCount += rows.Length;
                rows = table.GetRows(batchSize);
            }

            var allItems = RestrictTable(rowArray);
            for (var l = 0; l < allItems.Count; l++)
            {
                var item1 = allItems[l];
                // A failing item is logged and skipped, so one bad row does not end the folder.
                try
                {
                    ProcessItem(userStore, item1);
                    if (processedItems%FlushLimit == 0)
                        FlushBufferInternal();
                }
                catch (Exception e)
                {
                    Logger.LogWithException("Error in indexer..", e, LogLevel.enduser, Severity.error);
                }
                finally
                {
                    // Counted in finally, so failed items also advance flush points and the
                    // reported count.
                    processedItems++;
                }
            }
            ComUtil.FinalReleaseObjects(restrictionProp, messageClassRestriction, restrictionAnd, tableFilter);
        }

        /// <summary>
        /// Depth-first: indexes the folder's own items with the same restriction, then recurses
        /// into each child. CurrentScanFolder points at the folder whose table is being read.
        /// </summary>
        private void IndexSubfolder(Redemption.RDOStore store, Redemption.RDOFolder folder)
        {
            CleanAndNotifiy();

            Redemption.RDOItems items = folder.Items;
            var table = items.MAPITable;
            var folders = folder.Folders;
            
            CurrentScanFolder = folder;
            if (items.Count > 0)
            {
                int tagsToInclude = 0x0102; // PT_BINARY

                int userPropertiesTag = (int)CurrentScanFolder.GetIDsFromNames("{00062008-0000-0000-C000-000000000046}", 0x8540);

                ProcessMapiTable(store, table, userPropertiesTag | tagsToInclude);
            }
            ComUtil.FinalReleaseObjects(table, items);
            for (var i = 1; i <= folders.Count; i++)
            {
                var folder1 = folders[i];
                IndexSubfolder(store, folder1);
                ComUtil.FinalReleaseObjects(folder1);
            }
            ComUtil.FinalReleaseObjects(folders);
        }

        /// <summary>
        /// Fires when at least three seconds have passed since lastStatusUpdate, or when forced.
        /// For example, with lastStatusUpdate 8,000, a TickCount of 10,000 gives 7,000, which does
        /// not exceed 8,000, so it is skipped; at 11,001 it gives 8,001 and fires. lastStatusUpdate
        /// is reset to 0 per run, so the first call fires once TickCount exceeds 3,000.
        /// </summary>
        private void CleanAndNotifiy(bool force = false)
        {
            if (Environment.TickCount - ticksFor3Secs > lastStatusUpdate || force)
            {
                if (ActionStatusUpdate != null)
                {
                    ActionStatusUpdate(this, new ActionStatusEventArgs() { StatusMessage = ActionStatusMessage, ItemsProcessed = processedItems });
                }

                lastStatusUpdate = Environment.TickCount;

                // Forces a collection and waits for finalizers, on the same throttle as the status
                // event.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Wraps the subclass flush in a data transaction. A flush error is logged rather than
        /// rethrown, so the transaction is still completed.
        /// </summary>
        private void FlushBufferInternal(bool finalFlush = false)
        {
            using (var trans = DataContext.BeginTransaction())
            {
                try
                {
                    FlushBuffer(finalFlush);
                }
                catch (Exception e)
                {
                    Logger.LogWithException("Error while flushing indexer data (" + Key + ")", e, LogLevel.enduser, Severity.error);
                }
                trans.Complete();
            }
        }

        protected abstract void FlushBuffer(bool lastFlushInSession);

        protected override void ProcessingCleanUp()
        {
            base.ProcessingCleanUp();
        }
    }
}
