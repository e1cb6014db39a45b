/*
 * Exposes a file handle's name, size and a saveTo method to scripts. saveTo first checks that the
 * current app holds a read-write permission record for the target folder, and throws if it does
 * not. The copy itself runs on a separate thread under a free file name in that folder. The
 * optional script callback is told the final name and path when the copy finishes.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using CefGlue;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Core.Handler;
using miriDor.Controller.API.Core.Mapping;
using miriDor.Controller.API.Entities;
using miriDor.Model.DataProvider;
using miriDor.Model.Entities;
using miriDor.Utilities;

#endregion

namespace miriDor.Controller.API.EntityHandler
{
    internal class FileHandleEntityHandler : JavascriptObjectHandler<FileHandle>, INativeHandler
    {
        #region Public Methods and Operators

        [JavascriptMethod("getFileName", MethodExecution.Synchronized)]
        public string GetFileName()
        {
            FileHandle caller = this.GetCallerObject();
            return caller.GetFileName();
        }

        [JavascriptMethod("getFileSize", MethodExecution.Synchronized)]
        public long GetFileSize()
        {
            FileHandle caller = this.GetCallerObject();
            return caller.GetFileSize();
        }

        [JavascriptMethod("saveTo", MethodExecution.Synchronized)]
        public void SaveTo(FolderHandle folder, CefV8Value cbk)
        {
            // Only permission records for the current app's namespace and this folder id are
            // fetched, and only the first match is used below.
            List<FilePermission> handles =
                this.DataContext.Fetch<FilePermission>(
                    f => f.appNamespace == this.Controller.CurrentAppNamespace && f.fileId == folder.folderId);
            // This check runs on the calling thread, so a missing or read-only folder reaches the
            // script as an exception before any thread is started.
            if (handles == null || handles.Count == 0 || handles[0].permissionType != FilePermission.PermissionType.ReadWrite)
            {
                throw new Exception("Folder not found or not enough permissions for given folder");
            }
            FileHandle caller = this.GetCallerObject();
            // The callback is wrapped here, using the current context read on the calling thread,
            // so the worker thread only has to execute it.
            IJavascriptExecutable onFinish = null;
            if (cbk != null)
            {
                onFinish = this.ObjectMapper.CreateJavascriptFunction(cbk, this.Controller.CurrentContext);
            }
            // saveTo returns as soon as the thread starts, so the script learns that the file is
            // written only through the callback.
            var thread = new SecureThread(
                () =>
                {
                    string filename = Path.GetFileName(caller.GetFileName());
                    string filePath = Path.Combine(handles[0].filePath, filename);
                    // Picks a free name by counting up: if report.pdf exists it tries
                    // report(1).pdf, then report(2).pdf, and so on until no file has that name.
                    int count = 0;
                    while (File.Exists(filePath))
                    {
                        count++;
                        filePath = Path.Combine(
                            handles[0].filePath,
                            Path.GetFileNameWithoutExtension(filename) + "(" + count + ")"
                            + Path.GetExtension(filename));
                    }
                    // The name is reread from the chosen path so the callback gets the numbered
                    // name actually written, not the original one.
                    filename = Path.GetFileName(filePath);
                    Stream fileStreamToSave = caller.AsReadStream();
                    // CreateNew throws instead of overwriting if a file with this name has
                    // appeared since the existence check.
                    using (var fileStreamSource = new FileStream(filePath, FileMode.CreateNew))
                    {
                        fileStreamToSave.CopyTo(fileStreamSource);
                        fileStreamSource.Close();
                    }
                    fileStreamToSave.Close();
                    if (onFinish != null)
                    {
                        // The callback receives the bare file name first, then the full path.
                        onFinish.Execute(filename, filePath);
                    }
                });
            thread.Start();
        }

        #endregion
    }
}
