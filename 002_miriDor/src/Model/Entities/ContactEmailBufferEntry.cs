/*
 * Entity for the contactEmails table in velvetoMessageData, keyed by the email itself, holding a
 * count and an isContact flag per address.
 */
using NPoco;
using miriDor.Model.Annotations;
using miriDor.Model.EntityCore;

namespace miriDor.Model.Entities
{
    [PrimaryKey("email", AutoIncrement = false)]
    [AlternativeDatabase("velvetoMessageData")]
    [TableName("contactEmails")]
    [ExplicitColumns]
    class ContactEmailBufferEntry : Entity
    {
        [Column, NotNull]
        public string email { get; set; }

        [Column]
        public int count { get; set; }

        [Column]
        [DefaultValue("0")]
        public bool isContact { get; set; }
    }
}
