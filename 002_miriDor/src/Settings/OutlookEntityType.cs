/*
 * Five Outlook item kinds numbered 1 to 5; zero matches no member.
 */
namespace miriDor.Settings
{
    public enum OutlookEntityType
    {
        Task = 1,
        Appointment = 2,
        Mail = 3,
        Folder = 4,
        Contact = 5
    }
}
