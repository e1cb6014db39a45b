using System;
using System.Reflection;
using System.Collections.Concurrent;
using miriDor.Event.Annotations;
using miriDor.Controller.API.Authorizations;
using miriDor.Controller.API.Core;

namespace miriDor.Event.Core
{
    /// <summary>
    /// abstract base class for every event. Each event has one EventType, which needs to be specified at construction.
    /// The EventType will be used to determine if rights to fire this event have arised.
    /// Furthermore each event MUST define the event arguments it will pass to the handles on event firing.
    /// By definition these event arguments are incapsulated by simple objects implementing IEventArguments.
    /// An event MUST return a non-null event arguments object, which will be passed to each registered event hander
    /// upon event firing (unless some event handlers returned a false requirement, see Requirements).
    /// </summary>
    public abstract class AbstractEvent
    {
        #region Properties
        /// <summary>
        /// Describes the event argument passed to the event handlers.
        /// </summary>
        public abstract IEventArguments EventArguments { get; set;}

        /// <summary>
        /// Describes the type of the event
        /// </summary>
        public EventType EventType { get; set; }

        /// <summary>
        /// Is this events requirement fullfilled?
        /// </summary>
        public miriDor.Controller.API.Core.Requirement Requirement { get; set; }

        /// <summary>
        /// Set by the EventDispatcher, not for external use!
        /// </summary>
        public bool RequirementFullfilled{get; set;}
        #endregion Properties

        /// <summary>
        /// Constructor setting only the mandatory EventType, for children that "already know" their type. 
        /// </summary>
        public AbstractEvent(EventType type)
        {
            // Requirement defaults to none; CheckFilterable runs once the type is set.
            this.EventType = type;
            this.Requirement = miriDor.Controller.API.Core.Requirement.none;

            CheckFilterable();
        }

        /// <summary>
        /// Default constructor for event children without specified type. The type of the event is
        /// infered by checking for an existing EventForAttribute annotation.
        /// </summary>
        /// <exception cref="EventMetadataException">Will throw an exception if no unique EventForAttribute Instance is found.</exception>
        protected AbstractEvent()
        {
            Type t = GetType();
            Object[] attrs = t.GetCustomAttributes(typeof(EventForAttribute), true);
            // Exactly one EventFor attribute naming exactly one EventType is required. An
            // attribute with an empty Types list passes this check and then fails on the index.
            if (attrs == null || attrs.Length != 1 || ((attrs[0] as EventForAttribute).Types.Length > 1))
            {
                throw new EventMetadataException("Illegal use of AbstractEvent, use ForEvent attribute to clarify relationship with EventType or use non-empty constructor!");
            }
            else
            {
                this.EventType = ((attrs[0] as EventForAttribute).Types[0]);
            }

            CheckFilterable();
        }

        /// <summary>
        /// Checks if all rules for events that may use authorizations with filters are respected
        /// </summary>
        /// <exception cref="EventMetadataException">Will throw an exception if violating IFilterResolver requirement.</exception>
        public void CheckFilterable()
        {
            // Events whose authorization supports filters must implement
            // IAuthorizationFilterResolver, or construction fails.
            if (EventType.NeedsAuthorization())
            {
                var auth = EventType.GetAuthorization();
                if (auth.SupportsFilter)
                {
                    if (!(this is IAuthorizationFilterResolver))
                    {
                        throw new EventMetadataException("Illegal use of AbstractEvent, you must inherit IFilterResolver if you want to process event for an event type which supports filters!");
                    }
                }
            }       
        }
    }
}
