/*
 * Keeps a list of handler registrations for each event type and delivers raised events to them.
 * RegisterEvent adds a handler at most once per type, together with a requirement. RaiseEvent
 * walks a copy of that type's list. For types that need authorization, it delivers only to
 * Authorizable handlers whose authorization matches by name and mode, and by filter when both
 * sides support one. Before each handler is called, the event is given that registration's
 * requirement. Each type's list is used as its own lock.
 */
using System.Collections.Generic;
using System.Linq;

using miriDor.Controller.API.Authorizations;
using miriDor.Controller.API.Core;

namespace miriDor.Event.Core
{
    internal class EventPublisher : IEventPublisher
    {
        Dictionary<EventType, List<EventRegistration>> eventHandlers;

        public EventPublisher()
        {
            eventHandlers = new Dictionary<EventType, List<EventRegistration>>();
        }

        public void RaiseEvent(AbstractEvent evt)
        {
            // If no handler has ever been registered for this type, the event is dropped.
            if (!eventHandlers.ContainsKey(evt.EventType)) return;

            bool needsAuthorization = evt.EventType.NeedsAuthorization();
            var auth = evt.EventType.GetAuthorization();
            lock (eventHandlers[evt.EventType])
            {
                // Iterating a copy keeps the loop valid even if a handler, on this thread, changes
                // this list, because the lock is re-entrant.
                foreach (var item in eventHandlers[evt.EventType].ToList())
                {
                    if (needsAuthorization)
                    {
                        // When authorization is needed, handlers that are not Authorizable never
                        // receive the event.
                        if (item.Handler is Authorizable)
                        {
                            Authorizable handler = item.Handler as Authorizable;
                            bool matchingAuthorization = false;
                            
                            foreach(var handlerAuth in handler.GetAuthorizations())
                            {
                                // The loop does not stop at a match, so a later matching entry
                                // overwrites the result and the last one decides.
                                if (handlerAuth.Authorization == auth.Authorization && IsModeAllowed(auth.AuthorizationMode, handlerAuth.AuthorizationMode))
                                {
                                    if (auth.SupportsFilter && handlerAuth.SupportsFilter)
                                    {
                                        matchingAuthorization = (evt as IAuthorizationFilterResolver).IsResponsible(handler, handlerAuth.Filter);
                                    }
                                    else
                                    {
                                        matchingAuthorization = true;
                                    }
                                }
                            }
                            if (matchingAuthorization)
                            {
                                RaiseEvent(evt, item);
                            }
                        }
                    }
                    else
                    {
                        RaiseEvent(evt, item);
                    }
                }
            }
        }

        public void RemoveHandler(RemoveHandler h)
        {
            foreach(var type in eventHandlers.Keys)
            {
                lock (eventHandlers[type])
                {
                    // Removing from the live list while iterating over a copy avoids invalidating
                    // the enumerator.
                    var tempList = new List<EventRegistration>(eventHandlers[type]);
                    foreach (var item in tempList)
                    {
                        if (h(item.Handler))
                            eventHandlers[type].Remove(item);

                    }
                }
            }
        }

        private void RaiseEvent(AbstractEvent evt, EventRegistration reg)
        {
            // The same event object is reused, so Requirement holds whatever the handler currently
            // being called registered with.
            evt.Requirement = reg.Requirement;
            reg.Handler.HandleEvent(evt);
        }

        /// <summary>
        /// A handler with Full accepts any event mode; otherwise the two modes must be equal.
        /// </summary>
        private bool IsModeAllowed(AuthorizationMode eventMode, AuthorizationMode handlerMode)
        {
            if (eventMode == handlerMode) return true;
            if (handlerMode == AuthorizationMode.Full) return true;

            return false;
        }

        public void RegisterEvent(EventType type, IEventHandler handler, Controller.API.Core.Requirement req = Controller.API.Core.Requirement.none)
        {
            if (!eventHandlers.ContainsKey(type))
                eventHandlers[type] = new List<EventRegistration>();

            lock (eventHandlers[type])
            {
                List<EventRegistration> eventHandler = eventHandlers[type];

                // A handler already registered for this type is ignored, and a new req is not
                // applied to it.
                if (!eventHandler.Any(item => item.Handler == handler))
                {
                    eventHandlers[type].Add(new EventRegistration(handler, req));
                }
            }
        }
    }

    /// <summary>
    /// Pairs a handler with the requirement it registered under.
    /// </summary>
    class EventRegistration
    {
        public IEventHandler Handler { get; set; }
        public Controller.API.Core.Requirement Requirement { get; set; }
        
        public EventRegistration(IEventHandler handler, Controller.API.Core.Requirement req)
        {
            Handler = handler;
            Requirement = req;
        }
    }
}
