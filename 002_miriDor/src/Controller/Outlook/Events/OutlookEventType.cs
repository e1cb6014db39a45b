namespace miriDor.Controller.Outlook.Events
{
    /// <summary>
    /// What happened to the Outlook object.
    /// </summary>
    enum OutlookEventType
    {
        Create,
        Update,
        Delete
    }
}
