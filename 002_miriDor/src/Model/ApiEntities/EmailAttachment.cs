/*
 * Data shape for one attachment. It names its parent item and store by id, with the file name,
 * size, MIME type, hidden and embedded flags, and its attachment number.
 */
namespace miriDor.Model.ApiEntities
{
    class EmailAttachment : PlainObject
    {
        public string parentEntryId { get; set; }
        public string parentStoreId { get; set; }

        public string fileName { get; set; }
        public long fileSize { get; set; }
        public bool isHidden { get; set; }
        public bool isEmbeddedItem { get; set; }
        public string mimeType { get; set; }
        public long attachmentNumber { get; set; }
        public string inspectorId { get; set; }
        public string recordKey { get; set; }
    }
}
