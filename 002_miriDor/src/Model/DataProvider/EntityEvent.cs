/*
 * Wraps entity change arguments as an event whose type follows the change kind: created, changed
 * or deleted.
 */
using miriDor.Controller.API.Authorizations;
using miriDor.Event.Annotations;
using miriDor.Event.Core;
using miriDor.Model.EntityCore;
using miriDor.Settings;

namespace miriDor.Model.DataProvider
{
    [EventFor(EventType.EntityChanged, EventType.EntityCreated, EventType.EntityDeleted)]
    class EntityEvent : AbstractEvent, IAuthorizationFilterResolver
    {
        public override IEventArguments EventArguments { get; set; }

        /// <summary>
        /// The type is computed in a static helper because it has to be passed to the base
        /// constructor before the constructor body runs.
        /// </summary>
        public EntityEvent(EntityEventArguments args) : base(GetEventTypeForEntityEvent(args))
        {
            EventArguments = args;
        }

        private static EventType GetEventTypeForEntityEvent(EntityEventArguments args)
        {
            switch (args.ChangeType)
            {
                case ChangeType.New:
                    return EventType.EntityCreated;
                case ChangeType.Change:
                    return EventType.EntityChanged;
                case ChangeType.Delete:
                    return EventType.EntityDeleted;
            }
            // Any change type outside these three cases yields the enum's default value.
            return default(EventType);
        }

        public bool IsResponsible(Authorizable handler, string filter)
        {
            // Returns true for any handler and filter string, and the filter is never read.
            return true;
        }
    }
}
