/*
 * Entity for the messages table in velvetoMessageData, keyed by messageId. It records a message's
 * timestamp, its temporary store and entry ids, its parent entry, and whether it has already been
 * scanned for contacts.
 */
using System;
using NPoco;
using miriDor.Model.Annotations;
using miriDor.Model.DataProvider;
using miriDor.Model.EntityCore;

namespace miriDor.Model.Entities
{
    [TableName("messages")]
    [AlternativeDatabase("velvetoMessageData")]
    [ExplicitColumns]
    [PrimaryKey("messageId", AutoIncrement = false)]
    class MessagesEntry : Entity
    {
        [Column, NotNull]
        public string messageId { get; set; }

        [Column]
        public DateTime timestamp { get; set; }
        
        [Column]
        public int tempStoreId { get; set; }

        [Column]
        public string tempEntryId { get; set; }

        [Column]
        public string parentEntryId { get; set; }

        /// <summary>
        /// Marked with a default of "0" so new rows start as not yet scanned.
        /// </summary>
        [Column, DefaultValue("0")]
        public bool scannedForContacts { get; set; }

    }
}
