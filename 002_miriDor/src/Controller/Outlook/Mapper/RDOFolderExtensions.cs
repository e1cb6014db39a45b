/*
 * Maps a Redemption RDOFolder onto the Folder entity, copying the ids, name and default item type
 * directly. App identity comes from a hidden message in the folder whose subject is
 * velveto.folderIdentification. That message's user properties supply the namespace, the external
 * id and, optionally, the external data. If this lookup fails, the error is logged as a warning
 * and the folder is still returned without those fields.
 */
namespace miriDor.Controller.Outlook.Mapper
{
    using Redemption;
    using miriDor.Model.Entities;
    using miriDor.Utilities;
    using miriDor.Utilities.Logging;

    static class RDOFolderExtensions
    {


        public static Folder AsFolderEntity(this RDOFolder folder)
        {
            Folder newFolder = new Folder();
            newFolder.entryId = folder.EntryID;
            newFolder.storeId = folder.StoreID;
            // The raw property value is converted to a string by StringUtil before it is stored as
            // parentEntryId.
            newFolder.parentEntryId = StringUtil.ObjectArrayToString(folder["http://schemas.microsoft.com/mapi/proptag/0x0E090102"]);
            newFolder.folderName = folder.Name;
            newFolder.defaultItemType = (rdoItemType)folder.DefaultItemType;

            try
            {
                var items = folder.HiddenItems;
                var message = items.Find("Subject='velveto.folderIdentification'");
                if (message != null)
                {
                    RDOUserProperties props = message.UserProperties;
                    RDOUserProperty nameSpaceProp = props.Find("velvetoNamespace");
                    RDOUserProperty idProp = props.Find("velvetoExternalId");
                    // External data is read only when both the namespace and the external id
                    // properties exist.
                    if (nameSpaceProp != null && idProp != null)
                    {
                        newFolder.appNamespace = nameSpaceProp.Value;
                        newFolder.externalId = idProp.Value;
                        ComUtil.ReleaseObjects(idProp, nameSpaceProp);

                        RDOUserProperty propData = props.Find("velvetoExternalData");

                        if (propData != null)
                        {
                            newFolder.externalData = propData.Value;
                            ComUtil.ReleaseObjects(propData);
                        }
                    }

                    // The COM references are released once they have been used, so the folder's
                    // message and property objects are not held open.
                    ComUtil.FinalReleaseObjects(props, message);

                }
                ComUtil.FinalReleaseObject(items);

            }
            catch (System.Exception ex)
            {
                Logger.LogWithException("Error while finding hidden id message of folder", ex, LogLevel.enduser, Severity.warning);
            }

            return newFolder;

        }
    }
}
