using System;
using System.Linq;

namespace Plotter
{
	using System.Windows;
	using System.Windows.Media;

	public class TStripDecoder : AtomDecoder
	{
		//	Points of polygon that can be loaded from stream
		protected DependencyFloat[][] points;
		//	Decoders for points
		protected AtomDecoder[] decoders;

		//	Create decoder
		public TStripDecoder(DependencyObject obj, DependencyProperty prop, object[] ptdata)
			: base(obj, prop)
		{	//	Create collection (array) of points to plot
			// Holders stay in outline order; decoders fill them in strip order.
			points = ptdata.Select(pt => new DependencyFloat[] { new DependencyFloat(), new DependencyFloat() }).ToArray();
			//	Create decoders for points
			int len = points.Count();
			// The input alternates between the first half and the reversed second half, so strip
			// points 0,1,2,3 of four fill outline slots 0,3,1,2. This turns a zig-zag strip into
			// one polygon outline.
			decoders =
				Repeat.FlattenList(ptdata)
				.Zip(points.Take(len/2).Interleave(points.Skip(len/2).Reverse()), (meta, pt) =>
				{
					object[] data = Repeat.FlattenList((meta as Pt).Coords).ToArray();
					AtomDecoder[] ptdecoder = new AtomDecoder[] { FloatDecoder.Create(pt[0], DependencyFloat.ValueProperty, data[0]), FloatDecoder.Create(pt[1], DependencyFloat.ValueProperty, data[1]) };
					return ptdecoder;
				})
				.SelectMany(dec => dec)
				.Where(dec => dec != null)
				.ToArray();
			// Constant coordinates are already set, so the strip gets its points now; one with no
			// streamed point is shown too.
			SetPoints();
		}
		//	Operations
		public override void Decode(byte[] stream, ref int pos)
		{	foreach (AtomDecoder node in decoders)
				node.Decode(stream, ref pos);
			SetPoints();
		}
		private void SetPoints()
		{	//	Set value from points
			PointCollection pts = new PointCollection();
			foreach (DependencyFloat[] pt in points)
				pts.Add(new Point(pt[0].Value, pt[1].Value));
			SetValue(pts);
		}
		//	Returns null if the decoder has no valid points
		public static AtomDecoder Create(DependencyObject obj, DependencyProperty prop, object[] pts)
		{	TStripDecoder dec = new TStripDecoder(obj, prop, pts);
			// A strip whose points are all constant gets no decoder.
			if (dec.decoders.Any())
				return dec;
			else
				return null;
		}
	}
}
