/*
 * Maps a bool to Visible or Collapsed and back; only Visible converts back to true, and a value
 * that is not a bool fails the cast.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace SLPatcher {

	public class VisibilityConverter : IValueConverter {
		public object Convert(
		  object value,
		  Type targetType,
		  object parameter,
		  System.Globalization.CultureInfo culture) {
			return ((bool)value ? Visibility.Visible : Visibility.Collapsed);
		}

		public object ConvertBack(
		  object value,
		  Type targetType,
		  object parameter,
		  System.Globalization.CultureInfo culture) {
			return (Visibility)value == Visibility.Visible;
		}
	}
}
