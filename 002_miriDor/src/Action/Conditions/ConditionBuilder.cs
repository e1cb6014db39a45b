/*
 * Base for factories that produce a Condition, sharing the ConditionManager given at construction.
 */
namespace miriDor.Action.Conditions
{
    internal abstract class ConditionBuilder
    {
        public ConditionManager CondManager { get; set; }

        protected ConditionBuilder(ConditionManager cm)
        {
            this.CondManager = cm;
        }

        public abstract Condition GetCondition();
    }
}
