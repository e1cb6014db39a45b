/*
 * Holds a fixed sequence of conditions and evaluates them on request. GetCondition returns the
 * first condition of the requested type, or null when none matches, and evaluates it first, so its
 * State is current.
 */
using System;
using System.Collections.Generic;
using miriDor.Action.Conditions;
using miriDor.Settings;
using miriDor.Utilities.Logging;

namespace miriDor.Action
{
    internal class ConditionManager
    {
        private IEnumerable<Condition> conditions;
        
        public ConditionManager(IEnumerable<Condition> conditions)
        {
            this.conditions = conditions;
        }

        public Condition GetCondition(ConditionType type)
        {
            foreach (var cond in conditions)
            {
                if (cond.Type == type)
                {
                    cond.Evaluate();
                    return cond;
                }
            }
            return null;
        }

        public void UpdateAll()
        {
            try
            {
                foreach (var cond in conditions)
                {
                    cond.Evaluate();
                }
            }
            catch (Exception ex)
            {
                // One failing Evaluate ends the loop, so later conditions keep their old State
                // until the next call; the exception is logged, not rethrown.
                Logger.LogWithException(" Condition Manager updateAll", ex);
            }
        }
    }
}
