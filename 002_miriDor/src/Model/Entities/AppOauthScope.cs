/*
 * Maps one row of appOauthScope, a scope for a service under an app namespace, keyed by all three
 * columns without auto-increment.
 */
using System;
using NPoco;
using miriDor.Model.Annotations;
using miriDor.Model.EntityCore;

namespace miriDor.Model.Entities
{
    [TableName("appOauthScope")]
    [PrimaryKey("appNamespace,serviceName,scope", AutoIncrement = false)]
    [ExplicitColumns]
    class AppOauthScope : Entity
    {
        [NPoco.Column]
        [NotNull]
        public string appNamespace { get; set; }

        [NPoco.Column]
        [NotNull]
        public string serviceName { get; set; }

        [NPoco.Column]
        [NotNull]
        public string scope { get; set; }


        /// <summary>
        /// Compares all three key columns by string equality; the fields of the argument must be
        /// non-null, or Equals throws.
        /// </summary>
        public override bool Equals(object obj)
        {
            var item = obj as AppOauthScope;
            if (item == null)
                return false;
            if (!item.appNamespace.Equals(appNamespace))
                return false;
            if (!item.serviceName.Equals(serviceName))
                return false;
            if (!item.scope.Equals(scope))
                return false;
            return true;
        }
    }
}
