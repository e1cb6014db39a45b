namespace miriDor.Controller.ApplicationState
{
    /// <summary>
    /// One application state: evaluated on request, OnChange when it changes by itself.
    /// </summary>
    interface IState
    {
        event StateChangeHandler OnChange;

        State State { get; }

        bool Evaluate();
    }
}
