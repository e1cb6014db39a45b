/*
 * Entity for the parameter table, storing one string value per app namespace and key, with both
 * columns forming the primary key.
 */
using NPoco;
using miriDor.Model.EntityCore;
using miriDor.Settings;
using miriDor.Utilities;
using miriDor.Utilities.Logging;
using miriDor.Model.Annotations;

namespace miriDor.Model.Entities
{
    [TableName("parameter")]
    [PrimaryKey("appNamespace,key", AutoIncrement = false)]
    [ExplicitColumns]
    class SettingParameter : Entity
    {
        [Column, NotNull]
        public string appNamespace { get; set; }

        [Column, NotNull]
        public string key { get; set; }

        [Column]
        public string value { get; set; }
    }
}
