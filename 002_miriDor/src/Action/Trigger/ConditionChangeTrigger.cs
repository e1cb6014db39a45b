/*
 * Trigger that fires when a condition's State changes to a chosen value. It keeps the State seen
 * on the previous Evaluate and sets its own State only on a transition ending at the target; State
 * then stays set until Reset. The nested Builder finds the condition by type through the
 * ConditionManager.
 */
using miriDor.Action.Conditions;
using miriDor.Settings;

namespace miriDor.Action.Trigger
{
    internal class ConditionChangeTrigger : AbstractTrigger
    {
        public const string NAME = "TriggerCondChange";
        private bool targetStatus;
        private bool lastConditionStatus;
        private Condition condition;
        public ConditionChangeTrigger(Condition condition, bool status) : base(NAME)
        {
            this.targetStatus = status;
            this.condition = condition;
            lastConditionStatus = condition.State;
        }

        protected override void Evaluate()
        {
            // Example with target true: last false and now true sets State; last true and now true
            // does not, as nothing changed.
            if (lastConditionStatus != condition.State)
            {
                // now status has changed
                if (condition.State == targetStatus)
                    State = true;
            }
            lastConditionStatus = condition.State;
        }

        protected override void Reset()
        {
            State = false;
        }

        internal class Builder : AbstractTriggerBuilder
        {
            private ConditionType type { get; set; }
            private bool status { get; set; }

            public Builder(ConditionType type, bool status)
            {
                this.type = type;
                this.status = status;
            }

            protected override AbstractTrigger CreateTrigger()
            {
                return new ConditionChangeTrigger(this.ConditionManager.GetCondition(type), status);
            }
        }
    }
}
