/*
 * Three storage keys numbered 1 to 3; zero matches no member.
 */
namespace miriDor.Settings
{
    public enum ContextStackStorageKey
    {
        RequireContainerList = 1,
        ManualContext = 2,
        DialogParams = 3
    }
}
