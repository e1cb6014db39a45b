/*
 * Compares the application-created Outlook folders in the user's store with the folder rows in the
 * message database, and queues Create, Update and Delete folder events to bring the database in
 * line. DoProcessing first indexes every database folder by a key, then walks the default folder
 * of each event source type and scans its subfolders. ScanFolder removes each store folder it
 * matches from that index. Whatever is left in the index when the walk ends is reported as
 * deleted. The class runs asynchronously with priority 2.
 */
using NPoco;
using NPoco.Expressions;
using Redemption;
using System;
using System.Collections.Generic;
using System.IO;
using miriDor.Controller.API;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.Outlook.Mapper;
using miriDor.Model.ApiEntities;
using miriDor.Settings;
using miriDor.Utilities;

namespace miriDor.Controller.Outlook.Entities
{
    /// <summary>
    /// Exposes one email attachment as a file that can be read. Size and name come straight from
    /// the attachment record. Reading or asking for the exact size first saves the attachment to a
    /// temporary file. SaveToDisk finds the attachment in one of two ways. With no inspector id it
    /// opens the parent message through a new MAPI session and matches by record key. Otherwise it
    /// searches the item open in that inspector. Streams from AsReadStream delete the temporary
    /// file when they are disposed. Dispose does not delete it; it raises ReleaseObject instead.
    /// </summary>
    [miriDor.Controller.API.Annotations.TrackedObject(true, false)]
    class EmailAttachmentFileHandle : miriDor.Controller.API.Entities.FileHandle, miriDor.Controller.API.Core.Mapping.ITrackedObject
    {
        public miriDor.Model.ApiEntities.EmailAttachment Attachment { get; set; }
        public IApplicationContext ApplicationContext { get; set; }

        /// <summary>
        /// This lock is static, so every handle shares it and at most one attachment save runs at a
        /// time in the process.
        /// </summary>
        private static object openStreamLock = new object();

        public EmailAttachmentFileHandle(IApplicationContext context, miriDor.Model.ApiEntities.EmailAttachment attachment)
        {
            this.ApplicationContext = context;
            this.Attachment = attachment;
        }

        /// <summary>
        /// Does not touch the disk. It returns whatever size is stored in the record, which
        /// GetFileSizeExact overwrites with the length of the saved file.
        /// </summary>
        public override long GetFileSize()
        {
            return this.Attachment.fileSize;
        }

        /// <summary>
        /// The first call saves the attachment to disk unless a saved copy is present, and replaces
        /// the stored size with the real length of the saved file; later calls return the stored value.
        /// </summary>
        public override long GetFileSizeExact()
        {
            if (!this.exactSizeKnown) {
                if (this.tempFilePath == null || !File.Exists(this.tempFilePath))
                    SaveToDisk();
                // Measures the file that was just saved, or a saved copy that is still present.
                this.Attachment.fileSize = new System.IO.FileInfo(tempFilePath).Length;
                this.exactSizeKnown = true;
            }
            return this.GetFileSize();
        }

        private bool exactSizeKnown;

        public override string GetFileName()
        {
            return this.Attachment.fileName;
        }


        /// <summary>
        /// Stays null until the first save and names a new temporary file on each save. Disposing a
        /// stream from AsReadStream deletes that file, which is why callers check File.Exists
        /// before reusing the path.
        /// </summary>
        private string tempFilePath;
        private void SaveToDisk()
        {
            lock (openStreamLock)
            {
                if (string.IsNullOrEmpty(Attachment.inspectorId))
                {
                    // Without an inspector, the parent message is opened by its entry ID and store
                    // ID. Here only an exact record-key match counts.
                    RDOSession session = this.ApplicationContext.MapiProvider.CreateSession();
                    RDOMail mail = (RDOMail)session.GetMessageFromID(this.Attachment.parentEntryId, this.Attachment.parentStoreId);
                    RDOAttachments attachments = mail.Attachments;
                    // COM attachment collections are 1-based, so the index runs from 1 to Count
                    // inclusive.
                    for (int i = 1; i <= attachments.Count; ++i)
                    {
                        RDOAttachment attach = attachments[i];
                        if (this.Attachment.recordKey == attach.GetRecordKey())
                        {
                            // GetTempFileName creates an empty file with a unique name, and
                            // SaveAsFile then writes the attachment into it.
                            this.tempFilePath = System.IO.Path.GetTempFileName();
                            attach.SaveAsFile(this.tempFilePath);
                            ComUtil.FinalReleaseObjects(attach, attachments, mail, session);
                            return;
                        }
                        else {
                            // Each non-matching attachment is released as soon as it has been
                            // checked. A match releases the attachment, the collection, the mail
                            // and the session before returning.
                            ComUtil.FinalReleaseObject(attach);
                        }
                    }
                    ComUtil.FinalReleaseObjects(attachments, mail, session);
                    // When no attachment matches, the objects are released and an exception is
                    // thrown, and tempFilePath keeps its previous value.
                    throw new Exception("Attachment was not found in given mail!");
                }
                else {
                    var insp = ApplicationContext.GetInspector(this.Attachment.inspectorId);
                    dynamic item = insp.CurrentItem;
                    Microsoft.Office.Interop.Outlook.Attachments outlookAttachs = item.Attachments as Microsoft.Office.Interop.Outlook.Attachments;
                    for (int i = 1; i <= outlookAttachs.Count; i++)
                    {
                        Microsoft.Office.Interop.Outlook.Attachment attach = outlookAttachs[i];
                        bool isSearchedAttachment = false;
                        // The record key is compared only when it is not blank. Otherwise both the
                        // attachment number and the file name must match. For example, a blank key
                        // with number 2 and "a.pdf" selects the attachment that reports number 2
                        // and the name "a.pdf".
                        if (!String.IsNullOrWhiteSpace(this.Attachment.recordKey) && this.Attachment.recordKey == attach.GetRecordKey())
                        {
                            isSearchedAttachment = true;
                        }
                        else if (this.Attachment.attachmentNumber == attach.GetAttachmentNumber() && this.Attachment.fileName == attach.FileName)
                        {
                            isSearchedAttachment = true;
                        }
                        if (isSearchedAttachment)
                        {
                            this.tempFilePath = System.IO.Path.GetTempFileName();
                            attach.SaveAsFile(this.tempFilePath);
                            ComUtil.FinalReleaseObjects(attach, outlookAttachs, item);
                            return;
                        }
                        else {
                            ComUtil.FinalReleaseObject(attach);
                        }
                    }

                    ComUtil.FinalReleaseObjects(outlookAttachs, item);

                    throw new Exception("Attachment was not found in given mail!");
                }
            }
        }

        /// <summary>
        /// A read-only file stream that deletes its underlying file when it is disposed.
        /// </summary>
        private class TemporaryFileStream : System.IO.FileStream
        {
            string path;

            private TemporaryFileStream(string path)
                : base(path, FileMode.Open, FileAccess.Read)
            {
                this.path = path;
            }

            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
                // Deletion happens only on an explicit Dispose, not from the finalizer. The base
                // class closes the handle first so the file can be deleted, and any delete error
                // is swallowed.
                if (disposing) {
                    try {
                        File.Delete(path);
                    }
                    catch (Exception) { }
                }
            } 

            public static System.IO.FileStream OpenRead(string path)
            {
                return new TemporaryFileStream(path);
            }
        }

        /// <summary>
        /// Every returned stream deletes the temporary file when disposed, so a later call finds no
        /// file and saves the attachment again.
        /// </summary>
        public override Stream AsReadStream()
        {
            if (tempFilePath == null || !File.Exists(tempFilePath))
                SaveToDisk();

            return TemporaryFileStream.OpenRead(tempFilePath);
        }


        event EventHandler releaseObject;
        public event EventHandler ReleaseObject
        {
            // Lock-free subscribe: it retries if another thread changed the delegate between the
            // read and the CompareExchange. The remove accessor repeats the same loop with
            // Delegate.Remove.
            add
            {
                var current = this.releaseObject;
                EventHandler expected;
                do
                {
                    expected = current;
                    EventHandler updated = (EventHandler)System.Delegate.Combine(expected, value);
                    current = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.releaseObject, updated, expected);
                }
                while (current != expected);
            }
            remove
            {
                var current = this.releaseObject;
                EventHandler expected;
                do
                {
                    expected = current;
                    EventHandler updated = (EventHandler)System.Delegate.Remove(expected, value);
                    current = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.releaseObject, updated, expected);
                }
                while (current != expected);
            }
        }

        public override void Dispose()
        {
            // Raises ReleaseObject with this handle as the sender and null event arguments.
            if (this.releaseObject != null)
                this.releaseObject(this, null);
        }
    }
}
