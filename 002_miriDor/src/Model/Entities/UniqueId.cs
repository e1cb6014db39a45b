using miriDor.Model.EntityCore;
using NPoco;

namespace miriDor.Model.Entities
{
    /// <summary>
    /// Only the uniqueId column is mapped, and no primary key attribute is declared.
    /// </summary>
    [ExplicitColumns]
    [TableName("idStore")]
    class UniqueId : Entity
    {
        [Column]
        public string uniqueId { get; set; }
    }
}
