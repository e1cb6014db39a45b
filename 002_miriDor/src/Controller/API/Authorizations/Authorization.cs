namespace miriDor.Controller.API.Authorizations
{
    /// <summary>
    /// Areas an app can be authorized for (manifest: the lower-case name, see AuthExtensions.XmlName).
    /// The values are stored in the database (appAuthorization.authorization), so they must not change.
    /// </summary>
    public enum Authorization
    {
        Attachments = 0,

        /// <summary>
        /// The filter "*" gives the events of every item, else those of the app's own items.
        /// </summary>
        [SupportsFilter]
        Calendar = 1,

        Categories = 2,

        Contacts = 3,

        /// <summary>
        /// Reserved for the velveto app itself.
        /// </summary>
        CoreApi = 4,

        Files = 5,

        /// <summary>
        /// The filter lists the allowed mail addresses / domains.
        /// </summary>
        [SupportsFilter]
        Mails = 6,

        Notes = 7,

        Notifications = 8,

        /// <summary>
        /// The filter "*" gives the events of every item, else those of the app's own items.
        /// </summary>
        [SupportsFilter]
        Tasks = 9,

        UserProfile = 10
    }
}
