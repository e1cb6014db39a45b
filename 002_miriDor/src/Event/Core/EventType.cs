/*
 * Lists the event kinds that IEventPublisher.RegisterEvent keys handlers by. The mail, task and
 * appointment entries carry NeedsAuthorization attributes. Each one names its authorization area
 * and read mode, and turns filter support on. The task and appointment entries are also marked
 * RequiredSupported. All values are explicit and start at 1, so a zero value matches no member.
 */
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Authorizations;
using miriDor.Controller.API.Core;

namespace miriDor.Event.Core
{
    public enum EventType
    {
        EntityCreated = 1,

        EntityChanged = 2,

        EntityDeleted = 3,
        
        /// <summary>
        /// NewMail needs read authorization for mails but, unlike the task and appointment entries,
        /// has no RequiredSupported mark.
        /// </summary>
        [NeedsAuthorization(Authorization.Mails, AuthorizationMode.Read, supportsFilter: true)]
        NewMail = 4,

        [RequiredSupported]
        [NeedsAuthorization(Authorization.Tasks, AuthorizationMode.Read, supportsFilter: true)]
        TaskCreated = 5,
        
        [RequiredSupported]
        [NeedsAuthorization(Authorization.Tasks, AuthorizationMode.Read, supportsFilter: true)]
        TaskChanged = 6,
        
        [RequiredSupported]
        [NeedsAuthorization(Authorization.Tasks, AuthorizationMode.Read, supportsFilter: true)]
        TaskDeleted = 7,

        [RequiredSupported]
        [NeedsAuthorization(Authorization.Tasks, AuthorizationMode.Read, supportsFilter: true)]
        TaskCompleted = 8,

        [RequiredSupported]
        [NeedsAuthorization(Authorization.Calendar, AuthorizationMode.Read, supportsFilter: true)]
        AppointmentCreated = 9,
        
        [RequiredSupported]
        [NeedsAuthorization(Authorization.Calendar, AuthorizationMode.Read, supportsFilter: true)]
        AppointmentDeleted = 10,
        
        [RequiredSupported]
        [NeedsAuthorization(Authorization.Calendar, AuthorizationMode.Read, supportsFilter: true)]
        AppointmentResponded = 11,
        
        [RequiredSupported]
        [NeedsAuthorization(Authorization.Calendar, AuthorizationMode.Read, supportsFilter: true)]
        AppointmentChanged = 12,

        InternetConnected = 13,

        VelvetoActivated = 14,

        /// <summary>
        /// Gets triggered if a new Alert got created
        /// </summary>
        AlertCreated = 15,

        /// <summary>
        /// Gets triggered if any value of the Indexer changed.
        /// </summary>
        IndexerStatusUpdate = 16,

        /// <summary>
        /// Raised if the miriDor is loaded
        /// </summary>
        AppLoad = 17,

        OAuthSuccessful = 18,

        LifecycleSync = 19,

        AppInitialized = 20,

        MailSend = 21,

        InspectorClose = 22,



        OutlookShutdown= 23,

        /// <summary>
        /// AppUnload holds the highest value, 24. A new member needs its own explicit number so it
        /// does not collide with an existing one.
        /// </summary>
        AppUnload = 24
    }
}
