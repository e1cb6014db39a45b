/*
 * Abstract file handle for the API: subclasses supply a read stream, a name and sizes, and Dispose
 * does nothing unless overridden.
 */
using System;
using miriDor.Model.ApiEntities;
using IO = System.IO;

namespace miriDor.Controller.API.Entities
{
    abstract class FileHandle : PlainObject, IDisposable
    {
        public abstract IO.Stream AsReadStream();
        public abstract long GetFileSize();
        public abstract long GetFileSizeExact();
        public abstract String GetFileName();

        public virtual void Dispose()
        {
        }
    }
}
