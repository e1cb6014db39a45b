namespace miriDor.Action.ActionCore
{
    /// <summary>
    /// Lets code outside the trigger loop ask for the execution of an action.
    /// </summary>
    internal interface IActionRequest
    {
        void RequestExecution();
    }
}
