/*
 * Contact states; undefinded is the zero default and the others run from 1 to 4.
 */
namespace miriDor.Settings
{
    public enum ContactStatus
    {
        undefinded = 0,
        OwnUser = 1,
        Invited = 2,
        Active = 3,
        Inactive = 4,
    }
}
