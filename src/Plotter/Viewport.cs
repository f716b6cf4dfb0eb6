/*
 * Root of the XML plot: Associate builds the child nodes onto a canvas with a fresh Context and
 * caches the decoders they registered. Decode then shows the canvas and runs those decoders in
 * order, advancing pos through the frame's bytes.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace Plotter
{
	[XmlRoot("Plot.Viewport")]
	public class Viewport
	{
		//	Data read from XML file
		[XmlElement("Invariant", typeof(Invariant))]
		public object[] Boundaries;
		[XmlElement("Plot.Children")]
		public Children children;

		//	Data cached from construction process
		private Canvas viewport;
		private AtomDecoder[] DecodeStream;

		//	Operations
		public void Decode(byte[] stream, ref int pos)
		{
			if (viewport != null && DecodeStream != null)
			{	viewport.Visibility = Visibility.Visible;
				foreach (AtomDecoder dec in DecodeStream)
					dec.Decode(stream, ref pos);
			}
		}

		//	Associate with a canvas
		public void Associate(Canvas v)
		{	var Boundaries_inv = Boundaries.OfType<Invariant>();

			// Needs exactly four Invariant boundaries, the third and fourth giving width and
			// height; otherwise nothing is kept and Decode does nothing.
			if (Boundaries_inv.Count() == 4)
			{	viewport = v;
				viewport.Width = Boundaries_inv.ElementAt(2).Value;
				viewport.Height = Boundaries_inv.ElementAt(3).Value;

				Context c = new Context();

				foreach (Node item in children.Items.OfType<Node>())
					foreach (UIElement en in item.Construct(c))
						viewport.Children.Add(en);

				DecodeStream = c.DecodeStream.ToArray();
			}
		}
	}
}
