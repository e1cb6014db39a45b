/*
 * Four notification kinds numbered 1 to 4; zero has no member.
 */
namespace miriDor.Settings
{
    public enum NotificationType
    {
        Notification = 1,
        Task = 2,
        Activity = 3,
        Appointment = 4
    }
}
