/*
 * Describe a point (Pt) and a size (Sz) read from XML as lists of entries. Each entry is an Atom
 * for a value streamed each frame, an Invariant for a constant, or a trailing Repeat. Both turn
 * their flattened entries into float decoders, paired in order with the given target properties,
 * and ConstructDecoder adds to the Context the ones that need streamed data.
 */
using System;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Linq;
using System.Xml.Serialization;

namespace Plotter
{
	public class Atom
	{
		[XmlAttribute("Type")]
		public string Type;
	}
	public class Pt
	{
		[XmlElement("Repeat", typeof(Repeat))]
		[XmlElement("Atom", typeof(Atom))]
		[XmlElement("Invariant", typeof(Invariant))]
		public object[] Coords;

		public AtomDecoder[] ConstructDecoders(DependencyObject targetObj, params DependencyProperty[] targetProps)
		{
			// Zip stops at the shorter list, so entries beyond the property count are ignored, and
			// an Invariant entry sets its property at once and yields null.
			return Repeat.FlattenList(Coords).Zip(targetProps, (n, prop) => FloatDecoder.Create(targetObj, prop, n)).ToArray();
		}
		public void ConstructDecoder(Context c, DependencyObject targetObj, params DependencyProperty[] targetProps)
		{	foreach(AtomDecoder d in ConstructDecoders(targetObj, targetProps))
				c.AddDecoder(d);
		}
	}
	public class Sz
	{
		[XmlElement("Repeat", typeof(Repeat))]
		[XmlElement("Atom", typeof(Atom))]
		[XmlElement("Invariant", typeof(Invariant))]
		public object[] Dimensions;
		public AtomDecoder[] ConstructDecoders(DependencyObject targetObj, params DependencyProperty[] targetProps)
		{
			return Repeat.FlattenList(Dimensions).Zip(targetProps, (n, prop) => FloatDecoder.Create(targetObj, prop, n)).ToArray();
		}
		public void ConstructDecoder(Context c, DependencyObject targetObj, params DependencyProperty[] targetProps)
		{	foreach(AtomDecoder d in ConstructDecoders(targetObj, targetProps))
				c.AddDecoder(d);
		}
	}
}
