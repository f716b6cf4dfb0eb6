/*
 * Scopes a fill colour over its children: Construct builds a brush whose colour comes from the
 * colour decoder, pushes it as the current fill, builds the children and pops it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Serialization;

namespace Plotter
{
	[XmlTypeAttribute(TypeName="Plot.Fill")]
	public class Fill : Node
	{
		//	Serializable properties
		[XmlElement("Plot.RGBA")]
		public RGBA color;
		[XmlElement("Plot.Children")]
		public Children children;

		//	Unserializable fields
		[XmlIgnore]
		private List<DependencyObject> FillContext = new List<DependencyObject>();
		private SolidColorBrush FillBrush;
		
		public void RegisterDestination(DependencyObject obj)
		{	FillContext.Add(obj);
		}
		public UIElement[] Construct(Context c)
		{	FillBrush = new SolidColorBrush();
			c.AddDecoder(color.ConstructDecoder(c, FillBrush, SolidColorBrush.ColorProperty));
			c.PushFill(FillBrush);
				// ToArray makes the children build before PopFill; left lazy, they would be built
				// later with the outer fill.
				UIElement[] elem = children.Items.SelectMany(i => (i as Node).Construct(c)).ToArray();
			c.PopFill();
			return elem;
		}

		public Node Clone()
		{	return new Fill
			{	color = color,
				children = children.Clone()
			};
		}
	}
}
