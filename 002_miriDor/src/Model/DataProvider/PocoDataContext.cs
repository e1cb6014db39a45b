/*
 * Wraps one NPoco Database behind IDataContext: reads append an optional ORDER BY from the
 * entity's sort-key property, run the query through NPoco, and attach this context to every
 * returned Entity. Paged reads store their Sql object in a static buffer under a numeric key, so
 * NextPage, PreviousPage and the PageEntity-based Page overload can rerun the same query for
 * another page number. Insert, Update, Delete and Save publish EntityEvent objects to the optional
 * publisher, tagged with AppNamespace; Update and Save first reload the stored row by primary key
 * to carry a before-image. That reload builds its key object from a runtime-emitted type per
 * entity, cached statically. Insert and Save fill an empty Uuid-marked property from the UniqueId
 * table before writing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using NPoco;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using miriDor.Event.Core;
using miriDor.Model.Annotations;
using miriDor.Model.Entities;
using miriDor.Model.EntityCore;
using miriDor.Model.Exceptions;
using miriDor.Settings;

namespace miriDor.Model.DataProvider
{
    /// <summary>
    /// Owns the Database it is given: Dispose disposes it, so the context must not outlive that
    /// connection's user.
    /// </summary>
    class PocoDataContext : IDataContext
    {
        /// <summary>
        /// May be null; every event-raising path checks it first and then publishes nothing.
        /// </summary>
        private IEventPublisher changeHandler;
        private Database database;

        /// <summary>
        /// The page selects query and the args are cached in this queue
        /// This query may be used by Page or NextPage in thr future if 
        /// NextPage inside entities is called
        /// </summary>
        private static Dictionary<int, Sql> PageQueryBuffer = new Dictionary<int, Sql>();

        /// <summary>
        /// Used to count all PageQueries that are executed
        /// </summary>
        private static int KeyCounter = 1;
        /// <summary>
        /// An always-true condition, so callers and GetOrderByClauseForEntity can append " AND ..."
        /// or " ORDER BY ..." without checking whether a WHERE already exists.
        /// </summary>
        private const string SelectAllClause = "WHERE 1 = 1";

        /// <summary>
        /// Set to true by the constructor; when true, Fetch, Query, Page, First and FirstOrDefault
        /// append the sort-key ORDER BY to the SQL they are given.
        /// </summary>
        public bool UseSortingKey { get; set; }

        /// <summary>
        /// Suppresses events for Insert and the three Update overloads only; Delete(Entity) uses
        /// its own parameter, while Delete&lt;T&gt; and Save do not read this flag.
        /// </summary>
        public bool SkipApiEventHandler { get; set; }

        public string AppNamespace { get; set; }

        /// <summary>
        /// Static, so the emitted key types are shared by all context instances for the lifetime of
        /// the process.
        /// </summary>
        private static Dictionary<Type, Type> EntityPrimaryKeyTypes = new Dictionary<Type, Type>();

        public PocoDataContext(Database db, IEventPublisher changeHandler)
        {
            database = db;
            UseSortingKey = true;
            this.changeHandler = changeHandler;
        }

        public void Dispose()
        {
            database.Dispose();
        }

        /// <summary>
        /// Uses NPoco's LINQ query builder, so no sort-key ORDER BY is added on this path.
        /// </summary>
        public List<T> Fetch<T>(Expression<Func<T, bool>> propertyExpr) where T : Entity
        {
            var entities = database.Query<T>().Where(propertyExpr).ToList();
            FillContext<T>(entities);
            return entities;
        }

        /// <summary>
        /// Builds the list of columns mapped on T so that only known column names are concatenated
        /// into the SQL text.
        /// </summary>
        public List<T> Fetch<T>(SearchParameter[] selectionParameters) where T : Entity
        {
            // Each parameter is one condition "column = value"; the key must name a column of T,
            // the value is passed as SQL parameter.
            var columns = typeof(T).GetProperties().Where(p => p.GetCustomAttributes(typeof(ColumnAttribute), true).Length > 0)
                                                   .Select(p => Entity.GetColumnName(p)).ToList();
            var sql = SelectAllClause;
            var args = new List<object>();
            // A null parameter array is treated as empty and returns every row.
            foreach (var parameter in selectionParameters ?? new SearchParameter[0])
            {
                if (!columns.Contains(parameter.Key))
                {
                    throw new ArgumentException("Search key " + parameter.Key + " is no column of " + typeof(T).Name);
                }
                // The placeholder index is args.Count before the Add, so names and positions
                // match: keys name and age give "WHERE 1 = 1 AND name = @0 AND age = @1" with args
                // [nameValue, ageValue].
                sql += " AND " + parameter.Key + " = @" + args.Count;
                args.Add(parameter.Value);
            }
            return Fetch<T>(sql, args.ToArray());
        }

        public List<T> Fetch<T>() where T : Entity
        {
            var entities = Fetch<T>(SelectAllClause);
            FillContext<T>(entities);
            return entities;
        }

        /// <summary>
        /// T has no Entity constraint here; FillContext returns early for non-Entity types. The
        /// ORDER BY is appended to the end of sql, so sql must be something that can legally be
        /// followed by one.
        /// </summary>
        public List<T> Fetch<T>(string sql, params object[] args)
        {
            if (UseSortingKey)
            {
                sql += GetOrderByClauseForEntity<T>();
            }
            var entities = database.Fetch<T>(sql, args);
            FillContext<T>(entities);
            return entities;
        }

        public IEnumerable<T> Query<T>()
            where T : Entity
        {
            var list = Query<T>(SelectAllClause);
            FillContext<T>(list);
            return list;
        }

        public IEnumerable<T> Query<T>(string sql, params object[] args)
            where T : Entity
        {
            if (UseSortingKey)
            {
                sql += GetOrderByClauseForEntity<T>();
            }
            // ToList loads the whole result before returning, so the IEnumerable is not streamed
            // from the reader.
            var list = database.Query<T>(sql, args).ToList();
            FillContext<T>(list);
            return list;
        }

        public int Execute(string sql, params object[] args)
        {
            return database.Execute(sql, args);
        }

        public void OpenSharedConnection()
        {
            database.OpenSharedConnection();
        }

        public void CloseSharedConnection()
        {
            database.CloseSharedConnection();
        }

        public PageEntity Page<T>(long page, long itemsPerPage)
            where T : Entity
        {
            return Page<T>(page, itemsPerPage, SelectAllClause);
        }

        public PageEntity Page<T>(Expression<Func<T, object>> propertyExpr, long page, long itemsPerPage)
            where T : Entity
        {
            // The visitor turns the lambda body into a WHERE fragment plus positional parameters,
            // which then take the same path as a hand-written clause.
            var resultExp = ConvertExpressionToSQL<T>(propertyExpr);
            return Page<T>(page, itemsPerPage, resultExp.SQLWhereStatement, resultExp.ParameterList.ToArray());
        }

        public PageEntity Page<T>(long page, long itemsPerPage, string sql, params object[] args)
            where T : Entity
        {
            // Page numbers are 1-based; NPoco's Page would compute a negative offset for 0.
            if (page == 0)
            {
                throw new ArgumentException("Pagecount starts at 1");
            }
            if (UseSortingKey)
            {
                sql += GetOrderByClauseForEntity<T>();
            }
            // The stored Sql includes the ORDER BY, so later pages fetched from the buffer keep
            // the same row order.
            var query = new Sql(sql,args);
            var resultPage = database.Page<T>(page, itemsPerPage, query);
            var resultEntity = ConvertTypedPageToEntity(resultPage);
            // Each call to this overload adds a new buffer entry, even when the same query is
            // paged again.
            resultEntity.PageBufferKey = StorePageQueryInBuffer(query);
            foreach(var entity in resultEntity.Items)
            {
                FillContext<T>(entity);
            }
            return resultEntity;


        }

        /// <summary>
        /// Example: on page 2 of 5, this calls Page with page 3 and the stored query; on page 5 of
        /// 5, it throws.
        /// </summary>
        public PageEntity NextPage<T>(PageEntity currentPage)
            where T : Entity
        {            
            if (currentPage.CurrentPage == currentPage.TotalPages)
            {
                throw new ArgumentException("Current page is already last page");
            }
            return Page<T>(currentPage, currentPage.CurrentPage+1);
        }

        public PageEntity PreviousPage<T>(PageEntity currentPage)
            where T : Entity
        {            
            if (currentPage.CurrentPage == 1)
            {
                throw new ArgumentException("Current page is already first page");
            }
            return Page<T>(currentPage, currentPage.CurrentPage-1);
        }

        public PageEntity Page<T>(PageEntity currentPage, long page)
            where T : Entity
        {                        
            // Only pages produced by the Page overload that stores its query carry a usable key;
            // pages returned here keep the key of the page they were paged from.
            if (currentPage.PageBufferKey == 0 
                || !PageQueryBuffer.ContainsKey(currentPage.PageBufferKey))
            {
                throw new ArgumentException("Provided page has invalid PageBufferKey: "+currentPage.PageBufferKey);
            }
            // Valid page numbers run from 1 to TotalPages; ItemsPerPage is taken from currentPage,
            // so page size cannot change within a buffered query.
            if (page == 0 || page > currentPage.TotalPages)
            {
                throw new ArgumentException("Given page is out of bounds");
            }
            var query =  PageQueryBuffer[currentPage.PageBufferKey];
            var resultPage = database.Page<T>(page, currentPage.ItemsPerPage, query);            
            var resultEntity = ConvertTypedPageToEntity(resultPage);
            // The key of the source page is kept, so the page returned here can be paged further
            // from the same buffer entry.
            resultEntity.PageBufferKey = currentPage.PageBufferKey;
            foreach (var entity in resultEntity.Items)
            {
                FillContext<T>(entity);
            }
            return resultEntity;            
        }

        public bool Exists<T>(object primaryKey)
            where T : Entity
        {
            return database.Exists<T>(primaryKey);
        }

        public long Count<T>()
            where T : Entity
        {
            // The table name comes from TableNameAttribute and is concatenated into the SQL text,
            // with no sort clause or WHERE clause.
            string tableName = GetTableNameForEntity<T>();            
            return database.ExecuteScalar<Int64>("SELECT COUNT(*) FROM "+tableName);
        }

        public T Single<T>(object primaryKey) 
            where T : Entity
        {
            var ret = database.SingleById<T>(primaryKey);
            FillContext<T>(ret);
            return ret;
        }

        public T SingleOrDefault<T>(object primaryKey)
            where T : Entity
        {
            // Returns null when no row has that key; FillContext ignores null.
            var ret = database.SingleOrDefaultById<T>(primaryKey);
            FillContext<T>(ret);
            return ret;
        }

        public T Single<T>(string sql, params object[] args)
            where T : Entity
        {
            var ret = database.Single<T>(sql, args);
            FillContext<T>(ret);
            return ret;
        }

        public T SingleOrDefault<T>(string sql, params object[] args)
            where T : Entity
        {
            var ret = database.SingleOrDefault<T>(sql, args);
            FillContext<T>(ret);
            return ret;
        }

        public T First<T>()
            where T : Entity
        {          
            // First<T>(sql) already attaches the context, so this second call only repeats the
            // assignment.
            var ret = First<T>(SelectAllClause);
            FillContext<T>(ret);
            return ret;
        }

        public T First<T>(string sql, params object[] args)
            where T : Entity
        {
            // With a sort key, "first" means first in that column's order; without one, the row is
            // whatever the database returns first.
            if (UseSortingKey)
            {
                sql += GetOrderByClauseForEntity<T>();
            }
            var ret = database.First<T>(sql, args);
            FillContext<T>(ret);
            return ret;
        }

        public T FirstOrDefault<T>(string sql, params object[] args) where T : Entity
        {
            if (UseSortingKey)
            {
                sql += GetOrderByClauseForEntity<T>();
            }
            var ret = database.FirstOrDefault<T>(sql, args);
            FillContext<T>(ret);
            return ret;
        }

        public object Insert(Entity poco)
        {
            // The context is attached before FillUuid runs, and the Uuid is set before the insert
            // so that the generated id is written with the row.
            poco.DataContext = this;
            FillUuid(poco);
            database.Insert(poco);
            if (changeHandler != null && !SkipApiEventHandler)
            {
                var eventArgs = new EntityEventArguments(poco, ChangeType.New);
                eventArgs.ChangedByNamespace = AppNamespace;
                changeHandler.RaiseEvent(new EntityEvent(eventArgs));
            }
            // Returns the same entity object, not the generated key.
            return poco;
        }

        public int Update<T>(T poco) 
            where T : Entity
        {
            poco.DataContext = this;
            // The stored row is reloaded by key before the write, so the event can carry both
            // states; this extra select runs even when no event is published.
            var oldEntity = GetEntityBeforeUpdate<T>(poco);
            var ret = database.Update(poco);
            if (changeHandler != null && !SkipApiEventHandler)
            {
                var eventArgs = new EntityEventArguments(oldEntity, poco);
                eventArgs.ChangedByNamespace = AppNamespace;
                changeHandler.RaiseEvent(new EntityEvent(eventArgs));
            }
            return ret;
        }

        /// <summary>
        /// The caller supplies the before-image, so no extra select is made; oldEntity is passed to
        /// the event unchecked.
        /// </summary>
        public int Update<T>(T oldEntity, T poco) 
            where T : Entity
        {
            poco.DataContext = this;
            var ret = database.Update(poco);
            if (changeHandler != null && !SkipApiEventHandler)
            {
                var eventArgs = new EntityEventArguments(oldEntity, poco);
                eventArgs.ChangedByNamespace = AppNamespace;
                changeHandler.RaiseEvent(new EntityEvent(eventArgs));
            }
            return ret;
        }

        public int Update<T>(T poco, IEnumerable<string> columns)
            where T : Entity
        {
            poco.DataContext = this;
            // The before-image is the full stored row, even though only the listed columns are
            // written.
            var oldEntity = GetEntityBeforeUpdate<T>(poco);
            var ret = database.Update(poco, columns);
            if (changeHandler != null && !SkipApiEventHandler)
            {
                var eventArgs = new EntityEventArguments(oldEntity, poco);
                eventArgs.ChangedByNamespace = AppNamespace;
                changeHandler.RaiseEvent(new EntityEvent(eventArgs));
            }
            return ret;
        }

        public int Delete(Entity poco, bool skipEventHandling = false)
        {
            var ret = database.Delete(poco);
            if (changeHandler != null && !skipEventHandling)
            {
                var eventArgs = new EntityEventArguments(poco, ChangeType.Delete);
                eventArgs.ChangedByNamespace = AppNamespace;
                changeHandler.RaiseEvent(new EntityEvent(eventArgs));
            }
            return ret;
        }

        /// <summary>
        /// The argument may be an entity or a bare key value.
        /// </summary>
        public int Delete<T>(object pocoOrPrimaryKey) 
            where T : Entity
        {
            Entity poco = null;
            if (pocoOrPrimaryKey is Entity)
            {
                poco = pocoOrPrimaryKey as Entity;
            }
            else
            {
                // Loading by key must come before the delete, because afterwards the row no longer
                // exists to be carried by the event.
                poco = database.SingleById<T>(pocoOrPrimaryKey);
            }
            var ret = database.Delete<T>(pocoOrPrimaryKey);
            if (changeHandler != null)
            {
                var eventArgs = new EntityEventArguments(poco, ChangeType.Delete);
                eventArgs.ChangedByNamespace = AppNamespace;
                changeHandler.RaiseEvent(new EntityEvent(eventArgs));
            }

            return ret;
        }

        /// <summary>
        /// NPoco's Save inserts or updates. For a new entity, GetEntityBeforeUpdate finds no row
        /// and the event's old entity is null.
        /// </summary>
        public void Save<T>(T poco) 
            where T : Entity
        {
            poco.DataContext = this;
            FillUuid(poco);
            // The before-image is read after FillUuid but before the write, so it reflects the
            // stored state rather than the new one.
            var oldEntity = GetEntityBeforeUpdate<T>(poco);
            database.Save(poco);
            if (changeHandler != null)
            {
                var eventArgs = new EntityEventArguments(oldEntity, poco);
                eventArgs.ChangedByNamespace = AppNamespace;
                changeHandler.RaiseEvent(new EntityEvent(eventArgs));
            }
        }

        public T ExecuteScalar<T>(string sql, params object[] args)
        {
            return database.ExecuteScalar<T>(sql, args);
        }

        /// <summary>
        /// Removes every row of T's table with a single statement; no events are raised.
        /// </summary>
        public void Clear<T>() 
            where T : Entity
        {
            string tableName = GetTableNameForEntity<T>();
            database.Execute("DELETE FROM " + tableName);
        }

        public ITransaction BeginTransaction()
        {
            return database.GetTransaction();
        }

        private int StorePageQueryInBuffer(Sql query)
        {
            // The counter starts at 1, so a PageBufferKey of 0 means a page that has no stored
            // query.
            var key = KeyCounter++;
            PageQueryBuffer.Add(key, query);
            return key;
        }

        private ISQLExpressionResult ConvertExpressionToSQL<T>(Expression<Func<T, Object>> propertyExpr)
        {
            // we need to get the parameter name to find it on the right side
            // of the expression
            if (propertyExpr.Parameters.Count != 1)
            {
                throw new NotSupportedException("More than one parameter is not supported!");
                
            }
            // The visitor needs the lambda parameter's name to recognise member accesses on it in
            // the body.
            var parameterName = propertyExpr.Parameters[0].Name; // this is x in the sample expression "x.Id = 1"
            var expressionVisitor = new SQLExpressionVisitor(parameterName);            
            expressionVisitor.Visit(propertyExpr.Body);
            // The visitor itself implements the result interface, so it is returned directly after
            // visiting.
            return expressionVisitor;
        }

        /// <summary>
        /// Example: a property marked PrimarySortKey that maps to column name, with SQLiteOrder
        /// "DESC", yields " ORDER BY name DESC"; the leading space lets it be concatenated straight
        /// onto a WHERE clause.
        /// </summary>
        private string GetOrderByClauseForEntity<T>()
        {
            var type = typeof(T);
            var properties = type.GetProperties().Where(property =>
                {
                    var attrs = property.GetCustomAttributes(typeof(PrimarySortKeyAttribute), true);
                    return attrs.Length == 1;
                }).ToArray();

            // this should never happen because of the way type T is defined within the api
            // for simplicity reasons we only support 1 sort key
            if (properties.Length > 1)
            {
                throw new MetadataException(typeof(TableNameAttribute), type, MetadataExceptionType.AttributeIsNoArray);
            }

            // apply no order by clause if no sort key is given, should be migrated in the future
            if (properties.Length == 0)
            {
                // An empty string keeps concatenation harmless for entities without a sort key.
                return "";
            }

            var key = properties[0];
            var columnName = Entity.GetColumnName(key);

            var order = (key.GetCustomAttributes(typeof(PrimarySortKeyAttribute), true)[0] as PrimarySortKeyAttribute).SQLiteOrder;

            return " ORDER BY " + columnName + " " + order;
        }

        private PageEntity ConvertTypedPageToEntity<T>(Page<T> resultPage)
            where T : Entity
        {
            var type = typeof(T);
            // Records T's assembly-qualified name so that the untyped PageEntity still identifies
            // its element type.
            PageEntity retVal = new PageEntity(resultPage.CurrentPage, resultPage.ItemsPerPage, resultPage.TotalPages, resultPage.TotalItems, type.AssemblyQualifiedName);
            var index = 0;
            retVal.Items = new Entity[resultPage.Items.Count];
            foreach (var entity in resultPage.Items)
            {
                retVal.Items[index++] = entity;
            }
            return retVal;
        }

        /// <summary>
        /// Builds a key object matching T's primary key and reloads the stored row; the result is
        /// null when no row has that key.
        /// </summary>
        private Entity GetEntityBeforeUpdate<T>(T poco) where T : Entity
        {            
            // we can make this more performant (if needed) by applying
            // techniques like in NPoco.PocoData
            var primaryKeyType = GetPKTypeForEntityType<T>();
            var primaryKeyInstance = Activator.CreateInstance(primaryKeyType);
            var properties = primaryKeyType.GetProperties();
            //workaround because the current type generation does not work well
            if (properties.Length == 1)
            {                
                // With one key column, the raw column value is used as the key and the created
                // instance is discarded.
                primaryKeyInstance = poco.GetColumnValue(properties[0].Name); 
            }    
            else
            {
                // Example: AppOauthScope's key "appNamespace,serviceName,scope" gives a type with
                // three object properties, each set from the entity's column value of the same
                // name.
                foreach (var property in properties)
                {
                    dynamic value = poco.GetColumnValue(property.Name);
                    property.SetValue(primaryKeyInstance, value, null);
                }
            }
            return database.SingleOrDefaultById<T>(primaryKeyInstance);
        }

        /// <summary>
        /// Emits, once per entity type, a public class with one object-typed property per primary
        /// key column, so that NPoco can read composite key values from it by name.
        /// </summary>
        private Type GetPKTypeForEntityType<T>()
        {
            var type = typeof(T);
            // here is the magic
            // return the cached type if found
            if (EntityPrimaryKeyTypes.ContainsKey(type))
            {
                return EntityPrimaryKeyTypes[type];
            }
            var pocoData = database.PocoDataFactory.ForType(type);
            // NPoco keeps composite keys as one comma-separated string; empty pieces are dropped.
            var primaryKeyFields = pocoData.TableInfo.PrimaryKey.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            AssemblyName aName = new AssemblyName();
            aName.Name = "tmpAssembly";
            // Each uncached type gets its own run-only dynamic assembly named tmpAssembly in the
            // current AppDomain.
            AssemblyBuilder ab = Thread.GetDomain().DefineDynamicAssembly(aName, AssemblyBuilderAccess.Run);
            ModuleBuilder mb = ab.DefineDynamicModule("tmpModule");
            TypeBuilder tb = mb.DefineType(type.Name + "PrimaryKey", TypeAttributes.Public);
            foreach (var primaryKeyField in primaryKeyFields)
            {
                // Backing field named "_" plus the column name; the getter and setter below are
                // plain IL field loads and stores on it.
                FieldBuilder fb = tb.DefineField("_" + primaryKeyField, typeof(object), FieldAttributes.Private);
                PropertyBuilder pb = tb.DefineProperty(primaryKeyField, System.Reflection.PropertyAttributes.None, typeof(object), Type.EmptyTypes);
                MethodAttributes ga = MethodAttributes.Public | MethodAttributes.HideBySig;
                MethodBuilder mbGet = tb.DefineMethod("get_" + primaryKeyField, ga, typeof(object), Type.EmptyTypes);
                ILGenerator getIl = mbGet.GetILGenerator();
                // Getter IL: load this, load the field, return it.
                getIl.Emit(OpCodes.Ldarg_0);
                getIl.Emit(OpCodes.Ldfld, fb);
                getIl.Emit(OpCodes.Ret);

                MethodBuilder mbSet = tb.DefineMethod("set_" + primaryKeyField, ga, null, new Type[] { typeof(object) });
                ILGenerator setIl = mbSet.GetILGenerator();
                // Setter IL: load this and the value argument, store the value into the field.
                setIl.Emit(OpCodes.Ldarg_0);
                setIl.Emit(OpCodes.Ldarg_1);
                setIl.Emit(OpCodes.Stfld, fb);
                setIl.Emit(OpCodes.Ret);

                pb.SetGetMethod(mbGet);
                pb.SetSetMethod(mbSet);
            }
            // The type must be created before it can be instantiated; the builders cannot be used
            // as a runtime type.
            var t = tb.CreateType();
            
            // cache it to avoid code generation each time this method is called
            EntityPrimaryKeyTypes[type] = t;
            return t;
        }

        private void FillUuid(object poco)
        {
            var prop = NeedsUuid(poco);
            if (prop != null)
            {
                // here we drop the oldest UUID to avoid "wasting" every single 
                // uuid on the velvetoUuid table; with none left a new 64-bit id is made
                var uuid = FirstOrDefault<UniqueId>(SelectAllClause);
                // When the pool is empty, the first eight bytes of a new Guid are read as an
                // Int64, and masking with long.MaxValue clears the sign bit so the id is a
                // non-negative decimal string.
                if (uuid == null)
                {
                    prop.SetValue(poco, (BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue).ToString(), null);
                    return;
                }
                prop.SetValue(poco, uuid.uniqueId, null);
                // Removing the pooled row keeps it from being handed out twice; this Delete
                // publishes a Delete event unless the publisher is null.
                Delete(uuid);
            }
        }

        private void FillContext<T>(Entity entity)
        {
            if (entity == null)
                return;
            entity.DataContext = this;
        }

        private void FillContext<T>(IEnumerable<T> entities)
        {
            // Checked once per call, so Fetch with scalar or non-entity T returns results
            // untouched.
            if (!typeof(Entity).IsAssignableFrom(typeof(T)))
            {
                return;
            }
            Entity ent;
            foreach (var tEntity in entities)
            {
                ent = tEntity as Entity;
                FillContext<T>(ent);
            }
        }

        private string GetTableNameForEntity<T>()
        {
            Type type = typeof(T);
            var attributes = type.GetCustomAttributes(typeof(TableNameAttribute), true);
            // Exactly one TableNameAttribute is required; zero or several raise a
            // MetadataException of a matching kind.
            if (attributes.Length == 0 || attributes.Length > 1)
            {
                throw new MetadataException(typeof(TableNameAttribute), type, attributes.Length == 0 ? MetadataExceptionType.AttributeIsNull : MetadataExceptionType.AttributeIsNoArray);
            }
            TableNameAttribute tableName = attributes[0] as TableNameAttribute;
            return tableName.Value;
        }

        /// <summary>
        /// check for property that needs uuid
        /// </summary>
        private PropertyInfo NeedsUuid(object poco)
        {
            // Only the first public instance property marked Uuid is considered; the method
            // returns as soon as it finds it.
            var pocoType = poco.GetType();
            var propertyInfos = pocoType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var propertyInfo in propertyInfos)
            {
                var attrs = propertyInfo.GetCustomAttributes(typeof(Uuid), true);
                if (attrs != null && attrs.Length == 1)
                {
                    var val = propertyInfo.GetValue(poco, null);
                    // A non-string value also counts as empty here, because val as String yields
                    // null.
                    if (val == null || String.IsNullOrWhiteSpace(val as String))
                        return propertyInfo;
                    return null;
                }
            }
            return null;
        }
    }
}
