/*
 * Holds shared constant values: MAPI property names in schema URL form, raw MAPI numbers and
 * flags, add-in message classes, subjects and property names, release branch labels, alert type
 * strings, and file paths and service URLs. The path and URL members are properties rather than
 * fields, so every read recomputes its value from the application base directory or from the
 * configured host URL setting; nothing is cached. Other code compares against these strings
 * exactly; for example, the store event provider skips any message whose subject equals
 * SubjectFolderIdentification.
 */
#region

using System;
using System.IO;

#endregion

namespace miriDor.Settings
{
    /// <summary>
    /// Only const and static members; it is never instantiated in the code shown.
    /// </summary>
    internal class Constants
    {
        #region mapi

        /// <summary>
        /// Each string below names a MAPI property by schema URL; it is passed as a name and must
        /// be used verbatim.
        /// </summary>
        public const string MessageClass = "http://schemas.microsoft.com/mapi/proptag/0x001A001F";
        public const string MessageClassID = "http://schemas.microsoft.com/mapi/proptag/0x36E5001E";
        public const string MessageID = "http://schemas.microsoft.com/mapi/proptag/0x1035001E";
        public const string StoreEntryID = "http://schemas.microsoft.com/mapi/proptag/0x0FFB0102";
        public const string EntryID = "http://schemas.microsoft.com/mapi/proptag/0x0FFF0102";
        public const string LongTermEntryID = "http://schemas.microsoft.com/mapi/proptag/0x66700102";
        public const string MessageDeliveryTime = "http://schemas.microsoft.com/mapi/proptag/0x0E060040";
        public const string AttachmentContentID = "http://schemas.microsoft.com/mapi/proptag/0x3712001E";
        public const string FolderHiddenID = "http://schemas.microsoft.com/mapi/proptag/0x10F4000B";
        public const string DisplayType = "http://schemas.microsoft.com/mapi/proptag/0x39000003";

        // Restricts syncing on IMAP folders
        public const string FolderImapNoSync_UNDOCUMENTED = "http://schemas.microsoft.com/mapi/proptag/0x36DE0003";

        // Restricts syncing on EAS folders
        public const string FolderEasNoSync_UNDOCUMENTED = "http://schemas.microsoft.com/mapi/proptag/0x6A1D000B";
        public const string EmailAddress = "http://schemas.microsoft.com/mapi/proptag/0x3003001F";
        public const string EmailAddressA = "http://schemas.microsoft.com/mapi/proptag/0x3003001E";
        public const string SmtpAddress = "http://schemas.microsoft.com/mapi/proptag/0x39FE001F";
        public const string SmtpAddressA = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";

        public const string SenderEmailAddress = "http://schemas.microsoft.com/mapi/proptag/0x0C1F001F";
        public const string SenderEmailAddressA = "http://schemas.microsoft.com/mapi/proptag/0x0C1F001E";
        public const string SenderSmtpAddress = "http://schemas.microsoft.com/mapi/proptag/0x5D01001F";
        public const string SenderSmtpAddressA = "http://schemas.microsoft.com/mapi/proptag/0x5D01001E";

        public const string SentRepresentingNameW = "http://schemas.microsoft.com/mapi/proptag/0x0042001F";
        public const string ParentEntryId = "http://schemas.microsoft.com/mapi/proptag/0x0E090102";
        public const string AddressEntryTypeA = "http://schemas.microsoft.com/mapi/proptag/0x3002001E";

        public const string AddressEntryType = "http://schemas.microsoft.com/mapi/proptag/0x3002001F";

        public const string SenderEntryAddressTypeA = "http://schemas.microsoft.com/mapi/proptag/0x0C1E001E";

        public const string SenderEntryAddressType =
            "http://schemas.microsoft.com/mapi/proptag/0x0C1E001F";

        public const string SenderEntryId = "http://schemas.microsoft.com/mapi/proptag/0x0C190102";
        /// <summary>
        /// Uses the id form, a property set GUID followed by a property ID, rather than a fixed
        /// proptag like the entries around it.
        /// </summary>
        public const string PostalAddressId = "http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-C000-000000000046}/80220003";
        public const string AddressBookProxyAddresses = "http://schemas.microsoft.com/mapi/proptag/0x800F101E";

        public const string UserPropertyBlob = "http://schemas.microsoft.com/mapi/id/{00062008-0000-0000-C000-000000000046}/85400102";
        public const string AttachmentNumber = "http://schemas.microsoft.com/mapi/proptag/0x0E210003";

        public const string RecordKey = "http://schemas.microsoft.com/mapi/proptag/0x0FF90102";

        public const int MapiPropAcctDeliveryStore = 1573122;

        /// <summary>
        ///     mapi error if account was not found, should eval PR_RECORD_KEY
        /// </summary>
        public const uint MAPI_E_ACCT_NOT_FOUND = 2148303105;

        /// <summary>
        ///     mapi flag for GetMessageProps, overrides the default behavior which is
        ///     to return the message if it’s not locally available.
        /// </summary>
        public const int MapiCacheOnly = 0x00004000;

        #endregion mapi

        #region outlookCOM

        /// <summary>
        /// Numeric values rather than schema URLs, grouped under the Outlook COM region.
        /// </summary>
        public const int MapiSenderSmtpAddress = 1560346655;
        public const int MapiSenderSmtpAddressA = 1560346654;

        #endregion

        public const string GlobalObjectId = "http://schemas.microsoft.com/mapi/proptag/0x819C0102";
        public const string GlobalObjectIdA = "http://schemas.microsoft.com/mapi/proptag/0x819D0102";
        public const string InvitationSent = "http://schemas.microsoft.com/mapi/proptag/0x8029000B";

        public const string IsAppointmentCounterProposal =
            "http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}/8257000B";

        /// <summary>
        /// Interface ID string for the COM IOleWindow interface, written without braces.
        /// </summary>
        public const string IOleWindowGuid = "00000114-0000-0000-C000-000000000046";

        /// <summary>
        /// Upper-case branch labels; comparisons against them must match case exactly.
        /// </summary>
        public const string ProductiveBranch = "PRODUCTIVE";
        public const string BetaBranch = "BETA";
        public const string DeveloperBranch = "DEVELOPER";

        /// <summary>
        /// TargetInboxFolder and CoreNamespace hold the same text but are separate constants.
        /// </summary>
        public const string TargetInboxFolder = "velveto";
        public const string CoreNamespace = "velveto";
        public const string UserPropertyNamespace = "velvetoNamespace";
        public const string UserPropertyExternalId = "velvetoExternalId";
        public const string UserPropertyExternalData = "velvetoExternalData";

        public const string RegisterMailSubject = "IPM.SocialAddin.RegisterToken";

        /// <summary>
        /// Prefix only: a full message class is formed by appending a name after the trailing dot.
        /// </summary>
        public const string TransferableNamePrefix = "IPM.velveto.transferables.";
        public const string MessageClassVelvetoConfiguration = "IPM.velveto.config";

        /// <summary>
        /// Subject of the email used to identify the ids of all the syncfolders.
        /// </summary>
        public const string SubjectFolderIdentification = "velveto.folderIdentification";

        /// <summary>
        /// There is a special folder, which is new folders of the account appear,
        /// that is not "searchable" by its id such as all others id. It has only the name as string.
        /// After FolderCreated-Event the new Folder gets this identifier.
        /// </summary>
        public const string StoreIdNew = "new";

        /// <summary>
        /// Lower-case alert type names.
        /// </summary>
        public const string AlertTypeError = "error";
        public const string AlertTypeWarning = "warning";
        public const string AlertTypeSuccess = "success";
        public const string AlertTypeInfo = "info";

        #region SyncSettings

        /// <summary>
        /// Page size for sync; declared as long.
        /// </summary>
        public const long ItemsPerPage = 30;
        #endregion

        #region Database
        /// <summary>
        /// Resolves to the data subfolder under the base directory with a .db3 extension, e.g. base
        /// C:\App\ gives C:\App\data\&lt;name&gt;.db3; the literal embeds a backslash, so the
        /// result is a Windows-style path.
        /// </summary>
        public static string MainDatabasePath { get { return Path.Combine(Constants.AppDataFolder, "data\\" + Constants.MainDatabaseName + ".db3"); } }
        /// <summary>
        /// Contains the literal text {oldVersion}, which this property returns unreplaced.
        /// </summary>
        public static string MainDatabaseBackupPath { get { return Path.Combine(Constants.AppDataFolder, "data\\" + Constants.MainDatabaseName + "{oldVersion}.bak"); } }
        public static string MainDatabaseName { get { return "velvetoData"; } }

        public static string MessageDatabasePath { get { return Path.Combine(Constants.AppDataFolder, "data\\" + Constants.MessageDatabaseName + ".db3"); } }
        /// <summary>
        /// Same layout as the main database backup path, including the unreplaced {oldVersion}
        /// token.
        /// </summary>
        public static string MessageDatabaseBackupPath { get { return Path.Combine(Constants.AppDataFolder, "data\\" + Constants.MessageDatabaseName + "{oldVersion}.bak");}}
        public static string MessageDatabaseName { get { return "velvetoMessageData"; } }

        //Files
        public static string OutlookRibbonManifest { get { return Path.Combine(Constants.AppDataFolder, "view\\outlookRibbon.xml"); } }
        /// <summary>
        /// Both view paths sit under the base directory's view subfolder.
        /// </summary>
        public static string OutlookRibbonXmlFolder { get { return Path.Combine(Constants.AppDataFolder, "view\\ribbonXml"); } }

        #endregion

        #region PathConstants
        /// <summary>
        /// Far-future local date used as a sentinel for no date.
        /// </summary>
        public static readonly DateTime DateTimeNone = new DateTime(4501, 1, 1, 0, 0, 0, DateTimeKind.Local);

        //Folders
        public static string AppDataFolder { get { return System.AppDomain.CurrentDomain.BaseDirectory; } }
        /// <summary>
        /// AppDataFolder, whatever its name suggests, is the application domain's base directory,
        /// so every path here sits beside the running assembly rather than under a user profile.
        /// </summary>
        public static string UpdaterExecutable { get { return Path.Combine(AppDataFolder, "updater.exe"); } }
        public static string AppsFolder { get { return Path.Combine(Constants.AppDataFolder, "apps"); } }
        public static string AvatarFolder { get { return Path.Combine(Constants.AppDataFolder, "view\\Html\\Avatars"); } }

        //Files
        public static string AvatarFile { get { return AvatarFolder + "\\velveto\\avatar.png"; } }
        /// <summary>
        /// Built by string concatenation rather than Path.Combine; this works because Path.Combine
        /// leaves AvatarFolder without a trailing separator.
        /// </summary>
        public static string AvatarNotificationFile { get { return AvatarFolder + "\\velveto\\avatar_round.png"; } }
        public static string AvatarDummyFile { get { return AvatarFolder + "\\dummy_user.png"; } }
        public static string MainPageFile { get { return Path.Combine(Constants.AppDataFolder, "view\\Html\\velveto.html"); } }

        #endregion

        #region URLs

        /// <summary>
        /// Parses the configured URL on each access; the Uri constructor throws if the setting is
        /// not an absolute URI.
        /// </summary>
        public static string VelvetoHost { get { return new Uri(VelvetoHostUrl).Host; } }
        public static string VelvetoHostUrl { get { return Properties.Settings.Default.velvetoHostUrl; } }

        /// <summary>
        /// Paths are appended directly, so a host URL that ends in a slash yields a doubled slash.
        /// </summary>
        public static string UrlUserCreate { get { return VelvetoHostUrl + "/user/register"; } }
        /// <summary>
        /// Named brace tokens are returned as-is for the caller to replace; they are not
        /// string.Format positions.
        /// </summary>
        public static string UrlUserConfirm { get { return VelvetoHostUrl + "/user/{id}/{hostName}/confirm/{token}"; } }

        public static string UrlStoreVersionCheck { get { return VelvetoHostUrl + "/yasoonversion/latest"; } }
        /// <summary>
        /// Uses {0} and {1} positional placeholders, so string.Format can fill them.
        /// </summary>
        public static string UrlStoreOAuth2GetAuthUrl { get { return VelvetoHostUrl + "/oauth2/{0}/{1}/authUrl"; } }
        public static string UrlStoreOAuth2RefreshToken { get { return VelvetoHostUrl + "/oauth2/{0}/{1}/refreshToken"; } }
        #endregion
        

    }
}
