/*
 * Supplies the queue that CommandManager creates when no existing queue claims a command; both
 * branches return a new APICommandQueue.
 */
using miriDor.Model.Entities;

namespace miriDor.Controller.API.Commands
{
    class CommandQueueFactory
    {
        public CommandQueue CreateQueue(Command cmd)
        {
            if (cmd.GetType() == typeof(OutlookAPICommand))
            {
                return new APICommandQueue();
            }
            return new APICommandQueue();
        }
    }
}
