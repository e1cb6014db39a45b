namespace miriDor.Controller.ApplicationState
{
    /// <summary>
    /// Answers whether a state currently holds and forwards the changes of all states.
    /// </summary>
    interface IStateManager
    {
        event StateChangeHandler OnStateChange;

        bool Is(State state);
    }
}
