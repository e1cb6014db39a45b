/*
 * Action that checks the server for a newer client, installs it and tells the user to restart
 * Outlook. GetNewVelvetoVersion compares the server's version with client.version from the user
 * parameters. If the server's version is newer, InstallUpdate downloads the zip, checks its SHA-1
 * against the server's hash, confirms that every entry stays inside the app data folder, extracts
 * it and runs the updater executable if one exists. After one successful install, later runs only
 * show the notification again instead of reinstalling. The notification runs on its own STA thread
 * because it is a WPF window.
 */
using System;
using System.Linq;
using miriDor.Settings;
using Newtonsoft.Json;
using System.Net;
using System.IO;
using Ionic.Zip;
using miriDor.Utilities.Logging;
using System.Diagnostics;
using System.Threading;
using miriDor.Action.Annotations;
using miriDor.Action.ActionCore;
using miriDor.Utilities;
using drateVex;

namespace miriDor.Controller.Upgrade
{
    [AsyncAction]
    class UpdaterAction : AbstractAction, IActionRecurrable
    {
        private static readonly string key = "Updater";

        private bool isActive = false;
        private ViewModel m = new ViewModel(0, 0, 0, 0, "", "", "");

        /// <summary>
        /// Set after a successful install and never cleared, so later runs skip the download and
        /// only repeat the notification while the server still reports a newer version.
        /// </summary>
        private bool updateWasInstalled = false;

        private UserParameters userParameters;

        public UpdaterAction(UserParameters param)
            : base(key)
        {
            userParameters = param;
        }

        #region implementing methods
        protected override void Initialize()
        {
        }

        protected override void ProcessingCleanUp()
        {
        }

        public void SetRecurrableCondition()
        {
        }

        public bool IsValid()
        {
            return false;
        }
        #endregion

        protected override bool DoProcessing()
        {
            // Null means there is no newer version or the server could not be reached; in either
            // case the run still returns true.
            VelvetoVersion newVersion = GetNewVelvetoVersion();

            if (newVersion != null)
            {
                if (updateWasInstalled)
                {
                    Thread th = new Thread(ShowNotification);
                    // A WPF window needs an STA thread, and running ShowDialog on a separate
                    // thread keeps DoProcessing from blocking until the user closes it.
                    th.SetApartmentState(ApartmentState.STA);
                    th.Start();

                    return true;
                }
                Logger.Log("Updater: New version found.. upgrading to: " + newVersion.version, LogLevel.enduser, false, Severity.info, "velveto");

                if (InstallUpdate(newVersion))
                {
                    // The flag is recorded before the notification starts, so it is set even if
                    // the window fails.
                    userParameters["client.updateRequired"] = "1";
                    updateWasInstalled = true;

                    Logger.Log("Updater: Update successfully installed", LogLevel.enduser, false, Severity.info, "velveto");
                    Thread th = new Thread(ShowNotification);
                    th.SetApartmentState(ApartmentState.STA);
                    th.Start();
                }
            }

            return true;
        }

        private void ShowNotification()
        {
            try
            {
                ShowNotificationWindow();
            }
            catch (Exception e)
            {
                Logger.LogWithException("Error while notification window(update)", e, LogLevel.enduser, Severity.error);
            }
        }

        /// <summary>
        /// The WPF part, kept apart so that where WPF is missing the error reaches the catch above
        /// instead of ending the process.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void ShowNotificationWindow()
        {
            NotificationWindow nw = new NotificationWindow("velveto was updated!", "An update has been installed. Please restart Outlook!", null, true);
            nw.ShowDialog();
        }

        /// <summary>
        /// Retrieves version info from the server
        /// </summary>
        /// <returns>null if no new version available, else with new version data</returns>
        private VelvetoVersion GetNewVelvetoVersion()
        {
            string fullUrl = Constants.UrlStoreVersionCheck;

            // Builds an authenticated GET request from the user parameters that asks for JSON.
            HttpWebRequest webRequest = RestUtil.GetAuthWebServiceRequest(fullUrl, "GET", null, userParameters, "application/json");

            //Get update check
            try
            {
                using (HttpWebResponse resp = webRequest.GetResponse() as HttpWebResponse)
                {
                    StreamReader reader = new StreamReader(resp.GetResponseStream());
                    string result = reader.ReadToEnd();

                    resp.Close();
                    reader.Close();

                    VelvetoVersion storeVersion = JsonConvert.DeserializeObject<VelvetoVersion>(result);

                    miriDor.Settings.Version clientVersion = miriDor.Settings.Version.FromString((string)userParameters["client.version"]);
                    // Only a strictly lower client version triggers an update; equal versions
                    // return null.
                    miriDor.Settings.Version serverVersion = miriDor.Settings.Version.FromString(storeVersion.version);
                    

                    //Check if we are outdated
                    if (clientVersion.IsLower(serverVersion))
                        return storeVersion;
                    else
                        return null;
                }

            }
            catch
            {
                // Any failure in the request, the JSON parse or the version parsing lands here and
                // is logged as an unreachable server.
                Logger.Log("Updater: checkForUpdate couldn't reach server", LogLevel.enduser, false, Severity.warning, "velveto");
            }

            return null;
        }

        private bool InstallUpdate(VelvetoVersion newVersion)
        {
            try
            {
                //Download new client update
                WebClient client = new WebClient();
                // The download goes to a fresh temporary file, which is then hashed and opened as
                // the zip.
                string tempFilename = Path.GetTempFileName();
                string uri = newVersion.updateUrl;
                client.DownloadFile(uri, tempFilename);

                //verify checksum
                string fileHash = FileUtil.GetSHA1Hash(tempFilename);

                // The hash check is an exact, case-sensitive string comparison with the server's
                // fileHash, and any mismatch stops the update before anything is extracted.
                if (!fileHash.Equals(newVersion.fileHash))
                    throw new Exception("Velveto update file hash could not be validated! calc: " + fileHash + ")");

                ZipFile zipFile = new ZipFile(tempFilename);

                // Every entry is checked before extraction starts, so a single bad path rejects
                // the whole archive and no files are written.
                foreach (ZipEntry entry in zipFile)
                {
                    if (!IsInsideFolder(Constants.AppDataFolder, entry.FileName))
                        throw new Exception("Velveto update file contains an invalid entry path: " + entry.FileName);
                }

                // Existing files in the app data folder are replaced without prompting.
                zipFile.ExtractAll(Constants.AppDataFolder, ExtractExistingFileAction.OverwriteSilently);

                //Check for new Updater and execute it if found
                if (File.Exists(Constants.UpdaterExecutable))
                {
                    string currentClientVersion = (string)userParameters["client.version"];
                    // The updater receives the old and new version numbers, and the install counts
                    // as done only after the updater exits.
                    Process update = Process.Start(Constants.UpdaterExecutable, "--pre-restart --old-version=" + currentClientVersion + " --new-version=" + newVersion.version);
                    update.WaitForExit();
                }

            }
            catch (Exception e)
            {
                // Download, hash, zip and updater failures all return false, so DoProcessing does
                // not mark the update as installed.
                Logger.LogWithException("Updater: Error on Update", e, LogLevel.enduser, Severity.error);
                return false;
            }
            return true;
        }

        private static bool IsInsideFolder(string baseFolder, string entryName)
        {
            // Resolves the entry against the base folder and accepts it only if the full path
            // still lies under that folder. With base C:\App, a\b.dll gives C:\App\a\b.dll and
            // passes, while ..\x.dll gives C:\x.dll and fails. An empty base means the current
            // directory.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? Directory.GetCurrentDirectory() : baseFolder);
            // The trailing separator keeps a sibling folder such as C:\AppX from matching the
            // prefix C:\App.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            string targetPath = Path.GetFullPath(Path.Combine(basePath, entryName));
            // The prefix test ignores case, so C:\app\x.dll counts as inside C:\App.
            return targetPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

    }

    /// <summary>
    /// Object to parse new version info
    /// </summary>
    class VelvetoVersion
    {
        public VelvetoVersion()
        { }

        /// <summary>
        /// Json.NET fills these from the server's version response by property name; version,
        /// updateUrl and fileHash drive the install.
        /// </summary>
        public int id { get; set; }
        public string version { get; set; }
        public string updateUrl { get; set; }
        public string fileHash { get; set; }
        public DateTime createdAt { get; set; }
    }
}
