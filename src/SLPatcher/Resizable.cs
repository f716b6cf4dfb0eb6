/*
 * Contract for elements with adjustable width, height and a resize-grouping key.
 */
using System.Windows;
using System.Windows.Controls;


namespace SLPatcher
{
	public interface Resizable {
		 double AdjustableWidth { set; get;}
		 double AdjustableHeight { set; get;}
		 object ResizeGroupKey { get; }
	}
}
