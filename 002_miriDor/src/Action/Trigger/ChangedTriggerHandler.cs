namespace miriDor.Action.Trigger
{
    /// <summary>
    /// Raised when a trigger fires.
    /// </summary>
    internal delegate void ChangedTriggerHandler(int triggerId);
}
