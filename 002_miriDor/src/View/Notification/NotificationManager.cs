/*
 * Shows NotificationWindow pop-ups one at a time. Add shows a window at once when none is open and
 * otherwise queues it, and each window's Closed event shows the oldest queued one.
 */
using System;
using System.Collections.Generic;
using drateVex;

namespace miriDor.View.Notification
{
    internal class NotificationManager
    {
        private const long ThrottleLimit = 20000000;
        private bool notificationActive = false;
        private List<NotificationWindow> notificationQueue;
        private long lastNotifAdded = DateTime.MaxValue.Ticks;

        public NotificationManager()
        {
            notificationQueue = new List<NotificationWindow>();
        }

        public void Add(NotificationWindow notif)
        {
            if (notificationActive)
            {
                notificationQueue.Add(notif);
                return;
            }

            notif.Closed += wnd_Closed;
            notificationActive = true;
            notif.Show();
        }

        /// <summary>
        /// Subscribed to each window just before it is shown; when the queue is empty it clears
        /// notificationActive, so the next Add shows its window immediately.
        /// </summary>
        private void wnd_Closed(object sender, EventArgs e)
        {
            if (notificationQueue.Count > 0)
            {
                var wnd = notificationQueue[0];
                notificationQueue.RemoveAt(0);
                wnd.Closed += wnd_Closed;
                wnd.Show();
            }
            else
            {
                notificationActive = false;
            }
        }
    }
}
