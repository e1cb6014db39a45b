namespace miriDor.Model.DataProvider
{
    class SQLiteFileConnectionProvider : IConnectionProvider
    {
        string databasePath = null;

        public SQLiteFileConnectionProvider(string databasePath)
        {
            this.databasePath = databasePath;
        }

        /// <summary>
        /// Connectionstring for SQLite
        /// </summary>
        /// <returns>Database Connectionstring</returns>
        public string GetConnectionName()
        {
            // FailIfMissing makes opening fail when the file is absent instead of creating an
            // empty database.
            return "Data Source="+databasePath+";FailIfMissing=True";
        }

        /// <summary>
        /// Provider Name for ADO.Net SQLite
        /// </summary>
        public string GetProviderName()
        {
            return "System.Data.SQLite";
        }
    }
}
