/*
 * Builds a Polygon in the current fill from strip points. TStripDecoder maps streamed points to
 * vertices with the first half forward and the second half reversed, so four points s0..s3 become
 * the outline s0,s2,s3,s1.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Xml.Serialization;

namespace Plotter
{
	using System.Windows;
	using System.Windows.Shapes;

	[XmlTypeAttribute(TypeName="Plot.TStrip")]
	public class TStrip : Node
	{
		//	SPANK THE SERIALIZER!
		[XmlElement("Plot.Pt", typeof(Pt))]
		[XmlElement("Repeat", typeof(Repeat))]
		public object[] pts;
		private Polygon poly;

		public UIElement[] Construct(Context c)
		{	poly = new Polygon() { Fill = c.GetFill() };
			c.AddDecoder(TStripDecoder.Create(poly, Polygon.PointsProperty, Repeat.FlattenList(pts).OfType<Pt>().ToArray()));
			return new Polygon[] { poly };
		}

		public Node Clone()
		{	return new TStrip {	pts = pts };
		}
	}
}
