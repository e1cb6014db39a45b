/*
 * Gives JavaScript folder handles two synchronous methods, one to look up subfolders and one to
 * create them. Both start from the handle returned by GetCallerObject, query FilePermission rows
 * in the current app namespace, and answer with new FolderHandle objects. Creation needs a
 * ReadWrite row for the calling folder and keeps the new path inside that folder. It then makes
 * the directory and records a ReadWrite row whose parent is the calling folder.
 */
using System;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Core.Handler;
using miriDor.Controller.Events;
using miriDor.Event;
using miriDor.Event.Core;
using miriDor.Model.Entities;
using miriDor.Utilities.Logging;
using miriDor.Controller.API.Events;
using miriDor.Controller.API.Entities;
using miriDor.Model.ApiEntities;
using IO=System.IO;

namespace miriDor.Controller.API.EntityHandler
{
    class FolderHandleEntityHandler : JavascriptObjectHandler<FolderHandle>
    {
        [JavascriptMethod("getSubfolder", MethodExecution.Synchronized)]
        public FolderHandle GetSubfolder(String folderName)
        {
            FolderHandle handle = GetCallerObject();

            // The lookup uses only the stored parent link and the name, and the disk is not
            // checked. With several matching rows, the first one wins.
            var permissions = this.DataContext.Fetch<FilePermission>(f => f.appNamespace == Controller.CurrentAppNamespace && f.parentFileId == handle.folderId && f.fileName == folderName);
            if (permissions == null || permissions.Count == 0)
            {
                return null;
            }
            return new FolderHandle { folderId = permissions[0].fileId, path = permissions[0].filePath, permissions = permissions[0].permissionType };
        }

        [JavascriptMethod("createSubfolder", MethodExecution.Synchronized)]
        public FolderHandle CreateSubfolder(String folderName)
        {
            FolderHandle handle = GetCallerObject();
            // Here the row is the calling folder's own, matched by fileId, to learn its path and
            // permission.
            var permissions = this.DataContext.Fetch<FilePermission>(f => f.appNamespace == Controller.CurrentAppNamespace && f.fileId == handle.folderId);
            if (permissions == null || permissions.Count == 0 || permissions[0].permissionType != FilePermission.PermissionType.ReadWrite) 
            {
                throw new Exception("Folder not found or no write permission for current folder!");
            }
            FilePermission currentFolderPerm = permissions[0];
            String path = IO.Path.Combine(currentFolderPerm.filePath, folderName);
            // Rejects names that leave the folder, such as "..\x", and rooted paths, which
            // Path.Combine returns unchanged.
            if (!IsInsideFolder(currentFolderPerm.filePath, path))
            {
                throw new Exception("Invalid folder name!");
            }
            if (IO.Directory.Exists(path))
            {
                throw new Exception("Folder already exists!");
            }

            IO.Directory.CreateDirectory(path);
            FilePermission newFolderPerm = new FilePermission { appNamespace = this.Controller.CurrentAppNamespace, fileId = FilePermission.GetNewFileId(), fileName = folderName, filePath = path, fileType = FilePermission.FileType.Folder, parentFileId = currentFolderPerm.fileId, permissionType = FilePermission.PermissionType.ReadWrite };
            this.DataContext.Insert(newFolderPerm);
            return new FolderHandle { folderId = newFolderPerm.fileId, path = path, permissions = FilePermission.PermissionType.ReadWrite };

        }

        private static bool IsInsideFolder(String basePath, String path)
        {
            // The base is made absolute and given exactly one trailing separator, so base
            // "C:\data" does not accept "C:\data2\x". An empty name resolves to the base itself
            // and also fails.
            String fullBase = IO.Path.GetFullPath(String.IsNullOrEmpty(basePath) ? "." : basePath)
                .TrimEnd(IO.Path.DirectorySeparatorChar, IO.Path.AltDirectorySeparatorChar) + IO.Path.DirectorySeparatorChar;
            String fullPath = IO.Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

    }
}
