/*
 * Holds the values the notification window binds to: title, text, image path and the start and end
 * left/top coordinates, all set once by the constructor.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace drateVex
{
    public class ViewModel
    {
        /// <summary>
        /// The properties raise no change notifications, so bindings only see the values present
        /// when the DataContext is assigned.
        /// </summary>
        public ViewModel(double fromLeft, double fromTop, double toLeft, double toTop, string imagePath, string title, string text)
        {
            this.FromLeft = fromLeft;
            this.FromTop = fromTop;
            this.ToLeft = toLeft;
            this.ToTop = toTop;
            this.ImagePath = imagePath;
            this.Title = title;
            this.Text = text;
        }

        public string Title { get; set; } // The Bindings
        public string Text { get; set; }
        public string ImagePath { get; set; }
        public double FromLeft { get; set; }
        public double ToLeft { get; set; }
        public double FromTop { get; set; }
        public double ToTop { get; set; }
    }
}
