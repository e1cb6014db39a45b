namespace miriDor.Settings
{
    /// <summary>
    /// Inverted log levels!
    /// </summary>
    public enum AlertType
    {
        Alert_Unknown = 0,
        /// <summary>
        /// A lower number means more severe, the same order as Severity.
        /// </summary>
        error = 1,
        warning = 2,
        info = 3,
        success = 4
    }
}
