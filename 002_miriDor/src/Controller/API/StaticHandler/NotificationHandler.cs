using System;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using drateVex;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Core.Handler;
using miriDor.Controller.API.Core.Mapping;
using miriDor.Controller.API.Entities;
using miriDor.Model.Entities;
using miriDor.Settings;
using miriDor.Utilities;
using miriDor.Utilities.Logging;
using miriDor.View.Notification;

namespace miriDor.Controller.API.StaticHandler
{
    /// <summary>
    /// Exposed to scripts as velveto.notification: shows a desktop notification (pop-up) with
    /// title, text and an image. Clicking it calls the app's click function with eventParam.
    /// </summary>
    [JavascriptBinding("velveto.notification")]
    class NotificationHandler : JavascriptHandler
    {
        private static readonly object dispatcherLock = new object();

        /// <summary>
        /// All notification windows live on one STA thread with its own dispatcher, so the
        /// manager can show them one after another without blocking the calling script.
        /// </summary>
        private static Dispatcher notificationDispatcher;

        /// <summary>
        /// Shows a notification. The image is a file of the calling app (imagePath), else the round
        /// avatar of the app's contact (contactId), else the velveto logo.
        /// </summary>
        [JavascriptMethod("show", MethodExecution.Synchronized)]
        public void ShowNotification(NotificationPopupParam notification)
        {
            APIRequires.NotNull(notification, ErrorTexts.NotificationNull);
            APIRequires.NotNullOrEmpty(notification.title, ErrorTexts.NotificationEmptyTitle);
            APIRequires.NotNullOrEmpty(notification.text, ErrorTexts.NotificationEmptyBody);

            string appNamespace = Controller.CurrentAppNamespace;
            string imagePath = null;
            if (!string.IsNullOrWhiteSpace(notification.imagePath))
            {
                FileUtil.CheckAppPathForTraversal(appNamespace, notification.imagePath);
                imagePath = FileUtil.getAppFilePath(appNamespace, notification.imagePath);
            }
            else if (!string.IsNullOrWhiteSpace(notification.contactId))
            {
                Contact contact = DataContext.Fetch<Contact>(c => c.appNamespace == appNamespace && c.contactId == notification.contactId).FirstOrDefault();
                if (contact != null && !string.IsNullOrEmpty(contact.NotificationImageURL))
                {
                    imagePath = contact.NotificationImageURL;
                }
            }

            IJavascriptExecutable click = null;
            if (notification.click != null && notification.click.IsFunction)
            {
                click = ObjectMapper.CreateJavascriptFunction(notification.click, Controller.CurrentContext);
            }
            object eventParam = notification.eventParam;
            string title = notification.title;
            string text = notification.text;

            GetDispatcher().BeginInvoke(new System.Action(() =>
            {
                try
                {
                    Popups.Show(title, text, imagePath, eventParam, click);
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error while showing notification of app " + appNamespace, ex, LogLevel.enduser, Severity.error);
                }
            }));
        }

        private static Dispatcher GetDispatcher()
        {
            lock (dispatcherLock)
            {
                if (notificationDispatcher == null)
                {
                    using (var started = new ManualResetEvent(false))
                    {
                        var thread = new Thread(() =>
                        {
                            notificationDispatcher = Dispatcher.CurrentDispatcher;
                            started.Set();
                            Dispatcher.Run();
                        });
                        thread.Name = "velveto notifications";
                        thread.IsBackground = true;
                        thread.SetApartmentState(ApartmentState.STA);
                        thread.Start();
                        started.WaitOne();
                    }
                }
                return notificationDispatcher;
            }
        }

        /// <summary>
        /// The WPF part, kept apart so the handler itself loads where WPF is missing (the error
        /// then only reaches the log). Runs on the notification thread only.
        /// </summary>
        private static class Popups
        {
            private static NotificationManager notificationManager = new NotificationManager();

            public static void Show(string title, string text, string imagePath, object eventParam, IJavascriptExecutable click)
            {
                var window = new NotificationWindow(title, text, imagePath, imagePath == null);
                window.Caller = eventParam;
                if (click != null)
                {
                    window.OnNotificationClick += (sender, caller) => click.Execute(caller);
                }
                notificationManager.Add(window);
            }
        }
    }
}
