namespace miriDor.Model.DataProvider
{
    internal interface IDataProvider
    {
        /// <summary>
        /// By default events are raised and the namespace is "velveto"; pass noEvents as true to
        /// suppress events.
        /// </summary>
        IDataContext CreateDataContext(bool noEvents = false, string appNamespace = "velveto");
    }
}
