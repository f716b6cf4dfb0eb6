/*
 * Builds a Rectangle in the current fill. Origin entries feed Canvas.Left and Top and size entries
 * feed Width and Height, and their decoders are added in that order, which is the order values are
 * read each frame.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Xml.Serialization;

namespace Plotter
{
	[XmlTypeAttribute(TypeName="Plot.Rect")]
	public class Rect : Node
	{
		[XmlElement("Plot.Pt")]
		public Pt origin;
		[XmlElement("Plot.Sz")]
		public Sz size;
		private Rectangle rect;
		
		public UIElement[] Construct(Context c)
		{	rect = new Rectangle() { Fill = c.GetFill() };
			origin.ConstructDecoder(c, rect, Canvas.LeftProperty, Canvas.TopProperty);
			size.ConstructDecoder(c, rect, Rectangle.WidthProperty, Rectangle.HeightProperty);
			return new Rectangle[] { rect };
		}

		public Node Clone()
		{	return new Rect { origin = origin, size = size };
		}
	}
}
