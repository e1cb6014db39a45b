/*
 * Holds one message's identifiers and received time, passed from table rows to the database flush.
 */
using System;

namespace miriDor.Controller.Outlook.Indexing
{
    class MessageBufferEntry
    {
        public string MessageId { get; set; }
        public DateTime DelTime { get; set; }
        public string StoreId { get; set; }
        public string EntryId { get; set; }
        public string ParentEntryId { get; set; }
    }
}
