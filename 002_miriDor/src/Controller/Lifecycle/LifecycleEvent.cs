namespace miriDor.Controller.Lifecycle
{
    /// <summary>
    /// The points in the add-in's life a lifecycle strategy is built for.
    /// </summary>
    enum LifecycleEvent
    {
        PostInstall,
        Boot,
        Connect,
        Resume
    }
}
