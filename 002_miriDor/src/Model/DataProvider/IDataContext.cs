using NPoco;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using miriDor.Model.Entities;
using miriDor.Model.EntityCore;

namespace miriDor.Model.DataProvider
{
    /// <summary>
    /// The context is disposable and should be disposed after use, so its connection is released.
    /// </summary>
    internal interface IDataContext : IDisposable
    {
        /// <summary>
        /// This flag can be changed on an existing context, separately from the noEvents choice
        /// made when the context is created.
        /// </summary>
        bool SkipApiEventHandler { get; set; }


        #region fetch

        /// <summary>
        /// The lambda is a filter over T, for example x =&gt; x.Id == 5.
        /// </summary>
        List<T> Fetch<T>(Expression<Func<T, bool>> propertyExpr) where T : Entity;

        /// <summary>
        /// Each SearchParameter becomes one selection condition.
        /// </summary>
        List<T> Fetch<T>(SearchParameter[] selectionParameters) where T : Entity;

        /// <summary>
        /// Fetches all content from database.
        /// </summary>
        /// <typeparam name="T">SQLLite Entity type.</typeparam>
        /// <returns>List and count content from Database.</returns>
        List<T> Fetch<T>() where T : Entity;

        /// <summary>
        /// Returns a list of records based on the supplied SQL statement and arguments
        /// </summary>
        /// <typeparam name="T">Entity type.</typeparam>
        /// <param name="sql">SQL statement (can be null or empty string if you want all records)</param>
        /// <param name="args">Any arguments to embedded parameters in the SQL</param>
        /// <returns>A List of POCO's representing the records</returns>
        List<T> Fetch<T>(string sql, params object[] args);

        #endregion


        #region query

        /// <summary>
        /// Queries database about entities.
        /// </summary>
        /// <typeparam name="T">SQLLite Entity type.</typeparam>
        /// <returns>List by using lazy init.</returns>
        IEnumerable<T> Query<T>() where T : Entity;

        /// <summary>
        /// Queries database about entities.
        /// </summary>
        /// <typeparam name="T">SQLLite Entity type.</typeparam>
        /// <param name="sql">SQL Statement.</param>
        /// <param name="args">Arguments.</param>
        /// <returns>List by using lazy init.</returns>
        IEnumerable<T> Query<T>(string sql, params object[] args) where T : Entity;

        #endregion


        #region page 

        /// <summary>
        /// Pages entities.
        /// </summary>
        /// <typeparam name="T">SQLLite Entity type.</typeparam>
        /// <param name="page">Start of paging. </param>
        /// <param name="itemsPerPage">Items per page.</param>
        /// <returns>Paged entites.</returns>
        PageEntity Page<T>(long page, long itemsPerPage = 30) where T : Entity;

        /// <summary>
        /// Pages entities.
        /// </summary>
        /// <typeparam name="T">SQLLite Entity type.</typeparam>
        /// <param name="page">Start of paging. </param>
        /// <param name="itemsPerPage">Items per page.</param>
        /// <param name="sql">SQL Statement.</param>
        /// <param name="args">Arguments.</param>
        /// <returns>Paged entites.</returns>
        PageEntity Page<T>(long page, long itemsPerPage, string sql, params object[] args) where T : Entity;

        /// <summary>
        /// Pages over the property picked by the lambda, with 30 rows per page by default.
        /// </summary>
        PageEntity Page<T>(Expression<Func<T, object>> propertyExpr, long page, long itemsPerPage = 30) where T : Entity;

        /// <summary>
        /// Returns next page.
        /// </summary>
        /// <typeparam name="T">Entity type.</typeparam>
        /// <param name="currentPage">Current page.</param>
        /// <returns>Next page, otherwise null.</returns>
        PageEntity NextPage<T>(PageEntity currentPage) where T : Entity;

        /// <summary>
        /// Jumps to a given page, reusing the settings of currentPage.
        /// </summary>
        PageEntity Page<T>(PageEntity currentPage, long page) where T : Entity;

        /// <summary>
        /// Returns previous page.
        /// </summary>
        /// <typeparam name="T">Entity type.</typeparam>
        /// <param name="currentPage">Current page.</param>
        /// <returns>Previous page, otherwise null.</returns>
        PageEntity PreviousPage<T>(PageEntity currentPage) where T : Entity;
        #endregion

        #region exists

        /// <summary>
        /// Returns true if a record with a primary key exists.
        /// </summary>
        /// <typeparam name="T">SQLLite Entity type.</typeparam>
        /// <param name="primaryKey">Primary key ID for Entity.</param>
        /// <returns>True if primary key exits, otherwise false.</returns>
        bool Exists<T>(object primaryKey) where T : Entity;
        #endregion


        #region count

        /// <summary>
        /// Counts every row of T.
        /// </summary>
        long Count<T>() where T : Entity;
        #endregion


        #region single

        /// <summary>
        /// Single takes a primary key, while SingleOrDefault covers a key that may be missing.
        /// </summary>
        T Single<T>(object primaryKey) where T : Entity;

        T SingleOrDefault<T>(object primaryKey) where T : Entity;

        /// <summary>
        /// The SQL overloads take positional arguments for the embedded parameters.
        /// </summary>
        T Single<T>(string sql, params object[] args) where T : Entity;

        T SingleOrDefault<T>(string sql, params object[] args) where T : Entity;


        #endregion


        #region first

        /// <summary>
        /// First, unlike Single, takes the first of several matching rows.
        /// </summary>
        T First<T>(string sql, params object[] args) where T : Entity;

        T FirstOrDefault<T>(string sql, params object[] args) where T : Entity;

        #endregion


        #region insert

        /// <summary>
        /// Inserts entity.
        /// </summary>
        /// <param name="entity">Entity to insert.</param>
        object Insert(Entity entity);
        #endregion


        #region update

        /// <summary>
        /// Returns the number of rows changed, so 0 means nothing was written.
        /// </summary>
        int Update<T>(T entity) where T : Entity;

        /// <summary>
        /// Takes the previous state of the entity as well as the new one.
        /// </summary>
        int Update<T>(T oldEntity, T entity) where T : Entity;

        /// <summary>
        /// Updates client.
        /// </summary>
        /// <typeparam name="T">Entity type.</typeparam>
        /// <param name="entity">Entity to update.</param>
        /// <param name="columns">Columns to modify.</param>
        int Update<T>(T entity, IEnumerable<string> columns) where T : Entity;

        #endregion


        #region clear

        /// <summary>
        /// Removes every stored row of T.
        /// </summary>
        void Clear<T>() where T : Entity;
        #endregion


        #region delete

        /// <summary>
        /// Deletes entity from database.
        /// </summary>
        /// <param name="entity">Entity to delete.</param>
        int Delete(Entity entity, bool skipEventHandling = false);

        /// <summary>
        /// Deletes an entity from database.
        /// </summary>
        /// <typeparam name="T">Entity Type.</typeparam>
        /// <param name="entityOrPrimaryKey">Entity to delete.</param>
        int Delete<T>(object entityOrPrimaryKey) where T : Entity;
        #endregion


        #region save

        /// <summary>
        /// Save returns nothing, unlike Insert and Update.
        /// </summary>
        void Save<T>(T entity) where T : Entity;
        #endregion


        #region execute

        /// <summary>
        /// Executes raw SQL Statement.
        /// </summary>
        /// <param name="sql">SQL Statement.</param>
        /// <param name="args">Arguments.</param>
        int Execute(string sql, params object[] args);

        /// <summary>
        /// The first column of the first row is returned as T.
        /// </summary>
        T ExecuteScalar<T>(string sql, params object[] args);
        #endregion




        #region Shared connection

        /// <summary>
        /// Keeps one connection open across several calls until CloseSharedConnection is called, so
        /// the two must be paired.
        /// </summary>
        void OpenSharedConnection();

        void CloseSharedConnection();

        /// <summary>
        /// The returned Transaction is an NPoco type.
        /// </summary>
        ITransaction BeginTransaction();

        #endregion
    }
}
