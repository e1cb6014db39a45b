namespace miriDor.Controller.ApplicationState
{
    /// <summary>
    /// The application states a StateManager can be asked about.
    /// </summary>
    enum State
    {
        ChromiumDocumentLoaded,
        DevModeActive,
        InternetConnected,
        Registered,
        VelvetoModeActive
    }
}
