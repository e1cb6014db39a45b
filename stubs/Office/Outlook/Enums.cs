// Stand-in for the Outlook object model (Microsoft.Office.Interop.Outlook): the enums used, with
// Outlook's names and values.
namespace Microsoft.Office.Interop.Outlook
{
    public enum OlBodyFormat
    {
        olFormatUnspecified = 0,
        olFormatPlain = 1,
        olFormatHTML = 2,
        olFormatRichText = 3
    }

    public enum OlAttachmentType
    {
        olByValue = 1,
        olByReference = 4,
        olEmbeddeditem = 5,
        olOLE = 6
    }

    public enum OlItemType
    {
        olMailItem = 0,
        olAppointmentItem = 1,
        olContactItem = 2,
        olTaskItem = 3,
        olJournalItem = 4,
        olNoteItem = 5,
        olPostItem = 6
    }

    public enum OlSensitivity
    {
        olNormal = 0,
        olPersonal = 1,
        olPrivate = 2,
        olConfidential = 3
    }

    public enum OlImportance
    {
        olImportanceLow = 0,
        olImportanceNormal = 1,
        olImportanceHigh = 2
    }

    public enum OlResponseStatus
    {
        olResponseNone = 0,
        olResponseOrganized = 1,
        olResponseTentative = 2,
        olResponseAccepted = 3,
        olResponseDeclined = 4,
        olResponseNotResponded = 5
    }

    public enum OlMeetingStatus
    {
        olNonMeeting = 0,
        olMeeting = 1,
        olMeetingReceived = 3,
        olMeetingCanceled = 5
    }

    public enum OlTaskStatus
    {
        olTaskNotStarted = 0,
        olTaskInProgress = 1,
        olTaskComplete = 2,
        olTaskWaiting = 3,
        olTaskDeferred = 4
    }

    public enum OlUserPropertyType
    {
        olText = 1,
        olNumber = 3,
        olDateTime = 5,
        olYesNo = 6,
        olInteger = 20
    }

    /// <summary>
    /// Only these eleven of Outlook's object classes are defined; others such as olNote or olPost
    /// have no member here, so such a value shows as a bare number.
    /// </summary>
    public enum OlObjectClass
    {
        olAppointment = 26,
        olContact = 40,
        olMail = 43,
        olTask = 48,
        olMeetingRequest = 53,
        olMeetingCancellation = 54,
        olMeetingResponseNegative = 55,
        olMeetingResponsePositive = 56,
        olMeetingResponseTentative = 57,
        olSelection = 74,
        olAttachmentSelection = 169
    }

    public enum OlNavigationModuleType
    {
        olModuleMail = 0,
        olModuleCalendar = 1,
        olModuleContacts = 2,
        olModuleTasks = 3,
        olModuleJournal = 4,
        olModuleNotes = 5
    }

    public enum OlExchangeConnectionMode
    {
        olNoExchange = 0,
        olOffline = 100,
        olCachedOffline = 200,
        olDisconnected = 300,
        olCachedDisconnected = 400,
        olCachedConnectedHeaders = 500,
        olCachedConnectedDrizzle = 600,
        olCachedConnectedFull = 700,
        olOnline = 800
    }

    public enum OlPane
    {
        olOutlookBar = 1,
        olFolderList = 2,
        olPreview = 3,
        olNavigationPane = 4,
        olToDoBar = 5
    }

    public enum OlDefaultFolders
    {
        olFolderDeletedItems = 3,
        olFolderOutbox = 4,
        olFolderSentMail = 5,
        olFolderInbox = 6,
        olFolderCalendar = 9,
        olFolderContacts = 10,
        olFolderJournal = 11,
        olFolderNotes = 12,
        olFolderTasks = 13,
        olFolderDrafts = 16
    }

    public enum OlInspectorClose
    {
        olSave = 0,
        olDiscard = 1,
        olPromptForSave = 2
    }
}
