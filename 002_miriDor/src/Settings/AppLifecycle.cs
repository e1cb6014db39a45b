/*
 * Install, Upgrade and Uninstall are numbered 1 to 3; zero matches no member.
 */
namespace miriDor.Settings
{
    public enum AppLifecycle
    {
        Install = 1,

        Upgrade = 2,

        Uninstall = 3
    }
}
