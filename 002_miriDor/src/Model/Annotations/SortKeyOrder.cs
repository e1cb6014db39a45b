namespace miriDor.Model.Annotations
{
    /// <summary>
    /// Specifies order of Entities.
    /// </summary>
    public enum SortKeyOrder
    {
        /// <summary>
        /// Default value.
        /// Specifies order "first value to last value".
        /// A-Z, 1-9, min-max
        /// </summary>
        Ascending = 1,

        /// <summary>
        /// Specifies order "last value to first value".
        /// Z-A, 9-1, max-min
        /// </summary>
        Descending = 2
    }
}
