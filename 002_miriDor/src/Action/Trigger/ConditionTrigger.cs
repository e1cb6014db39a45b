/*
 * Fires a trigger once a shared condition reaches a chosen true-or-false value. The nested Builder
 * holds only a condition type and the wanted value, and looks up the live condition from its
 * ConditionManager when the trigger is created.
 */
using System;
using miriDor.Action.Conditions;

namespace miriDor.Action.Trigger
{
    class ConditionTrigger : AbstractTrigger
    {
        public const string NAME = "TriggerConditionStatus";
        Condition condition;
        bool TargetStatus { get; set; }
        
        public ConditionTrigger(Condition condition,bool status)
            : base(NAME)
        {
            this.condition = condition;
            TargetStatus = status;
        }

        /// <summary>
        /// Latches: once the condition matches, State stays true even if the condition later
        /// changes, until Reset clears it.
        /// </summary>
        override protected void Evaluate()
        {
            if (condition.State == TargetStatus)
                State = true;
        }

        override protected void Reset()
        {
            State = false;
        }

        internal class Builder : AbstractTriggerBuilder
        {
            miriDor.Settings.ConditionType type;
            bool status;
            public Builder(miriDor.Settings.ConditionType type,bool status)
            {
                this.type = type;
                this.status = status;
            }

            override protected AbstractTrigger CreateTrigger()
            {
                ConditionTrigger res = new ConditionTrigger(this.ConditionManager.GetCondition(type), status);

                return res;
            }
        }
    }
}
