namespace miriDor.Controller.API.Core.Mapping
{
    /// <summary>
    /// Keeps .NET objects handed to Javascript under an id, so they come back as the same instance.
    /// </summary>
    internal interface ITrackedObjectRegistry
    {
        /// <summary>
        /// Returns the id of the object, registering it if needed.
        /// </summary>
        string RegisterObject(object o);

        object GetObject(string key);
    }
}
