/*
 * Stores one decoded double as a dependency property so decoders can write it; AsByte maps 0–1 to
 * 0–255 by truncating, so 0.5 gives 127.
 */
using System.Windows;

namespace Plotter
{
	public class DependencyFloat : DependencyObject
	{
		//	Read-only Value property
		public static DependencyProperty ValueProperty =
			DependencyProperty.Register("Value", typeof(double), typeof(DependencyFloat), null);
		public double Value { get { return (double)GetValue(ValueProperty); } }
		//	Helper
		public byte AsByte { get { return (byte)(255.0 * Value); } }
	}
}
