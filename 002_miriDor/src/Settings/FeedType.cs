/*
 * Feed item kinds, Notification (1) and Post (2); zero matches no member.
 */
namespace miriDor.Settings
{
    public enum FeedType
    {
        Notification = 1,
        Post = 2,
    }
}
