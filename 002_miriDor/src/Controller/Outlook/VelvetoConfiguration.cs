using System;
using System.IO;
using System.Net;
using System.Threading;
using Newtonsoft.Json;
using Redemption;
using miriDor.Controller.API.Core.Mapping;
using miriDor.Controller.API.Entities;
using miriDor.Controller.API.StaticHandler;
using miriDor.Settings;
using miriDor.Utilities;
using miriDor.Utilities.Logging;

namespace miriDor.Controller.Outlook
{
    /// <summary>
    /// Setup of the add-in for the user's Outlook profile: picks the account and the store the
    /// add-in keeps its items in, registers the user with the service and confirms the
    /// registration with the token the service mails to the account.
    /// Progress goes to the status callback as (status, message): 0-100 while running and done,
    /// StatusTokenRequired when the token has to be entered (ContinueWithToken), and
    /// SetupHandler.StatusError on failure.
    /// </summary>
    class VelvetoConfiguration
    {
        public const int StatusDone = 100;
        public const int StatusTokenRequired = -2;

        /// <summary>
        /// How long the registration mail is waited for before the user is asked for the token.
        /// </summary>
        private static readonly TimeSpan TokenMailTimeout = TimeSpan.FromSeconds(60);

        private IMapiProvider mapiProvider;
        private UserParameters userParameters;

        /// <summary>
        /// Raised once the registration is confirmed, so the start can run the post-install
        /// lifecycle for the account type stored by the setup.
        /// </summary>
        public event EventHandler SetupFinished;

        public VelvetoConfiguration(IMapiProvider mapiProvider, UserParameters userParameters)
        {
            this.mapiProvider = mapiProvider;
            this.userParameters = userParameters;
        }

        /// <summary>
        /// Setup is necessary until the user is registered (id and password known) and the store
        /// for the add-in is chosen.
        /// </summary>
        public bool IsSetupNecessary()
        {
            return String.IsNullOrEmpty(userParameters[UserParameters.UserId])
                || String.IsNullOrEmpty(userParameters[UserParameters.UserPassword])
                || String.IsNullOrEmpty(userParameters[UserParameters.UserVelvetoStore]);
        }

        public void ExecuteSetup(SetupContact contact, SetupSettings settings, IJavascriptExecutable statusCallback)
        {
            RDOSession session = null;
            RDOAccount account = null;
            RDOStores stores = null;
            RDOStore defaultStore = null;
            try
            {
                ReportStatus(statusCallback, 10, "Reading the Outlook profile..");
                session = mapiProvider.CreateSession();
                account = OutlookInbox.FindAccountByAddress(session, contact.contactEmail);
                if (account == null)
                {
                    ReportStatus(statusCallback, SetupHandler.StatusError, "No Outlook account uses the address " + contact.contactEmail);
                    return;
                }
                rdoAccountType accountType = account.AccountType;
                string accountStoreId = OutlookInbox.GetDeliveryStoreId(account);
                stores = session.Stores;
                defaultStore = stores.DefaultStore;
                string defaultStoreId = defaultStore.EntryID;

                ReportStatus(statusCallback, 30, "Preparing the data file..");
                bool newStore = settings.store == Constants.StoreIdNew;
                string velvetoStoreId = newStore ? CreateVelvetoStore(stores)
                    : String.IsNullOrEmpty(settings.store) ? (accountStoreId ?? defaultStoreId) : settings.store;
                rdoAccountType velvetoStoreType = OutlookInbox.GetAccountTypeFromStore(session, velvetoStoreId);
                bool supportsFolders = newStore || velvetoStoreType != rdoAccountType.atEAS;

                userParameters[UserParameters.UserEmail] = contact.contactEmail;
                userParameters[UserParameters.UserName] = (contact.contactFirstName + " " + contact.contactLastName).Trim();
                userParameters[UserParameters.UserHostName] = Environment.MachineName;
                userParameters[UserParameters.UserAccountType] = ((int)accountType).ToString();
                userParameters[UserParameters.UserAccountStoreType] = ((int)ToYclAccountType(accountType)).ToString();
                userParameters[UserParameters.UserAccountStoreId] = accountStoreId;
                userParameters[UserParameters.UserDefaultStoreId] = defaultStoreId;
                userParameters[UserParameters.UserVelvetoStore] = velvetoStoreId;
                userParameters[UserParameters.UserVelvetoStoreAccountType] = ((int)velvetoStoreType).ToString();
                userParameters[UserParameters.UserVelvetoStoreFolderSupport] = supportsFolders;
                userParameters[UserParameters.RemoteLoggerEnabled] = settings.loggingEnabled;
                userParameters[UserParameters.UserSubscribed] = settings.subscribe;

                SaveAvatar(contact);

                ReportStatus(statusCallback, 50, "Registering..");
                if (!Register(contact, settings, statusCallback))
                {
                    return;
                }

                ReportStatus(statusCallback, 70, "Waiting for the registration mail..");
                string token = WaitForRegisterToken(session);
                if (token == null)
                {
                    ReportStatus(statusCallback, StatusTokenRequired, "Please enter the token of the registration mail sent to " + contact.contactEmail);
                    return;
                }

                Confirm(token, statusCallback);
            }
            catch (Exception ex)
            {
                Logger.LogWithException("VelvetoConfiguration: setup failed", ex, LogLevel.enduser, Severity.error);
                ReportStatus(statusCallback, SetupHandler.StatusError, ex.Message);
            }
            finally
            {
                ComUtil.FinalReleaseObjects(defaultStore, stores, account, session);
            }
        }

        /// <summary>
        /// Confirms the registration with a token the user entered.
        /// </summary>
        public void ContinueWithToken(string token, IJavascriptExecutable statusCallback)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(token) || String.IsNullOrEmpty(userParameters[UserParameters.UserId]))
                {
                    ReportStatus(statusCallback, SetupHandler.StatusError, "There is no registration to confirm with this token");
                    return;
                }
                Confirm(token.Trim(), statusCallback);
            }
            catch (Exception ex)
            {
                Logger.LogWithException("VelvetoConfiguration: confirmation failed", ex, LogLevel.enduser, Severity.error);
                ReportStatus(statusCallback, SetupHandler.StatusError, ex.Message);
            }
        }

        /// <summary>
        /// Reads every store of the profile, the store the account with the given address
        /// delivers to and the default store.
        /// </summary>
        public ProfileInfo GetProfileInfo(RDOSession session, string email)
        {
            ProfileInfo info = new ProfileInfo();
            RDOStores stores = session.Stores;
            RDOStore defaultStore = stores.DefaultStore;
            info.DefaultStoreId = defaultStore.EntryID;
            ComUtil.FinalReleaseObject(defaultStore);

            // Redemption collections are 1-based.
            for (int i = 1; i <= stores.Count; i++)
            {
                RDOStore store = stores.Item(i);
                RDOFolder ipmRoot = null;
                try
                {
                    ipmRoot = store.IPMRootFolder;
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("VelvetoConfiguration: no IPM root in store " + store.Name, ex, LogLevel.enduser, Severity.info);
                }
                info.Stores[store.EntryID] = new StoreInfo()
                {
                    Name = store.Name,
                    EntryId = store.EntryID,
                    HasIPMTree = ipmRoot != null,
                    CanCreateFolder = OutlookInbox.GetAccountTypeFromStore(session, store.EntryID) != rdoAccountType.atEAS
                };
                ComUtil.FinalReleaseObjects(ipmRoot, store);
            }
            ComUtil.FinalReleaseObject(stores);

            RDOAccount account = OutlookInbox.FindAccountByAddress(session, email);
            if (account != null)
            {
                info.AccountStoreId = OutlookInbox.GetDeliveryStoreId(account);
                ComUtil.FinalReleaseObject(account);
            }
            return info;
        }

        /// <summary>
        /// The lifecycle strategy for an account type: ActiveSync accounts sync on their own, every
        /// type without a match counts as other.
        /// </summary>
        public static YclAccountType ToYclAccountType(rdoAccountType type)
        {
            switch (type)
            {
                case rdoAccountType.atExchange:
                    return YclAccountType.Exchange;
                case rdoAccountType.atIMAP:
                    return YclAccountType.IMAP;
                case rdoAccountType.atPOP3:
                    return YclAccountType.POP3;
                case rdoAccountType.atEAS:
                    return YclAccountType.Syncable;
                default:
                    return YclAccountType.Other;
            }
        }

        /// <summary>
        /// Adds a data file of the add-in's own to the profile (data\velveto.pst next to the
        /// add-in, reused if it exists) and returns its store entry id.
        /// </summary>
        private string CreateVelvetoStore(RDOStores stores)
        {
            string path = Path.Combine(Constants.AppDataFolder, "data", Constants.TargetInboxFolder + ".pst");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            RDOStore store = stores.AddPSTStore(path, Type.Missing, Constants.TargetInboxFolder);
            string entryId = store.EntryID;
            ComUtil.FinalReleaseObject(store);
            return entryId;
        }

        /// <summary>
        /// The setup image becomes the user's avatar (Constants.AvatarFile and its round form); a
        /// broken image is logged and the setup goes on without it.
        /// </summary>
        private void SaveAvatar(SetupContact contact)
        {
            if (contact.image == null || String.IsNullOrEmpty(contact.image.image))
            {
                return;
            }
            try
            {
                string base64 = contact.image.image;
                // Data URLs carry the image after the comma
                int dataStart = base64.IndexOf(',');
                if (base64.StartsWith("data:") && dataStart >= 0)
                {
                    base64 = base64.Substring(dataStart + 1);
                }
                ImageUtil.CreateAvatars(Constants.CoreNamespace, "avatar", base64);
            }
            catch (Exception ex)
            {
                Logger.LogWithException("VelvetoConfiguration: avatar not saved", ex, LogLevel.enduser, Severity.warning);
            }
        }

        /// <summary>
        /// Posts the user's data to the service, which answers with the new user id and mails the
        /// confirmation token to the address.
        /// </summary>
        private bool Register(SetupContact contact, SetupSettings settings, IJavascriptExecutable statusCallback)
        {
            string content = JsonConvert.SerializeObject(new
            {
                email = contact.contactEmail,
                firstName = contact.contactFirstName,
                lastName = contact.contactLastName,
                aboutMe = contact.aboutMe,
                hostName = Environment.MachineName,
                subscribe = settings.subscribe
            });
            RegistrationResult result = Request<RegistrationResult>(Constants.UrlUserCreate, "POST", content);
            if (!result.success || String.IsNullOrEmpty(result.id))
            {
                ReportStatus(statusCallback, SetupHandler.StatusError, result.error ?? "The registration was refused");
                return false;
            }
            userParameters[UserParameters.UserId] = result.id;
            return true;
        }

        /// <summary>
        /// Confirms the registration; the service answers with the password the add-in signs its
        /// requests with.
        /// </summary>
        private void Confirm(string token, IJavascriptExecutable statusCallback)
        {
            ReportStatus(statusCallback, 90, "Confirming the registration..");
            string url = Constants.UrlUserConfirm
                .Replace("{id}", Uri.EscapeDataString((string)userParameters[UserParameters.UserId]))
                .Replace("{hostName}", Uri.EscapeDataString((string)userParameters[UserParameters.UserHostName] ?? Environment.MachineName))
                .Replace("{token}", Uri.EscapeDataString(token));
            RegistrationResult result = Request<RegistrationResult>(url, "POST", null);
            if (!result.success || String.IsNullOrEmpty(result.password))
            {
                ReportStatus(statusCallback, StatusTokenRequired, result.error ?? "The token was not accepted");
                return;
            }
            userParameters[UserParameters.UserPassword] = result.password;

            ReportStatus(statusCallback, StatusDone, "Setup finished");
            if (SetupFinished != null)
            {
                SetupFinished(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Looks for the registration mail in the Inbox of the account's store until it arrives or
        /// the time is up; the token is the mail's body, and the mail is deleted once read.
        /// </summary>
        private string WaitForRegisterToken(RDOSession session)
        {
            DateTime end = DateTime.Now + TokenMailTimeout;
            while (true)
            {
                RDOStore store = OutlookInbox.GetUserAccountStore(session, userParameters);
                RDOFolder inbox = store.GetDefaultFolder(rdoDefaultFolders.olFolderInbox);
                RDOItems items = inbox.Items;
                RDOMail mail = items.Find("Subject='" + Constants.RegisterMailSubject + "'");
                string token = null;
                if (mail != null)
                {
                    token = (mail.Body ?? "").Trim();
                    mail.Delete(redDeleteFlags.dfHardDelete);
                }
                ComUtil.FinalReleaseObjects(mail, items, inbox, store);

                if (!String.IsNullOrEmpty(token))
                {
                    return token;
                }
                if (DateTime.Now >= end)
                {
                    return null;
                }
                Thread.Sleep(2000);
            }
        }

        private T Request<T>(string url, string method, string content)
        {
            HttpWebRequest request = RestUtil.GetWebServiceRequest(url, method, content, userParameters);
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
            }
        }

        private void ReportStatus(IJavascriptExecutable statusCallback, int status, string message)
        {
            Logger.Log("Setup status " + status + ": " + message, LogLevel.enduser, false, status < 0 ? Severity.warning : Severity.info);
            if (statusCallback != null)
            {
                statusCallback.Execute(status, message);
            }
        }

        /// <summary>
        /// Answer of the registration and confirmation calls.
        /// </summary>
        private class RegistrationResult : RestServices.RestResult
        {
            public string id { get; set; }
            public string password { get; set; }
        }
    }
}
