/*
 * Builds a Polygon in the current fill, its points set by a PolygonDecoder. Only a trailing Repeat
 * is expanded, other non-Pt entries are dropped, and a null decoder (no streamed coordinate) is
 * not added.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Xml.Serialization;

namespace Plotter
{
	[XmlTypeAttribute(TypeName="Plot.Poly")]
	public class Poly : Node
	{
		//	SPANK THE SERIALIZER!
		[XmlElement("Plot.Pt", typeof(Pt))]
		[XmlElement("Repeat", typeof(Repeat))]
		public object[] pts;
		private Polygon poly;
		
		public UIElement[] Construct(Context c)
		{	poly = new Polygon() { Fill = c.GetFill() };
			c.AddDecoder(PolygonDecoder.Create(poly, Polygon.PointsProperty, Repeat.FlattenList(pts).OfType<Pt>().ToArray()));
			return new Polygon[] { poly };
		}

		public Node Clone()
		{	return new Poly {	pts = pts };
		}
	}
}
