using miriDor.Model.EntityCore;
using NPoco;

namespace miriDor.Model.Entities
{
    /// <summary>
    /// Only the uniqueId column is mapped; it is the key a used id is deleted by.
    /// </summary>
    [ExplicitColumns]
    [TableName("idStore")]
    [PrimaryKey("uniqueId", AutoIncrement = false)]
    class UniqueId : Entity
    {
        [Column]
        public string uniqueId { get; set; }
    }
}
