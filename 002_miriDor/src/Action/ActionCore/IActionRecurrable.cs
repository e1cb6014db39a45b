namespace miriDor.Action.ActionCore
{
    /// <summary>
    /// An action that stays queued after a successful run while IsValid is true.
    /// </summary>
    internal interface IActionRecurrable
    {
        bool IsValid();
        void SetRecurrableCondition();
    }
}
