/*
 * Has a single reference kind, AttachedNotification, with the value 1.
 */
namespace miriDor.Settings
{
    public enum ReferenceType
    {
        AttachedNotification = 1
    }
}
