/*
 * New, Change and Delete are numbered 1 to 3; zero matches no member.
 */
namespace miriDor.Settings
{
    public enum ChangeType
    {
        New = 1,
        Change = 2,
        Delete = 3,
    }
}
