/*
 * Unpacks a 32-bit value laid out as AARRGGBB into a Color, so 0x80FF0000 gives alpha 0x80, red
 * 0xFF, and green and blue 0.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SLPatcher
{
    public static class ColorExtensions {
        public static Color ToColor(this uint argb) {
            return Color.FromArgb(
                (byte)((argb & 0xff000000) >> 24),
                (byte)((argb & 0x00ff0000) >> 16),
                (byte)((argb & 0x0000ff00) >> 8),
                (byte)((argb & 0x000000ff)));
        }
    }
}
