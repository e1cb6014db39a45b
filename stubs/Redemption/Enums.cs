// Stand-in for Redemption (Interop.Redemption): the enums the add-in uses, with Redemption's names and
// the numbers of the MAPI / Outlook constants they mirror (several are stored in the add-in's
// databases as integers).
namespace Redemption
{
    public enum rdoItemType
    {
        olMailItem = 0,
        olAppointmentItem = 1,
        olContactItem = 2,
        olTaskItem = 3,
        olJournalItem = 4,
        olNoteItem = 5,
        olPostItem = 6
    }

    /// <summary>
    /// Only part of Redemption's folder list is declared here. Redemption also names other default
    /// folders, such as junk mail (23); cast to this enum, such a number is kept but has no name.
    /// </summary>
    public enum rdoDefaultFolders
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

    public enum rdoAccountType
    {
        atPOP3 = 0,
        atIMAP = 1,
        atHTTP = 2,
        atLDAP = 3,
        atExchange = 4,
        atMAPI = 5,
        atEAS = 6
    }

    public enum rdoUserPropertyType
    {
        olText = 1,
        olNumber = 3,
        olDateTime = 5,
        olYesNo = 6,
        olInteger = 20
    }

    public enum redDeleteFlags
    {
        dfSoftDelete = 0,
        dfMoveToDeletedItems = 1,
        dfHardDelete = 2
    }

    public enum rdoBodyFormat
    {
        olFormatUnspecified = 0,
        olFormatPlain = 1,
        olFormatHTML = 2,
        olFormatRichText = 3
    }

    public enum rdoSensitivity
    {
        olNormal = 0,
        olPersonal = 1,
        olPrivate = 2,
        olConfidential = 3
    }

    public enum rdoMeetingStatus
    {
        olNonMeeting = 0,
        olMeeting = 1,
        olMeetingReceived = 3,
        olMeetingCanceled = 5
    }

    public enum rdoTaskStatus
    {
        olTaskNotStarted = 0,
        olTaskInProgress = 1,
        olTaskComplete = 2,
        olTaskWaiting = 3,
        olTaskDeferred = 4
    }

    public enum rdoAttachmentType
    {
        olByValue = 1,
        olByReference = 4,
        olEmbeddedItem = 5,
        olOLE = 6
    }

    /// <summary>Values of PidLidFileUnderId (how a contact is filed).</summary>
    public enum rdoFileUnderId
    {
        fuNone = 0,
        fuDisplayName = 0x3001,
        fuFirstName = 0x3A06,
        fuLastFirstMiddle = 0x8017,
        fuLastFirstMiddleSuffix = 0x8038,
        fuCompany = 0x8037,
        fuLastFirstMiddleCompany = 0x8036,
        fuCompanyLastFirstMiddle = 0x8035
    }

    public enum rdoGender
    {
        olUnspecified = 0,
        olFemale = 1,
        olMale = 2
    }

    public enum rdoMailingAddress
    {
        olNone = 0,
        olHome = 1,
        olBusiness = 2,
        olOther = 3
    }

    /// <summary>
    /// Only AND, property and exists restrictions are declared. Redemption, following MAPI, also
    /// has OR (1), NOT (2), content (3) and further kinds.
    /// </summary>
    public enum RestrictionKind
    {
        RES_AND = 0,
        RES_PROPERTY = 4,
        RES_EXIST = 8
    }

    public enum PropsRelop
    {
        RELOP_LT = 0,
        RELOP_LE = 1,
        RELOP_GT = 2,
        RELOP_GE = 3,
        RELOP_EQ = 4,
        RELOP_NE = 5
    }

    /// <summary>MAPI property tags (id in the high word, type in the low word).</summary>
    public enum MAPITags
    {
        PR_PARENT_ENTRYID = 0x0E090102,
        PR_ATTACH_NUM = 0x0E210003,
        PR_RECORD_KEY = 0x0FF90102,
        PR_STORE_ENTRYID = 0x0FFB0102,
        PR_ENTRYID = 0x0FFF0102,
        PR_CREATION_TIME = 0x30070040,
        PR_LAST_MODIFICATION_TIME = 0x30080040,
        /// <summary>Change number of the item (PidTagChangeNumber): grows with every save.</summary>
        PR_FtCn = 0x67A40014
    }
}
