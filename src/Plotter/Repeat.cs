/*
 * Repeat stands for Count copies of one entry and Invariant for a constant; FlattenList expands a
 * list's last entry only when it is a Repeat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Plotter
{
	public class Repeat
	{
		[XmlAttribute]
		public int Count;

		//	SPANK THE SERIALIZER!
		[XmlElement("Plot.Fill", typeof(Fill))]
		[XmlElement("Plot.Rect", typeof(Rect))]
		[XmlElement("Plot.Poly", typeof(Poly))]
		[XmlElement("Plot.TStrip", typeof(TStrip))]
		[XmlElement("Plot.Trans", typeof(Translate))]
		[XmlElement("Plot.Rot", typeof(Rotate))]
		[XmlElement("Plot.Scl", typeof(Scale))]
		[XmlElement("Plot.Pt", typeof(Pt))]
		[XmlElement("Plot.Sz", typeof(Sz))]
		[XmlElement("Repeat", typeof(Repeat))]
		[XmlElement("Atom", typeof(Atom))]
		[XmlElement("Invariant", typeof(Invariant))]
		public object Contents;
		/// <summary>
		/// [A, Repeat{Count=3, Contents=B}] gives A,B,B,B, with the same B instance three times; an
		/// empty list throws from Last().
		/// </summary>
		public static IEnumerable<object> FlattenList(IEnumerable<object> list)
		{	if (list.Last() is Repeat)
				return list.Take(list.Count() - 1).Concat(Enumerable.Repeat((list.Last() as Repeat).Contents, (list.Last() as Repeat).Count));
			else
				return list;
		}
	}

	public class Invariant
	{
		[XmlAttribute]
		public double Value;
	}
}
