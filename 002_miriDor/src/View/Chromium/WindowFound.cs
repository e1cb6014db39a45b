/*
 * Delegate that receives two native pointers, lowest and target, and returns nothing.
 */
namespace miriDor.View.Chromium
{
    internal delegate void WindowFound(System.IntPtr lowest, System.IntPtr target);
}
