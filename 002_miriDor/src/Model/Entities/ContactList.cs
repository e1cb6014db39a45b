/*
 * Entity for the list table of named contact lists, with an auto-incremented listId and a CREATE
 * TABLE statement kept as a constant.
 */
using NPoco;
using miriDor.Model.Annotations;
using miriDor.Model.EntityCore;

namespace miriDor.Model.Entities
{
    [ExplicitColumns]
    [PrimaryKey("listId", AutoIncrement = true)]
    [TableName("list")]
    class ContactList : Entity
    {
        public const string SQL_CREATE_TABLE = "CREATE TABLE \"list\" (" +
"\"listId\" INTEGER PRIMARY KEY  NOT NULL ," +
"\"listName\" VARCHAR(50))";


        [Column, NotNull]
        public int listId { get; set; }

        [Column]
        public string listName { get; set; }

        /// <summary>
        /// Not a [Column], so NPoco does not load or store it; it must be filled separately.
        /// </summary>
        public Contact[] members { get; set; }
    }
}
