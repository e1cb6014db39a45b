namespace miriDor.Controller.Lifecycle
{
    /// <summary>
    /// A chain of lifecycle steps, run in the order they were added.
    /// </summary>
    delegate void ExecutableStrategy();
}
