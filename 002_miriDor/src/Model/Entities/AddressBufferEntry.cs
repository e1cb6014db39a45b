/*
 * Stored entity mapping an entryId to an email address, both NOT NULL. The key is not
 * auto-incremented, so callers must assign entryId, and AlternativeDatabase places the table
 * outside the main database group.
 */
using NPoco;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Authorizations;
using miriDor.Model.Annotations;
using miriDor.Model.EntityCore;
using miriDor.Utilities.Logging;

namespace miriDor.Model.Entities
{
    /// <summary>
    /// Stored in the velvetoMessageData database rather than the main one.
    /// </summary>
    [TableName("addressBuffer"), ExplicitColumns, PrimaryKey("entryId", AutoIncrement = false), AlternativeDatabase("velvetoMessageData")]
    class AddressBufferEntry : Entity
    {
        [Column, NotNull]
        public string entryId { get; set; }

        [Column, NotNull]
        public string emailAddress { get; set; }

    }
}
