/*
 * A trigger set from outside through IActionRequest.RequestExecution rather than by polling;
 * Evaluate does nothing, and Reset clears the request.
 */
using System;
using miriDor.Action.ActionCore;

namespace miriDor.Action.Trigger
{
    class ExternalTrigger : AbstractTrigger, IActionRequest
    {
        public ExternalTrigger()
            : base("ExternalTrigger")
        { }


        override protected void Evaluate()
        { }

        #region IActionRequest Members

        public void RequestExecution()
        {
            State = true;
        }

        #endregion

        override protected void Reset()
        {
            State = false;
        }

        internal class Builder : AbstractTriggerBuilder
        {
            public Builder()
            { }

            override protected AbstractTrigger CreateTrigger()
            {
                return new ExternalTrigger();
            }
        }

        /// <summary>
        /// Also reports true when an inner trigger is present and reports true, so a chained
        /// trigger can fire this one without an external request.
        /// </summary>
        public override bool GetTriggerState()
        {
            if (State == true || (InnerTrigger != null && InnerTrigger.GetTriggerState() == true))
                return true;
            else
                return false;
        }
    }
}
