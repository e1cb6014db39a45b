namespace miriDor.Model.DataProvider
{
    /// <summary>
    /// Supplies the connection name and the provider name for a data connection.
    /// </summary>
    public interface IConnectionProvider
    {
        /// <summary>
        /// Returns connection name.
        /// </summary>
        /// <returns>Connection name.</returns>
        string GetConnectionName();


        string GetProviderName();
    }
}
