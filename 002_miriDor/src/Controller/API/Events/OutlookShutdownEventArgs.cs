/*
 * Counts shutdown handlers against their completions: each GetArguments call counts one handler
 * and returns this same object, and each Complete call counts one completion.
 */
using System;
using miriDor.Controller.API.Annotations;
using miriDor.Event.Core;
using miriDor.Model.ApiEntities;
using miriDor.Utilities.Logging;

namespace miriDor.Controller.API.Events
{
    [TrackedObject(false, false)]
    class OutlookShutdownEventArgs : PlainObject, IEventArguments
    {
        public int EventHandlerCount = 0;
        public int CompletedCount = 0;
        public Object[] GetArguments()
        {
            EventHandlerCount++;
            Logger.Log("GetArguments in shutdown - new count: " + EventHandlerCount, LogLevel.enduser, false, Severity.info);
            return new Object[] { this };
        }

        public void Complete()
        {
            CompletedCount++;
            Logger.Log("Complete in shutdown - new count: " + CompletedCount, LogLevel.enduser, false, Severity.info);
        }

        public bool IsFinished()
        {
            // True when the counts match, e.g. 3 handed out and 3 completed. With no calls both
            // counts are 0, so it is already true.
            return (EventHandlerCount == CompletedCount);
        }
    }
}
