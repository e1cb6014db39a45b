/*
 * Six HTTP methods numbered 1 to 6; zero matches no member.
 */
namespace miriDor.Settings
{
    public enum WebRequestMethod
    {
        Post = 1,
        Put = 2,
        Patch = 3,
        Get = 4,
        Head = 5,
        Delete = 6
    }
}
