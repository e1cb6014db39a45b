/*
 * Contract for registering handlers per EventType, raising events, and removing handlers through a
 * RemoveHandler delegate. When registering, the Requirement defaults to Requirement.none.
 */
using miriDor.Controller.API.Core;
namespace miriDor.Event.Core
{
    internal interface IEventPublisher
    {
        void RegisterEvent(EventType type, IEventHandler reg, Requirement req = Requirement.none);

        void RaiseEvent(AbstractEvent evt);

        void RemoveHandler(RemoveHandler h);
    }
}
