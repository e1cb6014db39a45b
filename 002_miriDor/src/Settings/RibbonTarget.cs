namespace miriDor.Settings
{
    /// <summary>
    /// NotSupported is 0, so a target that was never set counts as unsupported.
    /// </summary>
    public enum RibbonTarget
    {
        /// <summary>
        /// Used if current context is not supported by velveto ribbons.
        /// </summary>
        NotSupported = 0,

        Default = 0,

        /// <summary>
        /// Inspector of a Appointment, Contact, Mail, Meeting response, Task has been opened
        /// </summary>
        Explorer = 1,

        /// <summary>
        /// An inline response to a mail or meeting has been opened
        /// </summary>
        ExplorerInlineResponse = 2,

        /// <summary>
        /// Appointment, Contact and Task are the inspector targets for those item kinds.
        /// </summary>
        Appointment = 3,


        Contact = 4,


        Task = 5,

        /// <summary>
        /// Ready-only mail has been opened
        /// </summary>
        MailRead = 6,

        /// <summary>
        /// Writable mail (forward or response) has been opened
        /// </summary>
        MailCompose = 7,

        /// <summary>
        /// Writable meeting request
        /// </summary>
        MeetingRequestRead = 8,

        /// <summary>
        /// Writable meeting
        /// </summary>
        MeetingRequestCompose = 9,

        /// <summary>
        /// Writable meeting response
        /// </summary>
        MeetingResponseCompose = 10,

        /// <summary>
        /// New time has been suggested in a meeting response, Meeting response conents not editable, only counter proposal
        /// </summary>
        MeetingResponseCounterProposal = 11,

        /// <summary>
        /// Meeting response is read only
        /// </summary>
        MeetingResponseRead = 12,

        /// <summary>
        /// Command Bar for Attachment preview in Outlook 2013.
        /// </summary>
        AttachmentSelection = 13
    }
}
