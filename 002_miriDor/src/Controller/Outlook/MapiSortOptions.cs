namespace miriDor.Controller.Outlook
{
    /// <summary>
    /// Store Sort options for connected outlook account.
    /// </summary>
    internal class MapiSortOptions
    {
        /// <summary>
        /// Typed as object and passed through without interpretation.
        /// </summary>
        public object SortParams { get; set; }

        public object SortOrder { get; set; }
    }
}
