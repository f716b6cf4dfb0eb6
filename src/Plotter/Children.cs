/*
 * Holds a node's child elements from XML and expands each Repeat as the array is assigned, so
 * later code only sees ordinary nodes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Plotter
{
	public class Children
	{
		private object[] items;
		//	DESERIALIZE-ONLY PROPERTY!
		[XmlElement("Plot.Fill", typeof(Fill))]
		[XmlElement("Plot.Rect", typeof(Rect))]
		[XmlElement("Plot.Poly", typeof(Poly))]
		[XmlElement("Plot.TStrip", typeof(TStrip))]
		[XmlElement("Plot.Trans", typeof(Translate))]
		[XmlElement("Plot.Rot", typeof(Rotate))]
		[XmlElement("Plot.Scl", typeof(Scale))]
		[XmlElement("Repeat", typeof(Repeat))]
		public object[] Items
		{
			get { return items; }
			set
			{	var lst = new List<object>();
				foreach (var d in value)
					if (d is Repeat)
					{	Repeat r = d as Repeat;
						// Each copy is a separate clone of Contents, so repeated nodes get their
						// own shapes and decoders; a Count of zero adds nothing.
						for (int i = 0; i < r.Count; i++)
							lst.Add((r.Contents as Node).Clone());
					}
					else
						lst.Add(d);
				items = lst.ToArray();
			}
		}

		[XmlIgnore]
		public Node this[int index]
		{	get { return Items[index] as Node; }
			set { Items[index] = value; }
		}
		/// <summary>
		/// Entries that are not Node are dropped from the copy.
		/// </summary>
		public Children Clone()
		{	return new Children() { items = items.OfType<Node>().Select(n => n.Clone()).ToArray() };
		}
	}
}
