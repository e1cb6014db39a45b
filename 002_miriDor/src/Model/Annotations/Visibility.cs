/*
 * Four visibility levels numbered 0 to 3; All is zero, so it is the default value.
 */
namespace miriDor.Model.Annotations
{
    public enum Visibility
    {
        All = 0,
        Javascript = 1,
        Service = 2,
        Hidden = 3
    }
}
