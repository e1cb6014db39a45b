/*
 * Upgrade step that, after the database upgrade, tags each folder known to the message database
 * inside the user's Outlook store. It opens a Redemption MAPI session, finds the user's store, and
 * saves the store's entry id and account type into the user parameters. Then, for each Folder row,
 * it adds a hidden config item that carries the folder's app namespace and external id as user
 * properties. A failure on one folder is logged as a warning and the loop moves on; any other
 * failure is logged as an error, and the migration returns without throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using miriDor.Controller.Outlook;
using Redemption;
using miriDor.Utilities;
using miriDor.Utilities.Logging;
using miriDor.Model.Entities;
using miriDor.Settings;
using miriDor.Model.DataProvider;
using NPoco;

namespace miriDor.Controller.Upgrade
{
    class Migration03To04 : IUpgradeMigration
    {
        private UserParameters userParam;
        private IDataProvider messageProvider;
        private IMapiProvider mapiProvider;

        public Migration03To04(UserParameters param, [MessageProvider]IDataProvider messageProvider, IMapiProvider mapiProvider)
        {
            this.userParam = param;
            this.messageProvider= messageProvider;
            this.mapiProvider = mapiProvider;
        }

        public void ExecuteMigration(UpgradeType type)
        {
            //Do DB Migration
            if (type == UpgradeType.PostDbUpgrade)
            {
                try
                {
                    using (IDataContext db = messageProvider.CreateDataContext(false))
                    {
                        //Retrieve outlook store
                        RDOSession session = mapiProvider.CreateSession();
                        RDOStore outlookStore = OutlookInbox.GetUserStoreWithIPMSubtree(session, userParam);
                        // The store entry id is turned into a string so it can be kept in the user
                        // parameters and used to look up the account type.
                        string velvetoStore = StringUtil.ObjectArrayToString(outlookStore[MAPITags.PR_STORE_ENTRYID]);

                        rdoAccountType accountType = OutlookInbox.GetAccountTypeFromStore(session, velvetoStore);
                        userParam[UserParameters.UserVelvetoStore] = velvetoStore;
                        userParam[UserParameters.UserVelvetoStoreAccountType] = ((int)accountType).ToString();

                        List<Folder> folders = db.Fetch<Folder>();

                        //Write Marker Items in Hidden item
                        foreach (Folder f in folders)
                        {
                            try
                            {
                                // Each row's stored entry id is resolved in the current store; a
                                // folder that can't be found throws, and that folder is skipped by
                                // the catch below.
                                RDOFolder folder = outlookStore.GetFolderFromID(f.entryId);
                                RDOItems items = folder.HiddenItems;
                                RDOMail mail = items.Add("IPM.velveto.config");
                                mail.Subject = "velveto.folderIdentification";
                                RDOUserProperties props = mail.UserProperties;
                                RDOUserProperty namespaceProp = props.Add("velvetoNamespace", rdoUserPropertyType.olText, Type.Missing, Type.Missing);
                                RDOUserProperty externalIdProp = props.Add("velvetoExternalId", rdoUserPropertyType.olText, Type.Missing, Type.Missing);
                                namespaceProp.Value = f.appNamespace;
                                externalIdProp.Value = f.externalId;
                                mail.Save();
                                // The COM wrappers are released on each pass, children before
                                // parents, so a long folder list does not keep Outlook objects
                                // alive.
                                ComUtil.FinalReleaseObjects(new object[] { externalIdProp, namespaceProp, props, mail, items, folder });
                            }
                            catch (Exception ex)
                            {
                                Logger.LogWithException("Error while migrating folder " + f.folderName, ex, LogLevel.enduser, Severity.warning);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.LogWithException("Error while migration from 0.3 to 0.4", e, LogLevel.enduser, Severity.error);
                }
            }
        }
    }
}
