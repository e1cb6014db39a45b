/*
 * Runs a unit of work through a fixed template. Execute marks the action as executing, calls
 * Initialize and then DoProcessing, always calls ProcessingCleanUp, and calls DoErrorHandling when
 * processing failed or threw. Exceptions from processing and from error handling are logged rather
 * than rethrown, so callers see them only as a false result. IsAsync is set from
 * AsyncActionAttribute at construction, and only async actions accept ExecuteFinished subscribers,
 * which ActionManager uses to decide after a background run whether to remove the action.
 */
using System;
using Ninject;
using miriDor.Action.Annotations;
using miriDor.Action.Trigger;
using miriDor.Model;
using miriDor.Model.Entities;
using miriDor.Utilities;
using miriDor.Utilities.Logging;
using miriDor.Event;
using miriDor.Model.DataProvider;
using miriDor.Settings;
using Newtonsoft.Json;

namespace miriDor.Action.ActionCore
{
    internal abstract class AbstractAction
    {
        private ExecuteFinishedEventHandler AsyncHandler;

        public AbstractTrigger Trigger
        {
            get; set;
        }

        public bool IsAsync
        {
            get; private set;
        }

        public bool IsExecuting
        {
            get;private set;
        }

        public string Key
        {
            get; set;
        }

        public TriggerManager TriggerManager
        {
            get; set;
        }

        public string ExecutingAppNamespace
        {
            get;
            set;
        }

        /// <summary>
        /// Subscribing on a synchronous action throws NotSupportedException, so only async actions
        /// ever get the finished notification.
        /// </summary>
        public event ExecuteFinishedEventHandler ExecuteFinished
        {
            add
            {
                if (!IsAsync)
                {
                    throw new NotSupportedException("Synchronous actions do not support this event!");
                }
                AsyncHandler += value;
            }

            remove { AsyncHandler -= value; }
        }

        protected AbstractAction( string key )
        {
            Key = key;
            // Fixed once from the concrete type's attribute; the event guard above depends on this
            // value.
            IsAsync = this.HasAttribute<AsyncActionAttribute>();
        }

        public bool Execute()
        {
            bool success = false;
            // Stays true through processing, error handling and the finished event;
            // ActionManager's trigger handler skips an action while this is set, so a trigger
            // firing mid-run does not start a second run.
            IsExecuting = true;
            try
            {
                Initialize();
                success = DoProcessing();
            }
            catch (Exception e)
            {
                Logger.LogWithException("Error: AbsractAction.cs - Error occured while execute(" + Key + ")", e, LogLevel.enduser, Severity.error);
            }
            finally
            {
                ProcessingCleanUp();
            }

            // success is false both when DoProcessing returns false and when Initialize or
            // DoProcessing throws.
            if (!success)
            {
                try
                {
                    DoErrorHandling();
                }
                catch (Exception e)
                {
                    Logger.LogWithException("AbstractAction - do ErrorHandling(): Great Action Error handling produced an error", e, LogLevel.enduser, Severity.error);
                }
            }
            //Call event handler for async actions
            if (IsAsync && AsyncHandler != null)
            {
                // Raised on the thread that ran Execute, before IsExecuting is cleared.
                AsyncHandler(this, success );
            }

            IsExecuting = false;

            return success;
        }

        protected virtual void DoErrorHandling()
        {

        }

        public virtual void CleanUp()
        {
            // Needs both Trigger and TriggerManager set; ActionManager fills TriggerManager when
            // the action is added.
            this.TriggerManager.RemoveTrigger(this.Trigger.TriggerId);
        }

        protected abstract void Initialize();
        protected abstract bool DoProcessing();
        protected abstract void ProcessingCleanUp();
    }
}
