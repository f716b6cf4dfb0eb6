/*
 * Holds a Point in a dependency property, read through Value, so a Point can be a decoder target.
 */
using System.Windows;

namespace Plotter
{
	public class DependencyPoint : DependencyObject
	{
		//	Read-only Point property
		public static DependencyProperty PointProperty =
			DependencyProperty.Register("Point", typeof(Point), typeof(DependencyPoint), null);
		public Point Value { get { return (Point)GetValue(PointProperty); } }
	}
}
