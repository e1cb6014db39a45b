namespace miriDor.Utilities.Logging
{
    /// <summary>
    /// Describes severity of an occured event or log message.
    /// Inversed log levels! (4 to 1)
    /// </summary>
    internal enum Severity
    {
        none = 0,

        /// <summary>
        /// A lower number means more severe; for example, error is 1 and success is 4.
        /// </summary>
        error = 1,

        warning = 2,

        info = 3,

        success = 4
    }
}
