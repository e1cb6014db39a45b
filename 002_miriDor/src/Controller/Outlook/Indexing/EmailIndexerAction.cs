/*
 * Indexes new mail in the user's Inbox and Sent Items and records the senders and recipients as
 * contacts. Each job first sets a scan window that starts at the last stored scan time. Each
 * folder's MAPI table is then filtered to IPM.Note messages created after that time, and its rows
 * become MessageBufferEntry records. Each record opens the message, queues its addresses in
 * transactionBuffer, publishes a New MailEvent, and adds a row to messageBuffer.
 * FlushBufferInternal writes both buffers inside one transaction every FlushLimit items and once
 * more at the end.
 */
using Newtonsoft.Json;
using Redemption;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime;
using miriDor.Action.Annotations;
using miriDor.Action.ActionCore;
using miriDor.Controller.API.Events;
using miriDor.Controller.Outlook.Events;
using miriDor.Controller.Outlook.Mapper;
using miriDor.Event.Core;
using miriDor.Model.ApiEntities;
using miriDor.Model.DataProvider;
using miriDor.Model.Entities;
using miriDor.Model.EntityCore;
using miriDor.Settings;
using miriDor.Utilities;
using miriDor.Utilities.Logging;

namespace miriDor.Controller.Outlook.Indexing
{
    [AsyncAction]
    [Priority(9)]
    class EmailIndexerAction : BaseIndexerAction
    {
        // Basic
        protected const int FlushLimit = 200;
        private RDOFolder[] foldersToScan;
        private RDOStore[] baseStores;
        /// <summary>
        /// Column order matters: RestrictTable reads row positions 0 to 3 as entry id, long-term
        /// entry id, store entry id and internet message id.
        /// </summary>
        private int[] requestedColumns;
        private string messageClassRestriction;
        /// <summary>
        /// Tick value of the last CleanAndNotifiy pass. It is reset to 0 at the start of each
        /// DoProcessing run.
        /// </summary>
        private long lastStatusUpdate;
        /// <summary>
        /// 3 seconds in milliseconds, as it is compared with Environment.TickCount, which counts
        /// milliseconds.
        /// </summary>
        private long ticksFor3Secs = 3000;
        /// <summary>
        /// Running item count across all folders of one DoProcessing run. It starts at 1 and is
        /// incremented even when an item fails, so failures still advance the flush schedule.
        /// </summary>
        private int processedItems;
        /// <summary>
        /// Lower bound for PR_CREATION_TIME in the table restriction. Only messages created
        /// strictly after it are read.
        /// </summary>
        private DateTime lastScanDateTime;

        // Global objects
        private Dictionary<string, List<string>> transactionBuffer = new Dictionary<string, List<string>>();
        /// <summary>
        /// Per-message rows waiting to be written to the messages table. FlushBuffer clears the
        /// list after writing it.
        /// </summary>
        private List<MessageBufferEntry> messageBuffer = new List<MessageBufferEntry>();

        // Injects
        private IEmailAddressRepository emailRepo;
        private IEventPublisher eventPublisher;

        protected RDOFolder CurrentScanFolder { get; set; }
        protected OutlookIndexerJobQueue JobQueue { get; set; }

        public rdoItemType ResponsibleItemType { get; set; }

        

        /// <summary>
        /// The action key becomes "Indexer of " plus the olMailItem enum name, and the same item
        /// type selects this action's jobs from the queue.
        /// </summary>
        public EmailIndexerAction([MessageProvider]IDataProvider messageDataProvider, IMapiProvider sessionProvider, UserParameters param, OutlookIndexerJobQueue queue, IOutlookEventScheduler scheduler, OutlookEventFactory eventFactory, IEmailAddressRepository repo, IEventPublisher publisher)
            :base(sessionProvider, messageDataProvider, param, scheduler, eventFactory, "Indexer of " + rdoItemType.olMailItem)
        {
            ResponsibleItemType = rdoItemType.olMailItem;
            JobQueue = queue;
            emailRepo = repo;
            eventPublisher = publisher;
        }

        protected void Configure(RDOFolder[] folders, RDOStore[] stores, int[] columns, string messageClass, DateTime lastScan)
        {
            this.baseStores = stores;
            this.foldersToScan = folders;
            this.requestedColumns = columns;
            this.messageClassRestriction = messageClass;
            this.lastScanDateTime = lastScan;
        }

        /// <summary>
        /// Resolves the account store and the store holding the IPM subtree for the user. Inbox is
        /// taken from the former and Sent Items from the latter.
        /// </summary>
        protected void OnInitialize(IndexJob job)
        {


            RDOStore currentStore = OutlookInbox.GetUserAccountStore(OutlookSession, UserParameters);
            RDOStore IPMStore = OutlookInbox.GetUserStoreWithIPMSubtree(OutlookSession, UserParameters);

            
            var foldersWithEmail = new Redemption.RDOFolder[]{currentStore.GetDefaultFolder(Redemption.rdoDefaultFolders.olFolderInbox),
            IPMStore.GetDefaultFolder(Redemption.rdoDefaultFolders.olFolderSentMail)};
            var columns = new int[]{0x0FFF0102, // PR_ENTRYID
                    0x66700102, // PR_LONGTERM_ENTRYID_FROM_TABLE
                    0x0FFB0102, // PR_STORE_ENTRYID
                    0x1035001F, // PR_INTERNET_MESSAGE_ID_W
                    0x30080040}; // PR_LAST_MODIFICATION_TIME
            DateTime lastScan;
            // Without a stored mark, the window starts one day before now in UTC.
            if (UserParameters["indexer.lastMailScan"] != null)
            {
                lastScan = StringUtil.FromTickString((string)UserParameters["indexer.lastMailScan"]);
            }
            else
            {
                lastScan = DateTime.UtcNow.Subtract(TimeSpan.FromDays(1));
            }
            // The new mark is saved before any scanning, so the next run's window begins at this
            // run's start rather than its end.
            UserParameters["indexer.lastMailScan"] = StringUtil.ToTickString(DateTime.UtcNow);

            Configure(foldersWithEmail, new RDOStore[] { currentStore, IPMStore }, columns, "IPM.Note", lastScan);   
        }

        /// <summary>
        /// Every run processes at least one job, because an empty queue gets a single delta job.
        /// </summary>
        protected override bool DoProcessing()
        {
            
            processedItems = 1;
            lastStatusUpdate = 0;
            var jobs = JobQueue.GetJobs(ResponsibleItemType);
            if (jobs.Count == 0)
            {
                jobs.Add(new IndexJob() { IndexMode = IndexMode.Delta});
            }
            
                

            foreach (IndexJob job in jobs)
            {
                // Each job recomputes the folders, stores and time window, so each one scans again
                // from the freshly stored mark.
                OnInitialize(job);
                for (int j = 0; j < foldersToScan.Length; j++)
                {
                    // Collects garbage at most about every three seconds between folders to limit
                    // piled-up COM wrappers.
                    CleanAndNotifiy();

                    // Start Search
                    CurrentScanFolder = foldersToScan[j];
                    var rdoItems = CurrentScanFolder.Items;
                    MAPITable table = rdoItems.MAPITable;

                    var userStore = CurrentScanFolder.Store;
                    ProcessMapiTable(userStore, table);

                    // Table and item collection are released right after use, before the next
                    // folder opens its own.
                    ComUtil.FinalReleaseObjects(table, rdoItems);
                    ComUtil.ReleaseObjects(userStore);
                }

                // When ScanSubfolders returns false, the buffers get their final flush, including
                // the address-buffer update, and the method returns at once.
                if (!ScanSubfolders())
                {
                    FlushBufferInternal(true);
                    return true;
                }

                for (int m = 0; m < foldersToScan.Length; m++)
                {
                    var anotherFolder = foldersToScan[m];
                    var subFolders = anotherFolder.Folders;
                    var store = anotherFolder.Store;

                    for (int x = 1; x <= subFolders.Count; x++)
                    {
                        RDOFolder current = subFolders[x];
                        IndexSubfolder(store, current);
                        ComUtil.FinalReleaseObjects(current);
                    }

                    ComUtil.FinalReleaseObjects(subFolders, store);
                }

                FlushBufferInternal(true);
                Trace.WriteLine("Finishing crawl.." + DateTime.Now);
                for (int a = 0; a < foldersToScan.Length; a++)
                {
                    ComUtil.FinalReleaseObject(foldersToScan[a]);
                }
                for (int r = 0; r < baseStores.Length; r++)
                {
                    ComUtil.FinalReleaseObjects(baseStores[r]);
                }
                CleanAndNotifiy(true);
            }

            return true;
        }

        /// <summary>
        /// item must be a MessageBufferEntry produced by RestrictTable. Any failure while opening,
        /// reading or publishing is logged with the message id and swallowed. In that case nothing
        /// is added to messageBuffer, although addresses already queued for that message stay
        /// queued.
        /// </summary>
        protected void ProcessItem(Redemption.RDOStore userStore, object item)
        {
            MessageBufferEntry data = item as MessageBufferEntry;
            RDOMail mail = null;
            try
            {
                mail = userStore.GetMessageFromID(data.EntryId);
                Logger.Log("Found new mail: " + mail.Subject, LogLevel.verbose);

                // Addresses are queued before the entity is built and the event is raised, so they
                // are counted even if a later step throws.
                ExtractMailAddresses(data.MessageId, mail);

                Email newMail = mail.AsMailEntity(emailRepo);

                eventPublisher.RaiseEvent(new MailEvent(new MailEventArguments(newMail, Settings.ChangeType.New)));

                // The buffered row takes its timestamp from ReceivedTime, and its ParentEntryId
                // comes from the property read by tag on the opened mail.
                messageBuffer.Add(new MessageBufferEntry()
                {
                    MessageId = data.MessageId,
                    DelTime = mail.ReceivedTime,
                    EntryId = data.EntryId,
                    ParentEntryId = StringUtil.ObjectArrayToString(mail["http://schemas.microsoft.com/mapi/proptag/0x0E090102"]),
                    StoreId = data.StoreId
                });

            }
            catch (Exception ex)
            {
                miriDor.Utilities.Logging.Logger.LogWithException("Error when scanning mail: " + data.MessageId, ex);
            }
            finally
            {
                // Runs on success and failure alike, so every opened message is released once the
                // item is handled.
                miriDor.Utilities.ComUtil.FinalReleaseObjects(mail);
            }
        }


        /// <summary>
        /// Indexes one folder's table, then recurses into each child, setting CurrentScanFolder to
        /// the folder being read.
        /// </summary>
        private void IndexSubfolder(RDOStore store, RDOFolder folder)
        {
            var subfolderItems = folder.Items;
            var subfolderTable = subfolderItems.MAPITable;
            var subfolderSubfolders = folder.Folders;
            CurrentScanFolder = folder;
            CleanAndNotifiy();
            ProcessMapiTable(store, subfolderTable);
            miriDor.Utilities.ComUtil.FinalReleaseObjects(subfolderTable, subfolderItems);

            for (int i = 1; i <= subfolderSubfolders.Count; i++)
            {
                RDOFolder current = subfolderSubfolders[i];
                IndexSubfolder(store, current);
                miriDor.Utilities.ComUtil.FinalReleaseObjects(current);
            }

            miriDor.Utilities.ComUtil.FinalReleaseObjects(subfolderSubfolders);
        }

        private void CleanAndNotifiy(bool force = false)
        {
            // Fires when more than 3000 ms have passed since the last pass, or when forced. With
            // lastStatusUpdate at 10000, the next pass happens once TickCount exceeds 13000.
            if (Environment.TickCount - ticksFor3Secs > lastStatusUpdate || force)
            {
                
                lastStatusUpdate = Environment.TickCount;
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// The whole flush runs in one transaction. A failing FlushBuffer is logged with the action
        /// key, and Complete is still called on the transaction.
        /// </summary>
        private void FlushBufferInternal(bool finalFlush = false)
        {
            using (var transaction = DataContext.BeginTransaction())
            {
                try
                {
                    FlushBuffer(finalFlush);
                }
                catch (Exception ex)
                {
                    miriDor.Utilities.Logging.Logger.LogWithException("Error while flushing indexer data (" + Key + ")", ex);
                }
                transaction.Complete();
            }
        }

        protected override void ProcessingCleanUp()
        {
            base.ProcessingCleanUp();
        }

        protected bool ScanSubfolders()
        {
            return false;
        }

        private void ProcessMapiTable(Redemption.RDOStore userStore, MAPITable table)
        {
            // The filter is cleared first so that restrictions from an earlier use of the same
            // table do not accumulate.
            var filter = table.Filter;
            filter.Clear();
            // Builds an AND of two property restrictions: the message class must equal
            // messageClassRestriction, and the creation time must be greater than
            // lastScanDateTime.
            var restrictionAnd = (Redemption.RestrictionAnd)filter.SetKind(Redemption.RestrictionKind.RES_AND);
            var mailTypeRestriction = (Redemption.RestrictionProperty)restrictionAnd.Add(Redemption.RestrictionKind.RES_PROPERTY);
            mailTypeRestriction.ulPropTag = 0x001A001F; // PR_MESSAGE_CLASS_W
            mailTypeRestriction.relop = PropsRelop.RELOP_EQ;
            mailTypeRestriction.lpProp = messageClassRestriction; //"IPM.Note";

            var dateRestriction = (Redemption.RestrictionProperty)restrictionAnd.Add(Redemption.RestrictionKind.RES_PROPERTY);
            dateRestriction.ulPropTag = 0x30070040; // PR_CREATION_TIME
            dateRestriction.relop = PropsRelop.RELOP_GT;
            dateRestriction.lpProp = lastScanDateTime;

            // Columns must be set before rows are read, because GetRow returns values in this
            // order.
            table.Columns = requestedColumns;

            table.Sort((Redemption.MAPITags.PR_CREATION_TIME), true);

            

            List<object> buffer = new List<object>();
            // All matching rows are collected first and processed afterwards, so opening messages
            // and flushing never happen while the table is being walked.
            if (filter.FindFirst(true))
            {
                do
                {
                    object item = table.GetRow();
                    if (item != null)
                    {
                        buffer.Add(item);
                    }
                }
                while (filter.FindNext(true));
            }

            List<object> newRows = RestrictTable(buffer);
            
            for (int i = 0; i < newRows.Count; i++)
            {
                var item = newRows[i];
                try
                {
                    ProcessItem(userStore, item);

                    // The check uses processedItems before it is incremented. The item handled
                    // while the counter is 200 triggers a flush, which is the 200th item of the
                    // run.
                    if (processedItems % FlushLimit == 0)
                    {
                        FlushBufferInternal();
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error in indexer..", ex);
                }
                finally
                {
                    processedItems++;
                }
            }

            miriDor.Utilities.ComUtil.FinalReleaseObjects(dateRestriction, mailTypeRestriction, restrictionAnd, filter);

        }

        /// <summary>
        /// Turns raw rows into entries, skipping any row whose entry id is not an array or whose
        /// message id is not a string. The long-term entry id is preferred, and the plain entry id
        /// is used only when the table reports the long-term value as MAPI-not-found.
        /// </summary>
        protected List<object> RestrictTable(List<object> table)
        {
            List<object> retVal = new List<object>();
            // <PR_ENTRYID, PR_LONGTERM_ENTRYID_FROM_TABLE, PR_STORE_ENTRYID, PR_INTERNET_MESSAGE_ID>
            for (int i = 0; i < table.Count; i++)
            {
                if (table[i] != null)
                {
                    object[] row = (object[])table[i];
                    if (row[0] != null && row[0] is object[] && row[3] != null && row[3] is string)
                    {
                        MessageBufferEntry entry = new MessageBufferEntry();
                        entry.MessageId = (string)row[3];
                        if (!MapiUtil.IsMapiNotFound(row[1]))
                        {
                            entry.EntryId = row[1].ObjectArrayToString();
                        }
                        else
                        {
                            entry.EntryId = row[0].ObjectArrayToString();
                        }
                        entry.StoreId = row[2].ObjectArrayToString();
                        retVal.Add(entry);
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Only the values of the returned dictionary are stored; the keys are used just to look
        /// them up.
        /// </summary>
        private void ExtractMailAddresses(string messageId, Redemption.RDOMail mail)
        {
            var addresses = emailRepo.QueryEmailAddressesWithId(mail, OutlookSession, false);
            foreach (string currAddressName in addresses.Keys)
            {
                var currAddress = addresses[currAddressName];
                StoreAddress(messageId, currAddress);
            }
        }

        /// <summary>
        /// First upserts each queued address into contactEmails, adding 1 to its count (or starting
        /// at 1) and keeping any existing isContact flag (or 0). An address at count 3 seen once
        /// more becomes 4. Then each buffered message is written to messages with
        /// scannedForContacts set to 1, its store mapped to a numeric id.
        /// </summary>
        protected void FlushBuffer(bool lastFlushInSession)
        {
            foreach (var msgId in this.transactionBuffer.Keys)
            {
                foreach (string addr in transactionBuffer[msgId])
                {
                    DataContext.Execute("INSERT OR REPLACE INTO contactEmails (email, count, isContact) VALUES (" +
                        "  @0, " +
                        "COALESCE((SELECT count FROM contactEmails WHERE email = @0) + 1, 1), " +
                        "COALESCE((SELECT isContact FROM contactEmails WHERE email = @0), 0) );",
                        addr, msgId);
                }
            }

            transactionBuffer.Clear();

            // Maps native store ids to numeric store ids from the stored entries. Unknown stores
            // are inserted and then looked up through the storeId read back from the new entry.
            var storeEntries = DataContext.Fetch<StoreEntry>();

            Dictionary<string, int> storeIdDict = new Dictionary<string, int>();
            {
                foreach (var currStore in storeEntries)
                {
                    storeIdDict[currStore.nativeStoreId] = currStore.storeId;
                }
                
                foreach (MessageBufferEntry data in messageBuffer)
                {
                    if (!storeIdDict.ContainsKey(data.StoreId))
                    {
                        StoreEntry newEntry = new StoreEntry();
                        newEntry.nativeStoreId = data.StoreId;
                        DataContext.Insert(newEntry);
                        storeIdDict[newEntry.nativeStoreId] = newEntry.storeId;
                    }

                    // REPLACE lets a message already present under the same key be overwritten
                    // rather than rejected, so rescanned messages do not fail the flush.
                    DataContext.Execute("REPLACE INTO messages (messageId, timestamp, tempStoreId, tempEntryId, parentEntryId, scannedForContacts) " +
                    "VALUES (@0, @1, @2, @3, @4, 1)",
                        data.MessageId, 
                        data.DelTime, 
                        storeIdDict[data.StoreId], 
                        data.EntryId, 
                        data.ParentEntryId);
                }

                messageBuffer.Clear();

                // The repository's own buffer is pushed into the same data context only on the
                // final flush of a run.
                if (lastFlushInSession)
                {
                    emailRepo.UpdateBuffer(DataContext);
                }
            }

           
        }

        /// <summary>
        /// Addresses are lowercased and stripped of apostrophes before filtering and grouping, so
        /// differently cased copies share one contactEmails row.
        /// </summary>
        private void StoreAddress(string messageId, string emailAddress)
        {
            emailAddress = emailAddress.ToLower().Replace("'", "");
            if (!CheckValidAddress(emailAddress)) return;

            if (!transactionBuffer.ContainsKey(messageId))
            {
                transactionBuffer[messageId] = new List<string>();
            }
            transactionBuffer[messageId].Add(emailAddress);
        }


        /// <summary>
        /// Returns the ids of messages under the given parent entry id that are already marked as
        /// scanned for contacts.
        /// </summary>
        private HashSet<string> GetScannedMessages(string folderId)
        {
            var messages = this.DataContext.Fetch<string>("SELECT messageId FROM " +
                Entity.GetTableName<MessagesEntry>() + " WHERE " +
                Entity.GetColumnName<MessagesEntry>(m => m.parentEntryId) + " = @0 AND " +
                Entity.GetColumnName<MessagesEntry>(m => m.scannedForContacts) + " = @1", folderId, true);

            return new HashSet<string>(messages);
        }

        private bool CheckValidAddress(string address)
        {
            if (address.StartsWith("noreply") ||
                address.StartsWith("no-reply") ||
                address.StartsWith("donotreply") ||
                address.StartsWith("do-not-reply") ||
                address.StartsWith("info@") ||
                address.StartsWith("support@") ||
                address.StartsWith("news@") ||
                address.StartsWith("newsletter@") ||
                address.Contains("notification"))
            {
                return false;
            }

            return true;
        }
       
    }
}
