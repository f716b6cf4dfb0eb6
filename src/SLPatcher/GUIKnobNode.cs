/*
 * Draws the 0-to-1 value held by GUIValueControl as a pointer line that turns about the centre of
 * a round, translucent dial face.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SLPatcher
{
    /// <summary>
    /// A rotary dial: the pointer turns through 270 degrees, from lower left at 0 to lower right
    /// at 1.
    /// </summary>
    public class GUIKnobNode : GUIValueControl
    {
        const double DialSize = 48;

        /// <summary>
        /// Pivots the pointer on the dial's centre, 24 pixels in on each axis, which is also where
        /// the line starts.
        /// </summary>
        private RotateTransform Turn = new RotateTransform { CenterX = DialSize / 2, CenterY = DialSize / 2 };

        public GUIKnobNode() : base("dial-value")
        {
            Brush face = new SolidColorBrush(Color.FromArgb(0xA8, 0xFF, 0xFF, 0xFF));
            Grid dial = new Grid { Width = DialSize, Height = DialSize };
            dial.Children.Add(new Ellipse { Fill = new SolidColorBrush(Color.FromArgb(0x20, 0xFF, 0xFF, 0xFF)), Stroke = face, StrokeThickness = 2 });
            dial.Children.Add(new Line { X1 = DialSize / 2, Y1 = DialSize / 2, X2 = DialSize / 2, Y2 = 4, Stroke = face, StrokeThickness = 3, RenderTransform = Turn });
            Content = dial;
            ShowValue(Value);
        }

        protected override void ShowValue(double v)
        {
            // The unturned line points straight up, so 0 gives -135 degrees, 0.5 gives 0 (upright)
            // and 1 gives 135.
            Turn.Angle = -135 + 270 * v;
        }
    }
}
