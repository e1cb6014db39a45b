// Stand-in for NProgressNet's ProgressBar, a slim WPF bar in the style of NProgress; no registry
// serves the library. A thin strip whose filled part follows the percentage set, and which fills
// up and fades out when completed. WPF builds here but does not run.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace NProgressNet
{
    public class ProgressBar : UserControl
    {
        private readonly ColumnDefinition done = new ColumnDefinition();
        private readonly ColumnDefinition remaining = new ColumnDefinition();
        private readonly Rectangle fill = new Rectangle();

        public ProgressBar()
        {
            Height = 3;
            fill.Fill = new SolidColorBrush(Color.FromRgb(0x29, 0x9D, 0xD1));

            var grid = new Grid();
            grid.ColumnDefinitions.Add(done);
            grid.ColumnDefinitions.Add(remaining);
            Grid.SetColumn(fill, 0);
            grid.Children.Add(fill);
            Content = grid;

            SetPercentage(0);
        }

        /// <summary>
        /// Fills the bar to the given share of its width (clamped to 0..100).
        /// </summary>
        public void SetPercentage(int percentage)
        {
            percentage = Math.Max(0, Math.Min(100, percentage));
            fill.BeginAnimation(UIElement.OpacityProperty, null);
            fill.Opacity = 1;
            done.Width = new GridLength(percentage, GridUnitType.Star);
            remaining.Width = new GridLength(100 - percentage, GridUnitType.Star);
        }

        /// <summary>
        /// Fills the bar completely, then fades the filled part out.
        /// </summary>
        public void Complete()
        {
            SetPercentage(100);
            var fade = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromMilliseconds(400)));
            fade.BeginTime = TimeSpan.FromMilliseconds(200);
            fill.BeginAnimation(UIElement.OpacityProperty, fade);
        }
    }
}
