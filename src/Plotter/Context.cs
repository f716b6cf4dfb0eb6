/*
 * Carries the state shared while a node tree is built: the decoders in the order nodes add them,
 * which becomes the per-frame decode order, and a stack of fill brushes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Plotter
{
	public class Context
	{
		//	Collection of decoders built during construction
		public List<AtomDecoder> DecodeStream = new List<AtomDecoder>();
		/// <summary>
		/// Starts with light gray, so shapes outside any Fill get that colour; pushes and pops must
		/// pair up.
		/// </summary>
		private Stack<SolidColorBrush> FillStack = new Stack<SolidColorBrush>();
		//	Initialize context
		public Context()
		{	FillStack.Push(new SolidColorBrush(Colors.LightGray));
		}
		//	Context functions
		public void PushFill(SolidColorBrush br) { FillStack.Push(br); }
		public void PopFill() { FillStack.Pop(); }
		public SolidColorBrush GetFill() { return FillStack.Peek(); }
		//	Accessors
		public void AddDecoder(AtomDecoder dec)
		{	if (dec != null)
				DecodeStream.Add(dec);
		}
	}
}
