/*
 * Adapts a delegate to the action framework: processing calls it with no arguments and reports
 * success. The constructor stores the trigger on the inherited Trigger property, and setup and
 * cleanup are empty.
 */
using System;
using miriDor.Action.ActionCore;
using miriDor.Action.Trigger;

namespace miriDor.Action.Actions
{
    /// <summary>
    /// Executes a delegate event as a callback.
    /// </summary>
    internal class DelegateCallbackAction : AbstractAction, IActionRecurrable
    {
        private const string key = "DelegateCallback";
        public DelegateCallbackAction(Delegate func, AbstractTrigger trigger) : base(key)
        {
            this.Trigger = trigger;
            this.callbackFunction = func;
        }

        Delegate callbackFunction;
        protected override void Initialize()
        {
        }

        protected override bool DoProcessing()
        {
            // DynamicInvoke passes no arguments, so the delegate must take none; an exception
            // thrown inside it arrives wrapped in TargetInvocationException.
            callbackFunction.DynamicInvoke();
            return true;
        }

        protected override void ProcessingCleanUp()
        {
        }

        public bool IsValid()
        {
            return true;
        }

        public void SetRecurrableCondition()
        {
            throw new NotSupportedException();
        }
    }
}
