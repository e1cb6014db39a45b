using miriDor.Controller.API.Entities;
using miriDor.Event.Core;
using miriDor.Event.Annotations;
using miriDor.Settings;

namespace miriDor.Controller.API.Events
{
    /// <summary>
    /// Represents an Event that is created when a OAuth session was completed successfully
    /// </summary>
    [EventFor(EventType.OAuthSuccessful)]
    class OAuthSuccessEvent : AppEvent
    {
        #region Properties

        public override IEventArguments EventArguments { set; get; }

        #endregion

        #region Constructor

        /// <summary>
        /// Creates an instance of the current event for the given app
        /// </summary>
        /// <param name="appNamespace">The target app</param>
        public OAuthSuccessEvent(string appNamespace) : base(appNamespace, EventType.OAuthSuccessful)
        {
            // The event carries no arguments. Through AppEvent it reaches only handlers in the
            // target app's namespace, and a blank namespace throws.
            EventArguments = new SimpleEventArguments();
        }

        #endregion
    }
}
