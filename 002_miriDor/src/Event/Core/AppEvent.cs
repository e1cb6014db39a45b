using System;
using miriDor.Controller.API.Authorizations;

namespace miriDor.Event.Core
{
    /// <summary>
    /// Represents a event that target a specific app
    /// </summary>
    abstract class AppEvent : AbstractEvent, IAuthorizationFilterResolver
    {
        #region Fields

        private string targetNamespace;

        #endregion

        #region Constructor

        /// <summary>
        /// Creates an instance of the current event and 
        /// initializes it with the given app namespace
        /// </summary>
        /// <param name="appNamespace">The target app</param>
        /// <param name="type">Event type</param>
        public AppEvent(string appNamespace, EventType type) : base(type)
        {
            // Null, empty and whitespace-only namespaces are all rejected. This keeps
            // targetNamespace non-null for IsResponsible.
            if (string.IsNullOrWhiteSpace(appNamespace))
            {
                throw new ArgumentNullException();
            }
            targetNamespace = appNamespace;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Checks if the given handler is in the same namespace as this event
        /// </summary>
        /// <param name="handler">The api handler</param>
        /// <param name="filter">The additional filter criteria</param>
        /// <returns></returns>
        public bool IsResponsible(Authorizable handler, string filter)
        {
            // The filter is ignored. The comparison is ordinal and case-sensitive, and a null
            // handler namespace gives false.
            return targetNamespace.Equals(handler.GetNamespace());
        }

        #endregion
    }
}
