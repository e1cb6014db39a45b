/*
 * Exposes complete to JavaScript on a shutdown event argument. The call takes the argument object
 * from GetCallerObject and counts one completion on it, which IsFinished compares with the handler
 * count.
 */
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Core.Handler;
using miriDor.Controller.API.Entities;
using miriDor.Controller.API.Events;
using miriDor.Controller.Events;
using miriDor.Event;
using miriDor.Event.Core;
using miriDor.Model.Entities;
using miriDor.Utilities.Logging;

namespace miriDor.Controller.API.EntityHandler
{
    class OutlookShutdownEntityHandler : JavascriptObjectHandler<OutlookShutdownEventArgs>
    {
        [JavascriptMethod("complete", MethodExecution.Synchronized)]
        public void Complete() 
        {
            OutlookShutdownEventArgs args = GetCallerObject();
            args.Complete();
        }
    }
}
