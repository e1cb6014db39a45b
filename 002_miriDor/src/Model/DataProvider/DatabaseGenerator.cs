/*
 * Builds and runs SQLite schema statements for entity classes found by reflection.
 * GetDBTypesOfNamespace groups classes carrying TableName by database key, and CreateDatabase
 * picks one group. If the file already exists, CreateDatabase drops the group's tables and views,
 * backing up large files first, and then runs the CREATE statements from GetTableSQL. GetTableSQL
 * derives column types, keys, defaults and indexes from property attributes, while ExplicitSQL
 * types supply their own text. Failing statements are logged and skipped, so the rest still run.
 */
using NPoco;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Data;
using miriDor.Model.Annotations;
using miriDor.Utilities.Logging;
using miriDor.Settings;
using System.IO;

namespace miriDor.Model.DataProvider
{
    class DatabaseGenerator
    {
        /// <summary>
        /// Gets CREATE TABLE SQL for the given entity types.
        /// </summary>
        public String[] GetTableSQL(params Type[] requestedEntities)
        {
            // A generated entry is one string holding the table plus its indexes. Generated
            // entries keep the order of requestedEntities, and all ExplicitSQL strings follow
            // them.
            List<String> returnStrings = new List<string>();

            List<string> explicitSqlStrings = new List<string>();

            foreach (Type type in requestedEntities)
            {
                object[] attributes = type.GetCustomAttributes(true);

                string tablename = "";
                bool explicitSQL = false;
                List<string> primaryKeys = new List<string>();
                bool autoincrement = false;

                //Look after TableName, PrimaryKey and ExplicitSQL attributes
                foreach (Attribute attr in attributes)
                {

                    if (attr is TableNameAttribute)
                    {
                        tablename = (attr as TableNameAttribute).Value;
                    }
                    else if (attr is PrimaryKeyAttribute)
                    {
                        // The key list is split on commas without trimming. A single name marks
                        // that column inline, and several names become a table-level constraint.
                        // For example, "appNamespace,authorization" yields two keys and so no
                        // inline PRIMARY KEY.
                        primaryKeys = (attr as PrimaryKeyAttribute).Value.Split(',').ToList<string>();
                        autoincrement = (attr as PrimaryKeyAttribute).AutoIncrement;
                    }
                    else if (attr is ExplicitSQL)
                    {
                        explicitSQL = true;
                        explicitSqlStrings.Add((attr as ExplicitSQL).Value);
                    }
                }

                // Types without a TableName produce no generated table, and neither do ExplicitSQL
                // types, whose text was already collected above.
                if (!string.IsNullOrWhiteSpace(tablename) && !explicitSQL)
                {
                    Dictionary<string, string> columns = new Dictionary<string, string>(); //Column Name / Definition

                    Dictionary<string, List<string>> indeces = new Dictionary<string, List<string>>(); //IndexName / Columns
                    

                    // All public instance properties, including inherited ones, are scanned, but
                    // only those carrying Column become columns.
                    PropertyInfo[] infos = type.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.FlattenHierarchy);

                    foreach(PropertyInfo info in infos){
                        Attribute columnAttr = Attribute.GetCustomAttribute(info, typeof(ColumnAttribute), true);
                        

                        if (columnAttr != null)
                        {
                            StringBuilder columnSB = new StringBuilder();
                            // int, long and enums map to INTEGER, bool to BOOL and DateTime to
                            // DATETIME. Everything else, strings and nullable types such as int?
                            // included, becomes VARCHAR.
                            if (info.PropertyType == typeof(int) || info.PropertyType == typeof(long) || info.PropertyType.BaseType == typeof(System.Enum))
                            {
                                columnSB.Append("INTEGER");
                            }
                            else if (info.PropertyType == typeof(bool))
                            {
                                columnSB.Append("BOOL");
                            }
                            else if (info.PropertyType == typeof(DateTime))
                            {
                                columnSB.Append("DATETIME");
                            }
                            else
                            {
                                columnSB.Append("VARCHAR");
                            }

                            //See if column is Primary Key (XOR - either here or in Table, but not in both
                            if (primaryKeys.Count == 1 && primaryKeys.Contains(info.Name))
                            {
                                columnSB.Append(" PRIMARY KEY");

                                if (autoincrement)
                                {
                                    columnSB.Append(" AUTOINCREMENT");
                                }
                            }

                            columnAttr = Attribute.GetCustomAttribute(info, typeof(NotNull), true);
                            if (columnAttr != null)
                            {
                                columnSB.Append(" NOT NULL");
                            }

                            columnAttr = Attribute.GetCustomAttribute(info, typeof(DefaultValue), true);
                            if (columnAttr != null)
                            {
                                DefaultValue val = columnAttr as DefaultValue;
                                // The default value is inserted verbatim, so a value of 0 gives "
                                // DEFAULT(0)", and a text default needs its own quotes in the
                                // attribute value.
                                columnSB.Append(" DEFAULT(" +  val.Value + ")");
                            }

                            // A property may carry several Index attributes. Properties that share
                            // an IndexName are gathered into one multi-column index.
                            Attribute[] indexAttrs = Attribute.GetCustomAttributes(info, typeof(Index), true);

                            if (indexAttrs != null && indexAttrs.Length > 0)
                            {
                                foreach (Attribute attr in indexAttrs)
                                {
                                    Index indexAttr = attr as Index;
                                    if (!indeces.ContainsKey(indexAttr.IndexName))
                                    {
                                        indeces.Add(indexAttr.IndexName, new List<string>());
                                    }

                                    indeces[indexAttr.IndexName].Add(info.Name);
                                }
                            }

                            columns.Add(info.Name, columnSB.ToString());
                        }
                    }

                    // A type with a table name but no Column properties produces no statement at
                    // all.
                    if (columns.Count > 0)
                    {
                        StringBuilder tableSQL = new StringBuilder();

                        tableSQL.Append("CREATE TABLE \"" + tablename + "\" (");

                        bool isFirst = true;
                        foreach (string column in columns.Keys)
                        {
                            if (!isFirst)
                            {
                                tableSQL.Append(",");
                            }
                            tableSQL.Append(" \"" + column + "\" " + columns[column]);
                            isFirst = false;
                        }

                        // Composite keys become a trailing clause. For AppAuthorization the
                        // statement ends with , PRIMARY KEY("appNamespace","authorization"));
                        // before any index statements.
                        if (primaryKeys.Count > 1)
                        {
                            //Normal Primary Key
                            tableSQL.Append(", PRIMARY KEY(");

                            isFirst = true;
                            foreach (string key in primaryKeys)
                            {
                                if (!isFirst)
                                {
                                    tableSQL.Append(",");
                                }
                                tableSQL.Append("\"" + key + "\"");
                                isFirst = false;
                            }
                            tableSQL.Append(")");
                        }

                        // Index statements are appended to the same string after the table's
                        // closing ");", so one entry can hold several semicolon-separated
                        // statements passed to a single Execute call.
                        tableSQL.Append(");");

                        //Create Indices
                        foreach (string indexName in indeces.Keys)
                        {
                            tableSQL.Append(" CREATE INDEX \"" + indexName + "\" ON \"" + tablename + "\" (");

                            isFirst = true;
                            foreach (string col in indeces[indexName])
                            {
                                if (!isFirst)
                                {
                                    tableSQL.Append(",");
                                }
                                tableSQL.Append("\"" + col + "\"");
                                isFirst = false;
                            }
                            tableSQL.Append(");");
                        }

                        returnStrings.Add(tableSQL.ToString());
                    }
                }
            }

            returnStrings.AddRange(explicitSqlStrings);

            return returnStrings.ToArray();
        }

        /// <summary>
        /// Types marked DBView get DROP VIEW and all others get DROP TABLE, one statement per type.
        /// There is no IF EXISTS, so an object that is not there makes that statement fail, and
        /// CreateDatabase logs the failure.
        /// </summary>
        public string[] GetTableDropSQL(params Type[] requestedEntities)
        {

            List<String> returnStrings = new List<string>();

            foreach (Type type in requestedEntities)
            {
                object[] attributes = type.GetCustomAttributes(true);

                string tablename = "";
                bool view = false;

                foreach (Attribute attr in attributes)
                {

                    if (attr is TableNameAttribute)
                    {
                        tablename = (attr as TableNameAttribute).Value;
                    }
                    else if (attr is DBView)
                    {
                        view = true;
                    }
                }
                if (view)
                {
                    returnStrings.Add("DROP VIEW " + tablename + ";");
                }
                else
                {
                    returnStrings.Add("DROP TABLE " + tablename + ";");
                }
            }

            return returnStrings.ToArray();

        }

        public Dictionary<string, List<Type>> GetDBTypesOfNamespace(string ns)
        {
            Dictionary<string, List<Type>> dict = new Dictionary<string, List<Type>>();

            Type[] types;
            try
            {
                types = Assembly.GetExecutingAssembly().GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Types built on WPF cannot be loaded where WPF is missing; the entities still can.
                types = ex.Types.Where(t => t != null).ToArray();
            }
            // Only classes whose namespace matches ns exactly are considered, so sub-namespaces
            // are excluded.
            var query = types.Where(t => (t.IsClass) && (t.Namespace == ns));

            foreach (Type type in query)
            {
                // TableName is looked up without inheritance, while AlternativeDatabase is looked
                // up with inheritance.
                object[] attributes = type.GetCustomAttributes(typeof(TableNameAttribute), false);

                if (attributes != null && attributes.Length > 0)
                {
                    //This is a DB entity
                    string dbKey = Constants.MainDatabaseName;

                    attributes = type.GetCustomAttributes(typeof(AlternativeDatabase), true);

                    if (attributes != null && attributes.Length > 0)
                    {
                        AlternativeDatabase altDb = (attributes[0]) as AlternativeDatabase;

                        dbKey = altDb.database;
                    }

                    if (!dict.ContainsKey(dbKey))
                    {
                        dict.Add(dbKey, new List<Type>());
                    }

                    dict[dbKey].Add(type);
                }
            }

            return dict;
        }

        public void CreateDatabase(string name, string path)
        {
            // name must be a key returned by GetDBTypesOfNamespace. A key that is not there makes
            // the dictionary indexer throw KeyNotFoundException.
            PocoDataProvider pdp = null;
            IDataContext dataContext = null;
            string[] sqlStatements = null;

            // Entities are always read from miriDor.Model.Entities, whatever name is given.
            Dictionary<string, List<Type>> dbEntitites = GetDBTypesOfNamespace("miriDor.Model.Entities"); 
            
            
            // A new file is created empty and closed before the SQLite provider opens it, so there
            // is nothing to drop.
            if (!File.Exists(path))
            {
                var createStream = File.Create(path);
                createStream.Flush();
                createStream.Close();

                pdp = new miriDor.Model.DataProvider.PocoDataProvider(new SQLiteFileConnectionProvider(path));
                dataContext = pdp.CreateDataContext(false, "velveto");
                //Newly created, do nothing

            }
            else
            {
                pdp = new miriDor.Model.DataProvider.PocoDataProvider(new SQLiteFileConnectionProvider(path));
                dataContext = pdp.CreateDataContext(false, "velveto");
                //Exists, delete current entries

                FileInfo info = new FileInfo(path);

                //For now we do 35kb minimum
                if (info.Length > 35000)
                {
                    File.Copy(path, path.Replace(".db3", "_" + DateTime.Now.Ticks +".backup"));
                }

                // Every entity of the chosen group is dropped before recreation. Each failure is
                // logged and the loop continues.
                sqlStatements = GetTableDropSQL(dbEntitites[name].ToArray());

                foreach (string sql in sqlStatements)
                {
                    try
                    {
                        dataContext.Execute(sql);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWithException("Error with DB Statement: " + sql, ex, LogLevel.enduser, Severity.error);
                    }
                }
            }

            //Create New Database
            sqlStatements = GetTableSQL(dbEntitites[name].ToArray());

            foreach (string sql in sqlStatements)
            {
                try
                {
                    dataContext.Execute(sql);
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error with DB Statement: " + sql, ex, LogLevel.enduser, Severity.error);
                }
            }
        }

        public void InitializeData(UserParameters param)
        {
            // The only initial data written is the user locale, "en-US".
            param["user.locale"] = "en-US";
        }
    }
}
