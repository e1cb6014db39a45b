namespace miriDor.Controller.Lifecycle
{
    /// <summary>
    /// Builds the strategy run for a lifecycle event.
    /// </summary>
    interface ILifecycleStrategyFactory
    {
        ExecutableStrategy GetStrategy(LifecycleEvent evt);
    }
}
