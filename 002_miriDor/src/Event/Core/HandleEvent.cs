/*
 * Delegate signature for callbacks that receive an AbstractEvent.
 */
namespace miriDor.Event.Core
{
    public delegate void HandleEvent(AbstractEvent evt);
}
