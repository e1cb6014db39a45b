/*
 * Abstract base holding a condition's ConditionType and boolean State, which derived classes
 * refresh through Evaluate.
 */
using miriDor.Settings;

namespace miriDor.Action.Conditions
{
    internal abstract class Condition
    {
        /// <summary>
        /// Starts false, since the base constructor never sets it; it stays false until Evaluate or
        /// a caller assigns it.
        /// </summary>
        public bool State { get; set; }
        public ConditionType Type { get; set; }

        protected Condition(ConditionType type)
        {
            Type = type;
        }

        public abstract void Evaluate();

    }
}
