/*
 * Builds a transform node, and any chain of transforms nested as sole children, into one Canvas
 * whose RenderTransform combines them all. The innermost transform's children are constructed
 * inside that Canvas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Plotter
{
	public abstract class PlotTransform : Node
	{
		public abstract Children TransformChildren { get; }
		public abstract Transform ConstructTransform(Context c);

		public UIElement[] Construct(Context c)
		{
			List<Transform> transforms = new List<Transform>();
			PlotTransform current = this;
			while (true)
			{	transforms.Add(current.ConstructTransform(c));
				if (current.TransformChildren.Items.Count() == 1 && current.TransformChildren.Items[0] is PlotTransform)
					current = current.TransformChildren.Items[0] as PlotTransform;
				else
					break;
			}

			Transform trans = null;
			if (transforms.Count() > 1)
			{	TransformGroup tg = new TransformGroup();
				// A TransformGroup applies its children first to last, so reversing makes inner
				// transforms apply first; a Trans holding a Rot rotates, then translates.
				transforms.Reverse();
				foreach (Transform t in transforms)
					tg.Children.Add(t);
				trans = tg;
			}
			else
				trans = transforms.First();

			Canvas resultCanvas = new Canvas() { RenderTransform = trans };

			foreach (UIElement el in current.TransformChildren.Items.SelectMany(i => (i as Node).Construct(c)))
				resultCanvas.Children.Add(el);

			return new Canvas[] { resultCanvas };
		}
		public virtual Node Clone() { return null; }
	}
}
