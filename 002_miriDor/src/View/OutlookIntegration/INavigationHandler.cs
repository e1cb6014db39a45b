namespace miriDor.View.OutlookIntegration
{
    /// <summary>
    /// Interface for velveto AddIn, used in to communicate with the outlook start page.
    /// </summary>
    public interface INavigationHandler
    {
        /// <summary>
        /// Called, if the Outlook Navigation changes from channel to mail, calendar, task or folders view.
        /// </summary>
        void HandleNavigation();

        /// <summary>
        /// Called by velveto Outlook Add-in to test, if the velveto view is visible.
        /// </summary>
        bool IsVelvetoVisible();

        /// <summary>
        /// Should be called first to detect whether the navigation pane in outlook is collapsed
        /// </summary>
        /// <returns>true if the navigation pane is collapsed.</returns>
        bool IsNavigationPaneCollapsed();

        /// <summary>
        /// Call this when Outlook shuts down.
        /// </summary>
        void Shutdown();

        /// <summary>
        /// Sets the counter to the given value.
        /// </summary>
        void UpdateCounter(int newValue);
    }
}
