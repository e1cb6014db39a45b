/*
 * Delegate passed to IEventPublisher.RemoveHandler that takes one IEventHandler and returns a
 * bool.
 */
namespace miriDor.Event.Core
{
    public delegate bool RemoveHandler(IEventHandler handler);
}
