/*
 * Contract for event receivers; its method matches the HandleEvent delegate signature.
 */
namespace miriDor.Event.Core
{
    public interface IEventHandler
    {
        void HandleEvent(AbstractEvent evt);
    }
}
