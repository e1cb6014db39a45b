/*
 * Access entry for an app on a file or folder, keyed by the pair appNamespace and fileId, plus a
 * generator of time-based file ids. GetNewFileId serialises callers on a static lock, so
 * concurrent calls in one process never get the same id.
 */
using NPoco;
using System;

namespace miriDor.Model.Entities
{
    [PrimaryKey("appNamespace,fileId", AutoIncrement = false)]
    [TableName("filePermission")]
    [ExplicitColumns]
    class FilePermission : miriDor.Model.EntityCore.Entity
    {
        public enum FileType
        {
            File = 1,
            Folder = 2
        }

        public enum PermissionType
        {
            Read = 1,
            ReadWrite = 2
        }

        /// <summary>
        /// Both parts of the composite key carry NotNull and are not generated, so callers must set
        /// them.
        /// </summary>
        [miriDor.Model.Annotations.NotNull]
        [Column]
        public string appNamespace { get; set; }

        [miriDor.Model.Annotations.NotNull]
        [Column]
        public string fileId { get; set; }
        [Column]
        public string fileName { get; set; }
        [Column]
        public string parentFileId { get; set; }
        [Column]
        public PermissionType permissionType { get; set; }
        [Column]
        public FileType fileType { get; set; }
        [Column]
        public string filePath { get; set; }

        private static readonly object fileIdLock = new object();
        private static long lastFileId;

        /// <summary>
        /// Hex count of 100 ns ticks since the start of 2014 by local clock, kept strictly increasing
        /// within the process; clock changes between runs can repeat or reorder ids.
        /// </summary>
        public static string GetNewFileId()
        {
            long i;
            lock (fileIdLock)
            {
                i = DateTime.Now.Ticks - new DateTime(2014, 1, 1).Ticks;
                // If the clock has not advanced, or has gone back, the last id plus one is used.
                // For example, two calls that read the same count of 500 return 500 and 501,
                // written as "1f4" and "1f5".
                if (i <= lastFileId) i = lastFileId + 1;
                lastFileId = i;
            }
            return i.ToString("x");
        }
    }
}
