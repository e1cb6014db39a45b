using System.Security.Cryptography;
using miriDor.Action.Actions;
using miriDor.Action.ActionCore;
using miriDor.Utilities.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using miriDor.Action.Trigger;
using miriDor.Utilities;
using KellermanSoftware.CompareNetObjects;
using Ninject;
using Logger = miriDor.Utilities.Logging.Logger;

namespace miriDor.Action
{
    /// <summary>
    /// Holds actions keyed by trigger id, so at most one queued action exists per trigger; actions
    /// without a trigger never enter the queue.
    /// </summary>
    internal class ActionManager : IActionManager
    {
        private Dictionary<int, AbstractAction> actionQueue;
        private TriggerManager triggerManager;
        private TaskFactory taskFactory;

        public ActionManager( TriggerManager tm )
        {
            triggerManager = tm;
            actionQueue = new Dictionary<int, AbstractAction>();
            taskFactory = new TaskFactory();
        }


        /// <summary>
        /// Async actions are subscribed to ExecuteFinished before anything else, because only their
        /// completion callback can remove them from the queue later.
        /// </summary>
        public void AddAction(AbstractAction action, string appNamespace)
        {
            #region add action
            if (action == null)
            {
                throw new ArgumentException("Don't supply null actions!");
            }
            if (action.IsAsync)
            {
                action.ExecuteFinished += AfterAsyncAction;
            }

            // An action that already carries a trigger manager keeps it; only a missing one is
            // filled in with this manager's instance.
            if (action.TriggerManager == null)
            {
                action.TriggerManager = this.triggerManager;
            }

            action.ExecutingAppNamespace = appNamespace;

            //No valid trigger: Execute immediately
            if (action.Trigger == null)
            {
                // Runs on the calling thread for sync actions, so a triggerless sync action has
                // finished before AddAction returns.
                ExecuteAction(action);
                return;
            }
            AbstractAction actionFromQueue;

            //Trigger valid: Add to queue
            lock (actionQueue)
            {
                if (!actionQueue.TryGetValue(action.Trigger.TriggerId, out actionFromQueue))
                {
                    actionQueue[action.Trigger.TriggerId] = action;
                    //Handle Change events of Trigger
                    action.Trigger.Triggered += HandleTriggerEvent;
                    
                    //Preserve Action
                    if( action is AbstractPersistedAction)
                        ((AbstractPersistedAction) action).PersistAction();
                }
                else
                {
                    Logger.Log("ActionManager: An action is added two times - shouldn't happen", LogLevel.enduser, true, Severity.error);
                }
            }
        }
        #endregion

        /// <summary>
        /// Executes the action if trigger is meet.
        /// </summary>
        /// <param name="action">Action for execution</param>
        public void AddAction(AbstractAction action)
        {
            // Actions added without a namespace count as system actions under this fixed
            // namespace, which RemoveActionsOfNamespace matches with an exact, case-sensitive
            // Equals.
            AddAction( action, "velveto" );
        }

        /// <summary>
        /// Removes all actions from the namespace (app)
        /// </summary>
        /// <param name="appNamespace">Namespace of the specific app - velveto for system actions</param>
        public void RemoveActionsOfNamespace(string appNamespace)
        {
            // Keys are copied first because RemoveAction changes the dictionary while this loop
            // runs.
            lock (actionQueue)
            {
                var keysToRemove = actionQueue.Keys.ToArray();

                foreach (var key in keysToRemove)
                {
                    if (actionQueue[key].ExecutingAppNamespace.Equals(appNamespace))
                    {
                        RemoveAction(actionQueue[key]);
                    }
                }
            }
        }

        /// <summary>
        /// Executes an action if triggered
        /// </summary>
        /// <param name="triggerId"></param>
        private void HandleTriggerEvent(int triggerId)
        {
            // Throws KeyNotFoundException if the trigger fires after its action was removed from
            // the queue.
            AbstractAction action;
            lock (actionQueue)
            {
                action = actionQueue[triggerId];
            }
            // Skips a firing that arrives while the same action is still running, so an action
            // never runs twice at once.
            if (!action.IsExecuting)
            {
                ExecuteAction(action);
            }
        }

        /// <summary>
        /// Executes the action and remove it from the queue or rebuilds the trigger.
        /// </summary>
        /// <param name="action"></param>
        private void ExecuteAction(AbstractAction action)
        {
            if (action.IsAsync)
            {
                // Returns at once; queue removal for async actions happens later in
                // AfterAsyncAction, not here.
                taskFactory.StartNew(() => ExecuteActionAsync(action));
                return;
            }
            bool success = action.Execute(); //No async Action execution

            // A failed action stays queued and keeps its trigger, so it runs again on the next
            // firing.
            if (success) //Evaluate recurring trigger
            {
                //Re-trigger missed action
                if (action is IActionRecurrable)
                {
                    var retrigger = (IActionRecurrable) action;
                    
                    // A recurrable action stays queued while IsValid is true and is removed only
                    // when it reports false.
                    if (!retrigger.IsValid()) //No recurring trigger active or no missed trigger events to process
                    {
                        RemoveAction(action);
                    }
                }
                else
                {
                    RemoveAction(action);
                }
            }
        }

        /// <summary>
        /// Executes the action asynchronous
        /// </summary>
        /// <param name="action"></param>
        private void ExecuteActionAsync(AbstractAction action)
        {
            // Execute catches its own processing errors, so this catch covers what escapes it,
            // such as a failing ExecuteFinished handler.
            try
            {
                action.Execute();
            }
            catch (Exception ex)
            {
                Logger.LogWithException("Error in ExecuteActionAsync", ex, LogLevel.enduser, Severity.error);
            }
        }

        /// <summary>
        /// Event received when an async action finishes. Re-Evaluates if Action needs to be removed from queue and marks action as error if trigger not finished.
        /// </summary>
        /// <param name="action">The action that finished</param>
        /// <param name="result">The result of the execution</param>
        private void AfterAsyncAction(AbstractAction action, bool result)
        {
            // Mirrors the sync path in ExecuteAction; the unsubscribe only happens when the action
            // leaves the queue, so a retained action keeps getting callbacks.
            if (result) //Evaluate recurring trigger
            {
                //Re-trigger missed action
                if (action is IActionRecurrable)
                {
                    var retrigger = (IActionRecurrable) action;

                    if (!retrigger.IsValid()) //No recurring trigger active or no missed trigger events to process
                    {
                        RemoveAction(action);
                        action.ExecuteFinished -= AfterAsyncAction;
                    }
                }
                else
                {
                    RemoveAction(action);
                    action.ExecuteFinished -= AfterAsyncAction;
                }
            }
        }

        /// <summary>
        /// Removes an action from the action queue
        /// </summary>
        /// <param name="action"></param>
        private void RemoveAction(AbstractAction action)
        {
            // An action without a trigger never entered the queue, so there is nothing to remove.
            if (action.Trigger == null)
                return;
            lock (actionQueue)
            {
                actionQueue.Remove(action.Trigger.TriggerId);
            }
            triggerManager.RemoveTrigger(action.Trigger.TriggerId);

            //Remove from store
            if (action is AbstractPersistedAction)
                ((AbstractPersistedAction) action).DeleteAction();
        }

        /// <summary>
        /// Creates an ActionTrigger with provided trigger builder.
        /// </summary>
        /// <param name="builder"></param>
        /// <returns></returns>
        public AbstractTrigger BuildActionTrigger(AbstractTriggerBuilder builder)
        {
            return triggerManager.GetTrigger(builder);
        }
    }
}
