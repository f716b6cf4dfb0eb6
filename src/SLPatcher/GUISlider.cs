/*
 * Draws the 0-to-1 value held by GUIValueControl as a bar inside a fixed-height track, anchored to
 * the track's bottom edge.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SLPatcher
{
    /// <summary>
    /// A vertical slider: the bar fills the track from the bottom up to the value.
    /// </summary>
    public class GUISlider : GUIValueControl
    {
        const double TrackHeight = 128;

        private Rectangle Bar = new Rectangle { Fill = new SolidColorBrush(Color.FromArgb(0xA8, 0xFF, 0xFF, 0xFF)), VerticalAlignment = VerticalAlignment.Bottom };

        public GUISlider() : base("slider-value")
        {
            Grid track = new Grid { Width = 24, Height = TrackHeight, Background = new SolidColorBrush(Color.FromArgb(0x20, 0xFF, 0xFF, 0xFF)) };
            track.Children.Add(Bar);
            Content = track;
            ShowValue(Value);
        }

        protected override void ShowValue(double v)
        {
            // The base setter clamps the value to 0..1, so the bar stays 0 to 128 pixels tall;
            // 0.25 gives 32.
            Bar.Height = v * TrackHeight;
        }
    }
}
