namespace miriDor.Controller.API.StaticHandler
{
    using System;
    using System.Threading;
    using System.Windows.Forms;
    using CefGlue;
    using CefGlue.Windows.Forms;
    using miriDor.Controller.API.Annotations;
    using miriDor.Controller.API.Authorizations;
    using Authorization = miriDor.Controller.API.Authorizations.Authorization;
    using miriDor.Controller.API.Core.Handler;
    using miriDor.Controller.API.Core.Mapping;
    using miriDor.Controller.API.Entities;
    using miriDor.Controller.API.Exceptions;
    using miriDor.Event.Core;
    using miriDor.Model.DataProvider;
    using miriDor.Model.Entities;
    using miriDor.Settings;
    using miriDor.Utilities;
    using System.IO;
    using System.Net;
    using System.Drawing.Imaging;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
#pragma warning disable 1591

 
 
    /// <summary>
    ///     Provides functions to handle files on a user's machine and read and write of files to
    ///     the velveto application cache.
    /// </summary>
    [JavascriptBinding("velveto.io")]
    internal class FileHandler : JavascriptHandler, INativeHandler
    {
        /// <summary>
        /// Requires Files authorization. Paths are relative to the calling app's own cache
        /// directory.
        /// </summary>
        [NeedsAuthorization(Authorization.Files)]
        [JavascriptMethod("save", MethodExecution.Synchronized)]
        public void StoreFile(string relativePath, string base64Blob, bool overwrite)
        {
            // Both the path and the data must be non-empty, so an empty file cannot be stored
            // through this call.
            APIRequires.NotNullOrEmpty(relativePath, string.Format(ErrorTexts.ParameterNull, "relativePath"));
            APIRequires.NotNullOrEmpty(base64Blob, string.Format(ErrorTexts.ParameterNull, "base64Blob"));

            // The traversal check runs before any path is built or any directory is created, so a
            // path that escapes the app directory fails before it touches the disk.
            FileUtil.CheckAppPathForTraversal(this.Controller.CurrentAppNamespace, relativePath);

            // The parent directory of the relative path is resolved inside the app cache. For
            // "img/a.png" that is the app's "img" folder.
            var baseDir = FileUtil.getAppFilePath(this.Controller.CurrentAppNamespace, Path.GetDirectoryName(relativePath));

            // CreateDirectory also creates missing intermediate folders, so nested relative paths
            // work.
            if (!Directory.Exists(baseDir))
            {
                Directory.CreateDirectory(baseDir);
            }

            // The full target path is built from the same namespace and relative path that were
            // checked above.
            var currentPath = FileUtil.getAppFilePath(this.Controller.CurrentAppNamespace, relativePath);

            // Decoding happens before the existence check, so malformed Base64 throws
            // FormatException even when the file exists and overwrite is false.
            var bytes = Convert.FromBase64String(base64Blob);
            // When overwrite is false, an existing file is left untouched and the call fails.
            if (File.Exists(currentPath) && !overwrite)
            {
                throw new APIException(string.Format(ErrorTexts.FileAlreadyExists, relativePath));
            }

            // WriteAllBytes replaces the whole file content; it never appends.
            File.WriteAllBytes(currentPath, bytes);
        }

        /// <summary>
        /// A path that fails the traversal check reports false instead of throwing, because the
        /// private helper swallows the exception.
        /// </summary>
        [NeedsAuthorization(Authorization.Files)]
        [JavascriptMethod("exists", MethodExecution.Synchronized)]
        public bool Exists(string relativePath)
        {
            // Scoped to the calling app's namespace.
            return exists(Controller.CurrentAppNamespace, relativePath);
        }

        /// <summary>
        /// This function opens a folder selector, so the user can pick a folder with application privileges
        /// to read and write to the folder. The folder appears as preconfigured folder in the file picker.
        /// </summary>
        /// <param name="description">Dialog description</param>
        /// <param name="cbk">Callback function. function(folderHandle) { }</param>
        /// <example>
        /// velveto.io.showFolderPicker('Here you can choose a folder', function(folderHandle) {
        ///     velveto.io.showFilePicker('File Picker', '*.*', function(files) {
        ///        console.log('Selected files: ' + JSON.stringify(files));
        ///     });
        /// });
        /// </example>
        [JavascriptMethod("showFolderPicker", MethodExecution.Synchronized)]
        public void ShowFolderPicker(string description, CefV8Value cbk)
        {
            // The callback is wrapped while still on the calling thread, where the current context
            // is available. It is then invoked from the dialog thread.
            var jsCallback = ObjectMapper.CreateJavascriptFunction(cbk, this.Controller.CurrentContext);

            // Windows Forms dialogs need an STA thread, so the picker runs on its own thread and
            // this method returns before the user chooses.
            new SecureThread(
               () =>
               {
                   // The dialog is created inside the STA thread that shows it.
                   var dialog = new FolderBrowserDialog();
                   dialog.ShowNewFolderButton = true;
                   dialog.Description = description;

                   // ShowDialog blocks only this worker thread.
                   DialogResult result = dialog.ShowDialog();

                   // When the user cancels, no permission is stored and the callback is never
                   // called.
                   if (result == DialogResult.OK)
                   {
                       // store file permissions
                       var permission = new FilePermission
                       {
                           appNamespace = jsCallback.Namespace,
                           fileId = FilePermission.GetNewFileId(),
                           fileName = Path.GetDirectoryName(dialog.SelectedPath),
                           fileType = FilePermission.FileType.Folder,
                           permissionType = FilePermission.PermissionType.ReadWrite,
                           filePath = dialog.SelectedPath
                       };

                       // The permission is saved before the callback runs, so a folder id handed
                       // to the script can already be resolved by getFolder.
                       using (IDataContext context = DataProvider.CreateDataContext(false, "velveto"))
                       {
                           // Each pick inserts a new row with a fresh id, even when the same
                           // folder is chosen again.
                           context.Insert(permission);
                       }

                       // The handle gives the script the stored id, the full selected path and
                       // read-write permission.
                       jsCallback.Execute(new FolderHandle { folderId = permission.fileId, path = permission.filePath, permissions = permission.permissionType });
                   }
               }, ApartmentState.STA).Start(TaskPrio.App);
        }

        /// <summary>
        /// Looks up a folder the calling app picked earlier. The filter on the app namespace stops
        /// one app from using another app's folder id.
        /// </summary>
        [JavascriptMethod("getFolder", MethodExecution.Synchronized)]
        public FolderHandle GetFolder(string folderId)
        {
            // Both conditions must match; the id alone is not enough.
            var permissions = this.DataContext.Fetch<FilePermission>(p => p.appNamespace == Controller.CurrentAppNamespace && p.fileId == folderId);

            // An unknown id, or one stored for another app, throws a plain Exception rather than
            // an APIException.
            if (permissions == null || permissions.Count == 0)
            {
                throw new Exception("Requested folder with id " + folderId + " does not exist");
            }

            // When several rows match, the first one is used.
            return new FolderHandle { folderId = permissions[0].fileId, path = permissions[0].filePath, permissions = permissions[0].permissionType };
        }

        /// <summary>
        ///     Opens a file picker for the user to select a file from.
        /// </summary>
        /// <param name="title">The title of the file picker</param>
        /// <param name="filter">
        ///     The filter, e.g. *.* or txt, see msdn for further
        ///     details
        /// </param>
        /// <param name="cbk">The callback to execute when the user selects files</param>
        /// <example>
        /// velveto.io.showFilePicker('File Picker', '*.*', function(files) {
        ///     console.log('Selected files: ' + JSON.stringify(files));
        /// });
        /// </example>
        [JavascriptMethod("showFilePicker", MethodExecution.Synchronized)]
        public void ShowFilePicker(string title, string filter,CefV8Value cbk)
        {
            // The callback is bound on the calling thread before the work moves to the STA thread.
            var jsCallback = ObjectMapper.CreateJavascriptFunction(cbk, this.Controller.CurrentContext);

            // The file dialog runs on an STA thread like the folder picker, so this method returns
            // before the user selects anything.
            new SecureThread(
               () =>
               {
                   var dialog = new OpenFileDialog();
                   dialog.Title = title;
                   dialog.Multiselect = true;
                   // CheckFileExists limits the result to files that already exist.
                   dialog.CheckFileExists = true;

                   // A null or blank filter leaves the dialog's default filter in place. Otherwise
                   // the string must follow the Windows Forms filter format.
                   if (!string.IsNullOrWhiteSpace(filter))
                   {
                       dialog.Filter = filter;
                   }

                   DialogResult result = dialog.ShowDialog();

                   // When the user cancels, the callback is not called.
                   if (result == DialogResult.OK)
                   {
                       // One handle is created per selected file, in the order the dialog returns
                       // them.
                       var fileHandles = new FileSystemFileHandle[dialog.FileNames.Length];
                       for (int i = 0; i < dialog.FileNames.Length; i++)
                       {
                           fileHandles[i] = new FileSystemFileHandle(dialog.FileNames[i]);
                       }

                       // The array is wrapped in an object array so that it reaches the callback
                       // as a single argument, not spread into one argument per file.
                       jsCallback.Execute(new object[] { fileHandles });
                   }
               }, ApartmentState.STA).Start(TaskPrio.App);
        }

        /// <summary>
        ///     Returns the content of a file stored within the application cache.
        /// </summary>
        /// <param name="relativePath">The path of the file.</param>
        /// <returns>The file content as Base64 string</returns>
        /// <example>
        /// var content = velveto.io.get('code.js');
        /// console.log('Content of code.js: ' + content);
        /// </example>
        [JavascriptMethod("get", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.Files)]
        public string GetFile(string relativePath)
        {
            // Empty and null paths are both rejected.
            APIRequires.NotNullOrEmpty(relativePath, string.Format(ErrorTexts.ParameterNull, "relativePath"));

            // The traversal check runs before the path is resolved or read.
            FileUtil.CheckAppPathForTraversal(this.Controller.CurrentAppNamespace, relativePath);

            var path = FileUtil.getAppFilePath(this.Controller.CurrentAppNamespace, relativePath);

            // A missing file throws an APIException that includes the relative path.
            if (!System.IO.File.Exists(path))
            {
                throw new APIException(string.Format("Given path {0} could not be found!", relativePath));
            }

            // The whole file is read into memory. A file of n bytes comes back as 4*ceil(n/3)
            // Base64 characters, so 10 bytes give 16 characters.
            var bytes = File.ReadAllBytes(path);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        ///     Returns the local file path for a given file in the application
        ///     cache. If the file does not exist, the method will return an empty String.
        /// </summary>
        /// <param name="relativePath">The path of the file.</param>
        /// <returns>A relative path to the velveto app directory.</returns>
        /// <example>
        /// var path = velveto.io.getLinkPath('code.js');
        /// console.log('Local path to code.js: ' + path);
        /// </example>
        [JavascriptMethod("getLinkPath", MethodExecution.Synchronized)]
        public string GetFilePath(string relativePath)
        {
            // Delegates to GetAppFilePath with the caller's own namespace, so the CoreApi
            // authorization on that method is not required on this path.
            return GetAppFilePath(Controller.CurrentAppNamespace, relativePath);
        }

        /// <summary>
        ///     Returns the local file path for a given file in the application
        ///     cache. If the file does not exist, the method will return an empty String.
        /// </summary>
        /// <param name="appNamespace">The app namespace.</param>
        /// <param name="relativePath">The path of the file.</param>
        /// <returns>A relative path to the velveto app directory.</returns>
        /// <example>
        /// var path = velveto.io.getAppLinkPath('com.example.sample', 'code.js');
        /// console.log('Local path to code.js: ' + path);
        /// </example>
        [JavascriptMethod("getAppLinkPath", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.CoreApi)]
        public string GetAppFilePath(string appNamespace, string relativePath)
        {
            // Other apps' namespaces may be passed here, which is why the method requires CoreApi
            // authorization.
            APIRequires.NotNullOrEmpty(relativePath, string.Format(ErrorTexts.ParameterNull, "relativePath"));

            // The traversal check is done for the namespace that was passed in, not for the
            // caller's.
            FileUtil.CheckAppPathForTraversal(appNamespace, relativePath);

            // A path is returned only when the file exists; otherwise the result is an empty
            // string.
            if (exists(appNamespace, relativePath))
            {
                // The result is relative, not absolute. For "com.example.sample" and "code.js" it
                // is "..\..\apps\com.example.sample\code.js".
                return "..\\..\\apps\\"+System.IO.Path.Combine(appNamespace, relativePath);
            }

            return "";
        }

        /// <summary>
        ///     Downloads a file and stores it in the application cache. If the file
        ///     exists, an exception is thrown.
        /// </summary>
        /// <param name="relativePath">The path of the file.</param>
        /// <param name="url">The url used to download the file</param>
        /// <param name="overwrite">
        ///     If the file exists, and this parameter is
        ///     set to true, the file is overwritten
        /// </param>
        [JavascriptMethod("download", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.Files)]
        public void DownloadFile(string relativePath, string url, bool overwrite)
        {
            // The URL is checked for null or empty, then for validity, before the path is checked.
            APIRequires.NotNullOrEmpty(url, string.Format(ErrorTexts.ParameterNull, "url"));
            APIRequires.NotNullOrEmpty(relativePath, string.Format(ErrorTexts.ParameterNull, "relativePath"));
            APIRequires.ValidUrl(url, string.Format(ErrorTexts.URLInvalid, url));

            // The traversal check runs before the existence check and before any directory is
            // created.
            FileUtil.CheckAppPathForTraversal(this.Controller.CurrentAppNamespace, relativePath);

            // Exists uses the current app namespace, the same one used to build the target path
            // below.
            if (Exists(relativePath) && !overwrite)
            {
                throw new APIException(string.Format(ErrorTexts.FileAlreadyExists, relativePath));
            }

            // The target path is resolved inside the calling app's cache.
            var path = FileUtil.getAppFilePath(this.Controller.CurrentAppNamespace, relativePath);

            // The parent directory is created when missing, so the download can write into nested
            // paths.
            if (!Directory.Exists(Path.GetDirectoryName(path)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            }

            try
            {
                using (var client = new WebClient())
                {
                    // DownloadFile blocks until the transfer finishes, so the file is complete
                    // when this method returns.
                    client.DownloadFile(new Uri(url), path);
                }
            }
            catch (WebException ex)
            {
                // Only a WebException raised while the download runs is turned into an
                // APIException.
                throw new APIException(string.Format("Could not download file {0}. Error: {1}", url, ex.Message));
            }
        }

        [NeedsAuthorization(Authorization.Files)]
        [JavascriptMethod("createNotificationImage", MethodExecution.Synchronized)]
        public void CreateNotificationImage(string relativePath, string imagePath)
        {
        }

        /// <summary>
        /// Returns false instead of throwing, both for paths that fail the traversal check and for
        /// any other error while the path is resolved.
        /// </summary>
        private bool exists(string appNamespace, string relativePath)
        {
            try
            {
                // The traversal check runs first, so a path that escapes the app directory is
                // never tested on disk.
                FileUtil.CheckAppPathForTraversal(appNamespace, relativePath);
                return File.Exists(FileUtil.getAppFilePath(appNamespace, relativePath));
            }
            catch
            {
                return false;
            }
        }
    }
}
