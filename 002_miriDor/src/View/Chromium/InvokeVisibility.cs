/*
 * Delegate with no parameters and no return value.
 */
namespace miriDor.View.Chromium
{
    internal delegate void InvokeVisibility();
}
