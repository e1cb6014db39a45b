/*
 * Tells Post (1) apart from Comment (2); zero matches no member.
 */
namespace miriDor.Settings
{
    public enum PostType
    {
        Post = 1,
        Comment = 2,
    }
}
