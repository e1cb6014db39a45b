/*
 * Chooses between two databases; MainDatabase is zero, so it is the default.
 */
namespace miriDor.Settings
{
    public enum DatabaseType
    {
        MainDatabase = 0,
        MessageDatabase = 1
    }
}
