namespace miriDor.Settings
{
    /// <summary>
    /// Names the script functions the host calls in the embedded page.
    /// </summary>
    public enum JavascriptHook
    {
        /// <summary>
        /// Renders notification when in passive notification window.
        /// </summary>
        RenderNotification = 1,


        /// <summary>
        /// Renders notification in velveto main window.
        /// </summary>
        RenderNotificationAsync = 2,

        /// <summary>
        /// Shows form in detail view
        /// </summary>
        RenderSettingsView = 3,

        /// <summary>
        /// These hooks have no description; their numbering continues in order from 4 to 8.
        /// </summary>
        RenderSettingsContainer = 4,
        SaveSettings = 5,
        RenderSidebarElement = 6,
        CreateRibbons = 7,
        CreateUserComment = 8
    }
}
