/*
 * Template for trigger factories: GetTrigger calls CreateTrigger and gives the result this
 * builder's ConditionManager. ConditionManager must be set before GetTrigger, as subclasses use
 * it; a null result is returned unchanged.
 */
using miriDor.Controller.Outlook;

namespace miriDor.Action.Trigger
{
    internal abstract class AbstractTriggerBuilder
    {
        #region Members

        public ConditionManager ConditionManager { get; set; }

        #endregion

        #region ctors

        protected AbstractTriggerBuilder()
        {
        }

        #endregion

        #region methods

        protected abstract AbstractTrigger CreateTrigger();

        public AbstractTrigger GetTrigger()
        {
            AbstractTrigger trigger = CreateTrigger();
            if (trigger != null)
            {
                trigger.ConditionManager = this.ConditionManager;
            }
            return trigger;
        }

        #endregion
    }
}
