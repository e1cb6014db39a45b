using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using miriDor.Model.DataProvider;
using miriDor.Settings;

namespace velveto.Tests.AddIn
{
    /// <summary>
    /// The add-in's databases opened by its own classes, in the test domain: its Tests.dll.config
    /// registers the SQLite provider (read when the assembly loads, see SqliteProvider). Under Mono,
    /// SQLite used from several AppDomains ends the test host, so no other domain opens them.
    /// </summary>
    public class AddInData
    {
        /// <summary>Stores user parameters as the add-in does (UserParameters over the main database).</summary>
        public bool SetParameters(string mainDatabase, Dictionary<string, string> values)
        {
            var parameters = new UserParameters(new PocoDataProvider(new SQLiteFileConnectionProvider(mainDatabase)));
            foreach (var value in values)
                parameters[value.Key] = value.Value;
            return true;
        }

        /// <summary>The rows of a query, each column as text.</summary>
        public List<Dictionary<string, string>> Query(string database, string sql)
        {
            var rows = new List<Dictionary<string, string>>();
            using (DbConnection connection = DbProviderFactories.GetFactory("System.Data.SQLite").CreateConnection())
            {
                connection.ConnectionString = "Data Source=" + database + ";FailIfMissing=True";
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    using (DbDataReader reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            var row = new Dictionary<string, string>();
                            for (int i = 0; i < reader.FieldCount; i++)
                                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i));
                            rows.Add(row);
                        }
                }
            }
            return rows;
        }
    }
}
