/*
 * Describes a folder given to an app: its permission record id, its path and its permission level.
 */
using System;
using miriDor.Model.ApiEntities;
using miriDor.Model.Entities;

namespace miriDor.Controller.API.Entities
{
    class FolderHandle : PlainObject
    {
        public String folderId { get; set; }
        public String path { get; set; }
        public FilePermission.PermissionType permissions { get; set; }
    }
}
