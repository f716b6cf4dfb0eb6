using System.Linq;

namespace Plotter
{
	using System.Windows;
	using System.Windows.Media;

	public class PolygonDecoder : AtomDecoder
	{
		//	Points of polygon that can be loaded from stream
		protected DependencyFloat[][] points;
		//	Decoders for points
		protected AtomDecoder[] decoders;
		
		//	Create decoder
		protected PolygonDecoder(DependencyObject obj, DependencyProperty prop, object[] ptdata) : base(obj, prop)
		{	//	Create collection (array) of points to plot
			// One x/y holder pair per point, in the given order.
			points = ptdata.Select(pt => new DependencyFloat[]{new DependencyFloat(), new DependencyFloat()}).ToArray();

			//	Create decoders for points
			decoders = 
				Repeat.FlattenList(ptdata)
				.Zip(points, (meta, pt) => 
				{	object[] data = Repeat.FlattenList((meta as Pt).Coords).ToArray();
					// Each point needs at least two coordinates; entries after the first two are
					// ignored.
					AtomDecoder[] ptdecoder = new AtomDecoder[] { FloatDecoder.Create(pt[0], DependencyFloat.ValueProperty, data[0]), FloatDecoder.Create(pt[1], DependencyFloat.ValueProperty, data[1]) };
					return ptdecoder;
				})
				.SelectMany(dec => dec)
				.Where(dec => dec != null)
				.ToArray();
			// Constant coordinates are already set, so the polygon gets its points now; one with
			// no streamed point is shown too.
			SetPoints();
		}
		public static AtomDecoder Create(DependencyObject obj, DependencyProperty prop, object[] pts)
		{	PolygonDecoder dec = new PolygonDecoder(obj, prop, pts);
			// Returning null for a fully constant polygon keeps it out of the decode stream.
			if (dec.decoders.Any())
				return dec;
			else
				return null;
		}
		//	Operations
		public override void Decode(byte[] stream, ref int pos)
		{	foreach (AtomDecoder node in decoders)
				node.Decode(stream, ref pos);
			SetPoints();
		}
		private void SetPoints()
		{	// A new collection is built each frame and assigned as a whole to the Points property.
			PointCollection pts = new PointCollection();
			foreach (DependencyFloat[] pt in points)
				pts.Add(new Point(pt[0].Value, pt[1].Value));
			SetValue(pts);
		}
	}
}
