/*
 * Entity for the exceptionLog table, holding a serialized exception as bytes with its type,
 * message, environment text and app namespace; it declares no primary key.
 */
using NPoco;
using miriDor.Model.EntityCore;

namespace miriDor.Model.Entities
{
    using miriDor.Model.Annotations;

    [ExplicitColumns]
    [NPoco.TableName("exceptionLog")]
    class ExceptionLogEntry : Entity
    {
        [Column]
        public byte[] exception { get; set; }

        [Column]
        public int type { get; set; }

        [Column]
        public string message { get; set; }

        [Column]
        public string enviromentBag { get; set; }

        [Column]
        public string appNamespace { get; set; }
    }
}
