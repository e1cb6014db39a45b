/*
 * Entity for the messageMetadata table in velvetoMessageData, keyed by messageId, that keeps like
 * and comment counts for each message.
 */
using NPoco;
using miriDor.Model.Annotations;
using miriDor.Model.DataProvider;
using miriDor.Model.EntityCore;

namespace miriDor.Model.Entities
{
    [PrimaryKey("messageId", AutoIncrement = false)]
    [AlternativeDatabase("velvetoMessageData")]
    [TableName("messageMetadata")]
    [ExplicitColumns]
    class MessageMetadataEntry : Entity
    {
        [Column, NotNull]
        public string messageId { get; set; }

        [Column]
        public int likeCount { get; set; }

        [Column]
        public int commentCount { get; set; }
    }
}
