using miriDor.Action.ActionCore;
using miriDor.Action.Trigger;

namespace miriDor.Action
{
    /// <summary>
    /// Queues actions by their trigger and runs them when it fires.
    /// </summary>
    internal interface IActionManager
    {
        void AddAction(AbstractAction action, string appNamespace);
        void AddAction(AbstractAction action);
        void RemoveActionsOfNamespace(string appNamespace);
        AbstractTrigger BuildActionTrigger(AbstractTriggerBuilder builder);
    }
}
