/*
 * Base trigger that links an optional inner trigger, forming a chain that fires only when every
 * link is true in the same call. Triggered subscribers receive TriggerId through RaiseEvent, and
 * ResetAll resets each link from outer to inner.
 */
using miriDor.Utilities;
using System;
using miriDor.Utilities.Logging;

namespace miriDor.Action.Trigger
{
    internal abstract class AbstractTrigger
    {
        private string triggerNameInternal;
        public int TriggerId { get; set; }
        public bool State { get; set; }
        public ConditionManager ConditionManager { get; set; }
        public AbstractTrigger InnerTrigger { get; set; }
        public string TriggerName { get{return triggerNameInternal;} }
        protected AbstractTrigger(string triggerName)
        {
            this.triggerNameInternal = triggerName;
        }
        protected abstract void Evaluate();
        protected abstract void Reset();

        public event ChangedTriggerHandler Triggered;

        public void ResetAll()
        {
            Reset();
            if (InnerTrigger != null)
            {
                InnerTrigger.ResetAll();
            }
        }
        public virtual bool GetTriggerState()
        {
            Evaluate();
            if (State)
            {
                // Short-circuit: the inner trigger is asked only when this one is true, so its
                // Evaluate is skipped on passes where an outer link is false.
                if (InnerTrigger == null || InnerTrigger.GetTriggerState())
                    return true;
            }
            return false;
        }

        public AbstractTrigger AddTrigger(AbstractTriggerBuilder builder)
        {
            if (InnerTrigger != null)
            {
                // New triggers always go to the end of the chain; the builder receives this
                // trigger's ConditionManager. If the builder returns null, a fresh EmptyTrigger
                // outside the chain is returned.
                return InnerTrigger.AddTrigger(builder);
            }
            else
            {
                builder.ConditionManager = this.ConditionManager;
                InnerTrigger = builder.GetTrigger();
                if (InnerTrigger == null)
                {
                    Logger.Log("AbstractTrigger.cs - addTrigger() - Builder " + builder.GetType() + " didn't return an Trigger! ", LogLevel.enduser, false, Severity.error);
                    return new EmptyTrigger();
                }
                return InnerTrigger;
            }
        }
        public void RaiseEvent()
        {
            if (Triggered != null)
            {
                Triggered(this.TriggerId);
            }
        }
    }
}
