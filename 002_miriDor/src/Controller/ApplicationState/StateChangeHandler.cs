namespace miriDor.Controller.ApplicationState
{
    /// <summary>
    /// Raised when a state changed to the given value.
    /// </summary>
    delegate void StateChangeHandler(State state, bool newState);
}
