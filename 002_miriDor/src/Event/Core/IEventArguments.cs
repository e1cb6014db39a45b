/*
 * Contract for objects that expose their event arguments as an object array.
 */
namespace miriDor.Event.Core
{
    public interface IEventArguments
    {
        object[] GetArguments();
    }
}
