/*
 * Exposes a file on disk through the FileHandle contract, storing only its path and querying the
 * file system again on each call.
 */
using System;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Core.Mapping;
using IO = System.IO;



namespace miriDor.Controller.API.Entities
{
    [TrackedObject(true, false)]
    class FileSystemFileHandle : FileHandle, ITrackedObject
    {
        private String _path;

        public FileSystemFileHandle(String path)
        {
            // Existence is checked only at construction, so a file removed later makes the other
            // calls fail when they touch the path.
            if (!IO.File.Exists(path))
            {
                throw new Exception("File does not exist!");
            }
            this._path = path;
        }

        public override IO.Stream AsReadStream()
        {
            // Each call opens a new stream, which the caller has to dispose.
            return IO.File.OpenRead(_path);
        }

        public override long GetFileSize()
        {
            return new IO.FileInfo(_path).Length;
        }

        public override String GetFileName()
        {
            return IO.Path.GetFileName(_path);
        }

        public event EventHandler ReleaseObject;

        public override void Dispose()
        {
            // Nothing is held open, so disposing only raises ReleaseObject.
            if (ReleaseObject != null)
            {
                ReleaseObject(this, null);
            }
        }


        public override long GetFileSizeExact()
        {
            return GetFileSize();
        }
    }
}
