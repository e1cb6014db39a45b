namespace miriDor.Utilities.Logging
{
    /// <summary>
    /// Values are sparse, 0, 3 and 9, so compare them by order rather than by assuming the values
    /// are consecutive.
    /// </summary>
    internal enum LogLevel
    {
        /// <summary>
        /// Used for detailed log messages
        /// </summary>
        verbose = 0,

        /// <summary>
        /// Used for development informations - for velveto support
        /// </summary>
        developer = 3,

        /// <summary>
        /// Used for 5WH messages - for endusers
        /// </summary>
        enduser = 9
    }
}
