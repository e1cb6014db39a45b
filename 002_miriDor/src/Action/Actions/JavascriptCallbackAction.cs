/*
 * Adapts an IJavascriptExecutable to the action framework: processing runs it and reports success.
 * The constructor stores the trigger on the inherited Trigger property, setup and cleanup are
 * empty, IsValid always returns true and SetRecurrableCondition throws NotSupportedException.
 */
using System;
using miriDor.Action.ActionCore;
using miriDor.Action.Trigger;
using miriDor.Controller.API.Core.Mapping;

namespace miriDor.Action.Actions
{
    /// <summary>
    /// Executes a javascript function as a callback.
    /// </summary>
    internal class JavascriptCallbackAction : AbstractAction, IActionRecurrable
    {
        private const string key = "JavascriptCallback";
        public JavascriptCallbackAction(IJavascriptExecutable func, AbstractTrigger trigger) : base(key)
        {
            this.Trigger = trigger;
            this.callbackFunction = func;
        }

        IJavascriptExecutable callbackFunction;
        protected override void Initialize()
        {
        }

        protected override bool DoProcessing()
        {
            // The callback is given null as its argument object.
            callbackFunction.Execute(null);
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
