/*
 * Tells whether a dialog was closed by Code (1) or by User (2).
 */
namespace miriDor.Settings
{
    public enum DialogCloseSource
    {
        Code = 1,
        User = 2
    }
}
