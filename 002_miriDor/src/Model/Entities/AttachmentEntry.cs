/*
 * Entity for the attachments table in the velvetoMessageData database, keyed by messageId and
 * attachmentId together, that records an attachment's file name.
 */
using NPoco;
using miriDor.Model.Annotations;
using miriDor.Model.DataProvider;
using miriDor.Model.EntityCore;

namespace miriDor.Model.Entities
{
    [PrimaryKey("messageId,attachmentId", AutoIncrement = false)]
    [AlternativeDatabase("velvetoMessageData")]
    [TableName("attachments")]
    [ExplicitColumns]
    class AttachmentEntry : Entity
    {
        [Column, NotNull]
        public int messageId { get; set; }

        [Column]
        [NotNull]
        public int attachmentId { get; set; }

        [Column, NotNull]
        public string fileName { get; set; }
    }
}
