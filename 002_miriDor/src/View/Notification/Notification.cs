/*
 * Holds what one notification shows, namely an image path, a title and a text, plus a click event
 * whose handlers receive both a sender and a separate caller object.
 */
namespace miriDor.View.Notification
{
    /// <summary>
    /// Display data for one pop-up; GroupName and VelvetoNotification are only stored here.
    /// </summary>
    internal class Notification
    {
        public delegate void NotificationClick(object sender, object caller);
        public event NotificationClick OnNotificationClick;

        public string ImagePath
        {
            get;
            set;
        }

        public bool VelvetoNotification
        {
            get;
            set;
        }

        public string Title
        {
            get;
            set;
        }

        public string Text
        {
            get;
            set;
        }

        public string GroupName
        {
            get;
            set;
        }
    }
}
