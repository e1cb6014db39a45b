/*
 * Base for database entities mapped with NPoco that can also serialize to JSON. Static helpers
 * turn a property, given as a lambda or a PropertyInfo, into its column name, and read a type's
 * table name from attributes. Instances read a property by name through the runtime type cached at
 * construction. JSON output passes a visibility level to a contract resolver that filters what is
 * written.
 */
using Newtonsoft.Json;
using System;
using System.Linq.Expressions;
using System.Reflection;
using miriDor.Model.Annotations;
using miriDor.Model.DataProvider;
using NPoco;

namespace miriDor.Model.EntityCore
{
    /// <summary>
    /// Base Class for all entities. Supports serialization to JSON
    /// </summary>
    [ExplicitColumns]
    abstract class Entity
    {
        /// <summary>
        /// Kept out of both the database columns and the JSON output.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        [Annotations.Visibility(Annotations.Visibility.Hidden)]
        public IDataContext DataContext { get; set; }
        
        public Entity() : base() {
            // Cached for GetColumnValue, which looks up properties on the runtime subtype rather
            // than on Entity.
            myType = this.GetType();
        }

        #region JSON
        public virtual String GetJSONData(Annotations.Visibility v)
        {
            String json = JsonConvert.SerializeObject(this, Formatting.Indented, new JsonSerializerSettings() { ContractResolver = new FilterVisibilityContractResolver(v) });
            return json;
        }

        #endregion JSON

        #region Column Names
        /// <summary>
        /// Called as GetColumnName&lt;Contact&gt;(c =&gt; c.contactEmail), passing the lambda body
        /// on for resolution.
        /// </summary>
        public static string GetColumnName<TObject>(Expression<Func<TObject, object>> propertyRefExpr)
        {
            return GetColumnNameCore(propertyRefExpr.Body);
        }

        public Object GetColumnValue(string column)
        {
            // column must be a public property name of the runtime type; a Column attribute name
            // is not consulted here.
            return myType.GetProperty(column).GetValue(this, null);
        }

        private Type myType;
        #endregion Column Names

        #region table names
        public static String GetTableName<T>() 
        {
            Type entityType = typeof(T);
            // Inherited attributes count, so a subclass can take its table from a base class. Only
            // the first attribute found is read.
            object[] tableNameAttr = entityType.GetCustomAttributes(typeof(NPoco.TableNameAttribute), true);
            if (tableNameAttr.Length == 0)
            {
                throw new Exception("Entity does not define table!");
            }
            else
            {
                NPoco.TableNameAttribute tableName = tableNameAttr[0] as NPoco.TableNameAttribute;
                return tableName.Value;
            }
        }

        #endregion

        #region Helper methods
       
        public static String GetColumnName(PropertyInfo info)
        {
            object[] columnNameAttrs = info.GetCustomAttributes(typeof(NPoco.ColumnAttribute), true);
            if (columnNameAttrs.Length == 0)
            {
                return info.Name;
            }
            else
            {
                // A Column attribute without a name, such as [Column], falls back to the property
                // name, while [Column("x")] gives "x".
                if (String.IsNullOrEmpty((columnNameAttrs[0] as NPoco.ColumnAttribute).Name))
                {
                    return info.Name;
                }
                return (columnNameAttrs[0] as NPoco.ColumnAttribute).Name;
            }
        }
        
        #endregion Helpers

        #region Helper methods
        private static string GetColumnNameCore(Expression propertyRefExpr)
        {
            if (propertyRefExpr == null)
                throw new ArgumentNullException("propertyRefExpr", "propertyRefExpr is null.");

            MemberExpression memberExpr = propertyRefExpr as MemberExpression;
            if (memberExpr == null)
            {
                // A value-type property such as int is boxed to object in the lambda, so the body
                // is a Convert node wrapping the member access.
                UnaryExpression unaryExpr = propertyRefExpr as UnaryExpression;
                if (unaryExpr != null && unaryExpr.NodeType == ExpressionType.Convert)
                    memberExpr = unaryExpr.Operand as MemberExpression;
            }

            // Fields and other non-property members fall through to the ArgumentException below.
            if (memberExpr != null && memberExpr.Member.MemberType == MemberTypes.Property)
            {
                var memberInfo = memberExpr.Member;
                object[] columnNameAttrs = memberInfo.GetCustomAttributes(typeof(NPoco.ColumnAttribute), true);
                if (columnNameAttrs.Length == 0)
                {
                    return memberInfo.Name;
                }
                else
                {
                    if(String.IsNullOrEmpty((columnNameAttrs[0] as NPoco.ColumnAttribute).Name))
                    {
                        return memberInfo.Name;
                    }
                    return (columnNameAttrs[0] as NPoco.ColumnAttribute).Name;
                }

            }

            throw new ArgumentException("No property reference expression was found.",
                "propertyRefExpr");
        }

        #endregion Helpers
    }
    
}
