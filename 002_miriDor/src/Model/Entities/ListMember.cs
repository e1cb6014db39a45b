/*
 * Entity for the listMember join table linking a contact list to contacts, keyed by listId and
 * contactId together.
 */
using NPoco;
using miriDor.Model.Annotations;
using miriDor.Model.EntityCore;

namespace miriDor.Model.Entities
{
    [ExplicitColumns]
    [PrimaryKey("listId,contactId", AutoIncrement = false)]
    [TableName("listMember")]
    class ListMember : Entity
    {
        [Column, NotNull]
        public int listId { get; set; }

        [Column, NotNull]
        public string contactId { get; set; }

        /// <summary>
        /// Not a column, so it holds a Contact only if code fills it.
        /// </summary>
        public Contact contact { get; set; }
    }
}
