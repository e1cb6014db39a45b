/*
 * Keeps the registry of active triggers and a thread that polls them about once a second. Each
 * pass re-evaluates the conditions, then checks every registered trigger, raising its event and
 * resetting its chain when it fires. GetTrigger builds triggers with the shared ConditionManager,
 * assigns ids and registers them; RemoveTrigger drops them by id, and dictionary access is locked.
 * StartUp starts the thread; ShutDown and HaltProcessing only set flags the loop reads.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using miriDor.Action.Trigger;
using miriDor.Utilities;
using miriDor.Utilities.Logging;

namespace miriDor.Action
{
    internal class TriggerManager
    {
        /// <summary>
        /// Last id handed out; ids start at 1, so a TriggerId of 0 marks a trigger not yet
        /// registered.
        /// </summary>
        private int nextId;
        private bool isHalted;
        private Thread thread;

        public bool IsTriggerThreadActive { get; set; }
        private ConditionManager condManager;
        private Dictionary<int, AbstractTrigger> activeTrigger;

        public TriggerManager(ConditionManager condManager)
        {
            activeTrigger = new Dictionary<int, AbstractTrigger>();
            this.condManager = condManager;
            this.nextId = 0;
        }

        public void StartUp()
        {
            thread = new Thread(UpdateTrigger);
            IsTriggerThreadActive = true;
            thread.Start();
        }

        public void ShutDown()
        {
            // The loop stops at its next check of this flag, after any pass and sleep in progress;
            // the thread is not joined.
            IsTriggerThreadActive = false;
        }

        public void HaltProcessing()
        {
            // While halted the loop only sleeps in one-second steps, leaving conditions and
            // triggers untouched until ContinueProcessing.
            isHalted = true;
        }
        
        public void ContinueProcessing()
        {
            isHalted = false;
        }

        public void UpdateTrigger()
        {
            try
            {
                while (IsTriggerThreadActive)
                {
                    if (isHalted)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }

                    // Conditions are refreshed before triggers are checked, so every trigger in a
                    // pass reads State from the same update.
                    condManager.UpdateAll();
                    // The trigger list is copied so the loop works on a snapshot taken at the
                    // start of each pass; triggers are added from other threads meanwhile.
                    List<AbstractTrigger> triggerList;
                    lock (activeTrigger)
                        triggerList = activeTrigger.Values.ToList();
                    foreach (var trigger in triggerList)
                    {
                        try
                        {
                            // A fired trigger raises its event and ResetAll clears its whole chain
                            // so it can fire again later; an exception is logged and the other
                            // triggers still run.
                            if (trigger.GetTriggerState())
                            {
                                trigger.RaiseEvent();
                                trigger.ResetAll();
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogWithException("TriggerManager.cs || Trigger: " + trigger.TriggerName + " || trigger state " + trigger.State, ex);
                        }
                    }
                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                // An exception escaping a pass is logged here and ends the polling thread.
                Logger.LogWithException("Serious trigger manager runtime error, ending update loop", ex);
            }
        }

        public AbstractTrigger GetTrigger(AbstractTriggerBuilder builder)
        {
            builder.ConditionManager = this.condManager;
            AbstractTrigger newTrigger = builder.GetTrigger();
            if (newTrigger == null)
            {
                Logger.Log("TriggerManager.cs - getTrigger() - Builder " + builder.GetType() + " didn't return an Trigger! ", LogLevel.enduser, false, Severity.error);
                return new EmptyTrigger();
            }
            
            // Only a trigger still holding id 0 is registered; one that already has an id is
            // returned as it is.
            if (newTrigger.TriggerId == 0)
            {
                newTrigger.TriggerId = calcUniqueTriggerId();
                lock (activeTrigger)
                    activeTrigger.Add(newTrigger.TriggerId, newTrigger);
            }
            return newTrigger;
        }

        /// <summary>
        /// Remove trigger by its id
        /// </summary>
        /// <param name="triggerId"> Removing Trigger</param>
        public void RemoveTrigger(int triggerId)
        {
            bool debug;
            lock (activeTrigger)
                debug = activeTrigger.Remove(triggerId); 
            // Removing an unknown id is logged as an error and does not throw.
            if(!debug)
            {
                Logger.Log("TriggerManager.cs - removeTrigger(): Trigger Id " + triggerId + " should be removed, but didn't exist", LogLevel.enduser, true, Severity.error);
            } 
        }

        private int calcUniqueTriggerId()
        {
            nextId++;
            return nextId;
        }
    }
}
