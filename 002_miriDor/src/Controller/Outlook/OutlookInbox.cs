using System;
using Redemption;
using miriDor.Settings;
using miriDor.Utilities;
using miriDor.Utilities.Logging;

namespace miriDor.Controller.Outlook
{
    /// <summary>
    /// Finds the stores, accounts and folders of the user's mailbox the add-in works with, as the
    /// setup recorded them in the user parameters.
    /// </summary>
    static class OutlookInbox
    {
        /// <summary>
        /// The store holding the add-in's items and folders: the one chosen in setup, else the
        /// store recorded as default, else the profile's default store.
        /// </summary>
        public static RDOStore GetUserStoreWithIPMSubtree(RDOSession session, UserParameters param)
        {
            string storeId = param[UserParameters.UserVelvetoStore];
            if (String.IsNullOrEmpty(storeId))
            {
                storeId = param[UserParameters.UserDefaultStoreId];
            }
            return GetStore(session, storeId);
        }

        /// <summary>
        /// The store the user's account delivers its mail to; without a recorded account store the
        /// add-in's store is used.
        /// </summary>
        public static RDOStore GetUserAccountStore(RDOSession session, UserParameters param)
        {
            string storeId = param[UserParameters.UserAccountStoreId];
            if (String.IsNullOrEmpty(storeId))
            {
                return GetUserStoreWithIPMSubtree(session, param);
            }
            return GetStore(session, storeId);
        }

        private static RDOStore GetStore(RDOSession session, string storeId)
        {
            if (String.IsNullOrEmpty(storeId))
            {
                RDOStores stores = session.Stores;
                RDOStore defaultStore = stores.DefaultStore;
                ComUtil.ReleaseObjects(stores);
                return defaultStore;
            }
            return session.GetStoreFromID(storeId);
        }

        /// <summary>
        /// Type of the account that delivers to the store. A store no account delivers to (a data
        /// file of its own) counts as a plain MAPI store.
        /// </summary>
        public static rdoAccountType GetAccountTypeFromStore(RDOSession session, string storeEntryId)
        {
            RDOAccount account = FindAccountOfStore(session, storeEntryId);
            if (account == null)
            {
                return rdoAccountType.atMAPI;
            }
            rdoAccountType type = account.AccountType;
            ComUtil.FinalReleaseObject(account);
            return type;
        }

        /// <summary>
        /// The account delivering to the store, or null.
        /// </summary>
        private static RDOAccount FindAccountOfStore(RDOSession session, string storeEntryId)
        {
            RDOAccounts accounts = session.Accounts;
            try
            {
                // Redemption collections are 1-based.
                for (int i = 1; i <= accounts.Count; i++)
                {
                    RDOAccount account = accounts.Item(i);
                    string deliveryStoreId = GetDeliveryStoreId(account);
                    if (deliveryStoreId != null && String.Equals(deliveryStoreId, storeEntryId, StringComparison.OrdinalIgnoreCase))
                    {
                        return account;
                    }
                    ComUtil.FinalReleaseObject(account);
                }
            }
            finally
            {
                ComUtil.FinalReleaseObject(accounts);
            }
            return null;
        }

        /// <summary>
        /// The account whose address is the given one (compared case-insensitively), or null.
        /// </summary>
        public static RDOAccount FindAccountByAddress(RDOSession session, string emailAddress)
        {
            RDOAccounts accounts = session.Accounts;
            try
            {
                for (int i = 1; i <= accounts.Count; i++)
                {
                    RDOAccount account = accounts.Item(i);
                    string address = null;
                    try
                    {
                        address = GetAccountAddress(account);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWithException("OutlookInbox: address of account " + i + " not readable", ex, LogLevel.enduser, Severity.warning);
                    }
                    if (address != null && String.Equals(address.Trim(), emailAddress.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        return account;
                    }
                    ComUtil.FinalReleaseObject(account);
                }
            }
            finally
            {
                ComUtil.FinalReleaseObject(accounts);
            }
            return null;
        }

        /// <summary>
        /// Entry id of the store the account delivers to, or null if it has none.
        /// </summary>
        public static string GetDeliveryStoreId(RDOAccount account)
        {
            RDOStore store = account.DeliveryStore;
            if (store == null)
            {
                return null;
            }
            string entryId = store.EntryID;
            ComUtil.FinalReleaseObject(store);
            return entryId;
        }

        /// <summary>
        /// SMTP address of an account, read the same way as for the account list of the setup.
        /// </summary>
        private static string GetAccountAddress(RDOAccount account)
        {
            switch (account.AccountType)
            {
                case rdoAccountType.atExchange:
                    return MapiUtil.GetEmailAddressFromAddressEntry((account as RDOExchangeAccount).User, "EX");
                case rdoAccountType.atIMAP:
                    return (account as RDOIMAPAccount).SMTPAddress;
                case rdoAccountType.atPOP3:
                    return (account as RDOPOP3Account).SMTPAddress;
                case rdoAccountType.atEAS:
                    return (account as RDOEASAccount).Email;
                case rdoAccountType.atMAPI:
                    RDOAddressEntry addrEntry = account.CurrentUser;
                    if (addrEntry == null)
                    {
                        return null;
                    }
                    string address = addrEntry.SMTPAddress;
                    ComUtil.FinalReleaseObject(addrEntry);
                    return address;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The add-in's own folder ("velveto") below the Inbox of the store, which the navigation
        /// switches to; created when it does not exist yet.
        /// </summary>
        public static Microsoft.Office.Interop.Outlook.Folder FindVelvetoFolder(Microsoft.Office.Interop.Outlook.Store store)
        {
            Microsoft.Office.Interop.Outlook.MAPIFolder inbox = store.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderInbox);
            Microsoft.Office.Interop.Outlook.Folders folders = inbox.Folders;
            try
            {
                // Outlook collections are 1-based.
                for (int i = 1; i <= folders.Count; i++)
                {
                    Microsoft.Office.Interop.Outlook.MAPIFolder folder = folders[i];
                    if (folder.Name == Constants.TargetInboxFolder)
                    {
                        return folder as Microsoft.Office.Interop.Outlook.Folder;
                    }
                    ComUtil.ReleaseObjects(folder);
                }
                return folders.Add(Constants.TargetInboxFolder) as Microsoft.Office.Interop.Outlook.Folder;
            }
            finally
            {
                ComUtil.ReleaseObjects(folders, inbox);
            }
        }
    }
}
