/*
 * Passes an event's own argument array to the JavaScript callback without reshaping it.
 */
using miriDor.Event.Core;

namespace miriDor.Controller.API.Core.Event
{
    class SimpleArgumentMapper : IEventArgumentMapper
    {
        public object[] MapEventArgs(miriDor.Event.Core.IEventArguments args)
        {
            return args.GetArguments();
        }
    }
}
