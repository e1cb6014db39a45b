/*
 * Delegate with no parameters and no return value, used for startup callbacks.
 */
namespace miriDor.View.WindowCore
{
    public delegate void StartupHandler();
}
