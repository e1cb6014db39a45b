namespace miriDor.Action.ActionCore
{
    /// <summary>
    /// Raised by an async action when its execution finished.
    /// </summary>
    internal delegate void ExecuteFinishedEventHandler(AbstractAction action, bool result);
}
