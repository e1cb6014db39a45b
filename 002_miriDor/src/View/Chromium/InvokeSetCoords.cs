/*
 * Delegate that takes an integer x and y coordinate pair and returns nothing.
 */
namespace miriDor.View.Chromium
{
    internal delegate void InvokeSetCoords(int x, int y);
}
