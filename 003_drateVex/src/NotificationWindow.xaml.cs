/*
 * Shows a notification popup at the right edge of the screen's work area. The constructor computes
 * start and end positions and puts them, with the image, title and text, into a ViewModel that
 * becomes the DataContext for the bindings. Clicking the label raises OnNotificationClick with the
 * Caller object. The window closes when the storyboard completion handler runs.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace drateVex
{
    /// <summary>
    /// Interaction logic for NotificationWindow.xaml
    /// </summary>
    public partial class NotificationWindow : Window
    {
        public object Caller { get; set; }

        public delegate void NotificationClick(object sender, object caller);
        private event NotificationClick NotificationClickEvent;
        /// <summary>
        /// Wraps the private event so outside code can only subscribe or unsubscribe, never raise
        /// it.
        /// </summary>
        public event NotificationClick OnNotificationClick
        {
            add { NotificationClickEvent += value; }
            remove { NotificationClickEvent -= value; }
        }

        public NotificationWindow(string title, string text, string imagePath, bool velvetoLogo)
        {
            InitializeComponent();
            if (velvetoLogo)
            {
                // When velvetoLogo is true, the imagePath argument is discarded in favour of
                // velveto.png.
                imagePath = "velveto.png";
            }

            // Construct ViewModel

            ViewModel vm;
            var workingArea = System.Windows.SystemParameters.WorkArea;
            // Both positions share the same left value, so only the top changes; e.g. with a
            // work-area height of 1080 and a window height of 100, top goes from 1180 to 995.
            vm = new ViewModel(workingArea.Width - this.Width + 10, (System.Windows.SystemParameters.WorkArea.Height - this.Height + 200), (System.Windows.SystemParameters.WorkArea.Width - this.Width + 10), (System.Windows.SystemParameters.WorkArea.Height - this.Height + 15), imagePath, title, text);

            // Set DataContext for the Bindings
            this.DataContext = vm;
        }

        private void fadeInStoryboardCompleted(object sender, EventArgs e)
        {
            this.Close();
        }

        private void Label_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Raised only if a handler is attached, passing whatever object was assigned to
            // Caller.
            if (NotificationClickEvent != null)
                NotificationClickEvent(this, Caller);
            
        }
    }
}
