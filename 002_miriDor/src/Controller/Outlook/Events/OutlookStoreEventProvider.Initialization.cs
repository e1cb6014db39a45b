#region

using System;
using Redemption;
using miriDor.Utilities;
using miriDor.Utilities.Logging;

#endregion

namespace miriDor.Controller.Outlook.Events
{
    internal partial class OutlookStoreEventProvider
    {
        #region initialization

        /// <summary>
        /// Opens a session of its own, watches the add-in's store and, in it, the calendar and task
        /// folders with all their subfolders.
        /// The store of an Exchange account reports every change through its store-wide events
        /// (storeEventsOnly); other stores (data files, IMAP, ActiveSync) report new and changed
        /// items through the item collections of the watched folders, and deletions, moves and
        /// folder changes through the store.
        /// </summary>
        public void InitializeEventing()
        {
            mapiSession = mapiProvider.CreateSession();
            watchedStore = OutlookInbox.GetUserStoreWithIPMSubtree(mapiSession, userParameters);
            storeEntryId = watchedStore.EntryID;
            storeEventsOnly = OutlookInbox.GetAccountTypeFromStore(mapiSession, storeEntryId) == rdoAccountType.atExchange;
            pstFolders.Clear();

            watchedStore.OnMessageDeletedEx += watchedStore_OnMessageDeletedEx;
            watchedStore.OnFolderCreated += watchedStore_OnFolderCreated;
            watchedStore.OnFolderDeleted += watchedStore_OnFolderDeleted;
            if (storeEventsOnly)
            {
                watchedStore.OnMessageCreatedEx += watchedStore_OnMessageCreatedEx;
                watchedStore.OnMessageModifiedEx += watchedStore_OnMessageModifiedEx;
                watchedStore.OnMessageMoved3 += watchedStore_OnMessageMoved3;
                watchedStore.OnFolderMoved3 += watchedStore_OnFolderMoved3;
            }
            else
            {
                watchedStore.OnMessageMovedEx += watchedStore_OnMessageMovedEx;
                watchedStore.OnFolderMovedEx += watchedStore_OnFolderMovedEx;
            }

            foreach (rdoDefaultFolders defaultFolder in GetSupportedDefaultFolders())
            {
                try
                {
                    AddFolderItems(watchedStore.GetDefaultFolder(defaultFolder), storeEventsOnly);
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error while watching default folder " + defaultFolder, ex, LogLevel.enduser, Severity.warning);
                }
            }

            this.disposed = false;
        }

        /// <summary>
        /// Watches the folder and, recursively, its subfolders. Folders of unsupported item types
        /// and folders already watched are released and skipped.
        /// </summary>
        private void AddFolderItems(RDOFolder folder, bool storeEventsOnly)
        {
            if (!IsSupportedItemType((rdoItemType)folder.DefaultItemType) || IsFolderWatchActive(folder.EntryID))
            {
                ComUtil.FinalReleaseObject(folder);
                return;
            }

            string folderEntryId = folder.EntryID;
            RDOFolders subFolders = folder.Folders;

            this.pstFolders.Add(new OutlookCachedFolder(folder, storeEventsOnly,
                () =>
                {
                    RDOFolder modifiedFolder;
                    try
                    {
                        modifiedFolder = this.watchedStore.GetFolderFromID(folderEntryId);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWithException("Error while getting modified folder " + folderEntryId, ex, LogLevel.enduser, Severity.warning);
                        return;
                    }
                    folder_CollectionModified(modifiedFolder);
                },
                folder_ItemAdd,
                folder_ItemChange));

            // Redemption collections are 1-based.
            for (int i = 1; i <= subFolders.Count; i++)
            {
                AddFolderItems(subFolders.Item(i), storeEventsOnly);
            }
            ComUtil.FinalReleaseObject(subFolders);
        }

        #endregion
    }
}
