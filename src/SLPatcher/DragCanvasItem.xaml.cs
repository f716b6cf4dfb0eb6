/*
 * Provides an empty UserControl base class that patch nodes derive from.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
namespace SLPatcher
{
    public class DragCanvasItem : UserControl
    {
        public DragCanvasItem()
        {
        }
	}
}
