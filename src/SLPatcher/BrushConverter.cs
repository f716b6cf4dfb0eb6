/*
 * Derives display brushes from a node's solid foreground color for data binding. Convert picks an
 * alpha from the converter parameter, and for the socket ring it also darkens the color;
 * ConvertBack gives the color back at full opacity.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Data;
using System.Globalization;
namespace SLPatcher{
	public class BrushConverter : IValueConverter {
            
        #region IValueConverter Members

        /// <summary>
        /// The value must be a SolidColorBrush and the parameter must be non-null. Alpha is
        /// opacity*255 truncated: SocketRing gives 229 and turns R=200 into 150, NodeBackground
        /// gives 63, NodeFrame gives 127, and any other parameter gives 255.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            Color source = (value as SolidColorBrush).Color;
            string selectedStyle = parameter.ToString();
            double opacity = 1;
            if (selectedStyle == "SocketRing") {
				source.R = (byte)(source.R * .75);
				source.G = (byte)(source.G * .75);
				source.B = (byte)(source.B * .75);
				opacity = 0.9;
            } else if (selectedStyle == "NodeBackground") {
            	opacity = 0.25;
            } else if (selectedStyle == "NodeFrame") {
            	opacity = 0.5;
            }
            return new SolidColorBrush(Color.FromArgb((byte)(opacity * 255), source.R, source.G, source.B));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            SolidColorBrush source = value as SolidColorBrush;
            return new SolidColorBrush(Color.FromArgb(255, source.Color.R, source.Color.G, source.Color.B));
        }

        #endregion
    }
}
