namespace miriDor.Controller.Outlook
{
    /// <summary>
    /// Kind of mail account the add-in works with; its integer value names the lifecycle strategy
    /// (see MainInjectModule). Stored under "user.accountStoreType" by the setup.
    /// </summary>
    enum YclAccountType
    {
        Other = 0,
        Exchange = 1,
        EWS = 2,
        IMAP = 3,
        POP3 = 4,
        Syncable = 5
    }
}
