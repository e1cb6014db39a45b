/*
 * Exposes 'complete' and 'retry' to JavaScript for the command object the call is made on.
 */
using System;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Core;
using miriDor.Controller.API.Core.Handler;
using miriDor.Model.Entities;
using miriDor.Utilities;
using miriDor.Settings;

namespace miriDor.Controller.API.EntityHandler
{
    [JavascriptObjectName("command")]
    class CommandEntityHandler : JavascriptEntityHandler<Command>
    {
        [JavascriptMethod("complete", MethodExecution.Synchronized)]
        public void Complete()
        {
            var cmd = this.GetCallerObject();
            cmd.status = CommandStatus.Completed;
            // The Completed status is set before Delete is called on the command.
            cmd.Delete();
        }


        [JavascriptMethod("retry", MethodExecution.Synchronized)]
        public void Retry(int minutes)
        {
            var cmd = this.GetCallerObject();
            // Retry marks the command as Error and schedules its next run the given number of
            // minutes from local now; e.g. 15 gives now plus 15 min.
            cmd.status = CommandStatus.Error;
            cmd.NextExecution = DateTime.Now.AddMinutes(minutes);
        }
    }
}
