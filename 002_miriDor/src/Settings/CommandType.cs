namespace miriDor.Settings
{
    /// <summary>
    /// Type of Command
    /// </summary>
    public enum CommandType
    {
        /// <summary>
        /// Used for CRUD (Create, read, update, delete) operations from server.
        /// </summary>
        api = 1,

        /// <summary>
        /// Used to trigger reauthentication with oauth token
        /// </summary>
        oAuth = 2
    }
}
