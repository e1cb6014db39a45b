using System.IO;
using System.Text;

namespace miriDor.View.OutlookIntegration
{
    //
    // this class is used to parse data sent by Outlook's Inspector OLE control.
    // more info here: http://office.microsoft.com/en-us/assistance/HA010370381033.aspx
    //
    class OleDataReader
    {
        MemoryStream stream;

        public OleDataReader(MemoryStream inStream)
        {
            stream = inStream;
        }

        /// <summary>
        /// Reads in a fixed order: folder ID, store ID, three 4-byte skipped fields, then the item
        /// records. A short stream makes BinaryReader throw.
        /// </summary>
        public OleOutlookData ReadOutlookData()
        {
            BinaryReader reader = new BinaryReader(stream);

            // read folder data
            int length = reader.ReadInt32();
            byte[] folderBytes = reader.ReadBytes(length);
            string folderId = this.ByteArrayToString(folderBytes);
            length = reader.ReadInt32();
            byte[] storeBytes = reader.ReadBytes(length);
            string storeId = this.ByteArrayToString(storeBytes);
            reader.ReadBytes(4); // for structSize
            reader.ReadBytes(4); // for appId
            reader.ReadBytes(4); // for stringEncoding

            // read item data
            int itemCount = reader.ReadInt32();
            // A negative count throws here; a count larger than the data throws partway through
            // the loop.
            OleOutlookItemData[] items = new OleOutlookItemData[itemCount];
            for (int i = 0; i < itemCount; i++)
            {
                reader.ReadInt32(); // for itemStructSize
                byte messageClassCount = reader.ReadByte();

                // message class name is always stored ASCII
                string messageClass = Encoding.ASCII.GetString(reader.ReadBytes(messageClassCount));

                // read subject as Unicode
                byte wideSubjectCount = reader.ReadByte();

                // because wideSubjectCount is stored in number of characters
                // and each Unicode character takes up 2 bytes, we multiply by 2
                string subject = Encoding.Unicode.GetString(reader.ReadBytes(wideSubjectCount * 2));

                // read EntryID
                int entryIdCount = reader.ReadInt32();
                byte[] entryIdBytes = reader.ReadBytes(entryIdCount);
                string entryId = this.ByteArrayToString(entryIdBytes);

                // read SearchKey
                int searchKeyCount = reader.ReadInt32();
                byte[] searchKeyBytes = reader.ReadBytes(searchKeyCount);
                string searchKey = this.ByteArrayToString(searchKeyBytes);

                reader.ReadBytes(4); // for itemType
                // These bytes are skipped so the reader sits at the start of the next item record.
                reader.ReadBytes(24); // for VT_EMPTY fields

                items[i] = new OleOutlookItemData() { EntryId = entryId, MessageClass = messageClass, SearchKey = searchKey, Subject = subject };
            }

            return new OleOutlookData() { StoreId = storeId, FolderId = folderId, Items = items };
        }

        /// <summary>
        /// Lowercase hex, two digits per byte: bytes 0x0A,0xFF give "0aff".
        /// </summary>
        private string ByteArrayToString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }
    }

    class OleOutlookData
    {
        public string StoreId { get; set; }
        public string FolderId { get; set; }
        public OleOutlookItemData[] Items { get; set; }
    }

    class OleOutlookItemData
    {
        public string Subject { get; set; }
        public string EntryId { get; set; }
        public string SearchKey { get; set; }
        public string MessageClass { get; set; }
    }
}
