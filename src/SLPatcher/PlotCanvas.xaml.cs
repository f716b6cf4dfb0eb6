/*
 * Hosts a resizable plot whose contents arrive as messages. Generate gives the plot a unique
 * address and listens at its /typeinfo subaddress. When Receive gets an XML viewport description
 * there, it builds a ViewportDecoder, registers it at the base address, and rebuilds the plot on
 * the UI thread. The decoder then decodes later data messages into that viewport.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Xml.Serialization;
using System.Xml;
using System.Globalization;

namespace SLPatcher
{
	public partial class PlotCanvas : UserControl, Visualizer, OscRecipient, XmlSerializable
    {
		private string path;
		public string MethodPath { get { return path; } }
		private static int uid = 0;
		
		private ViewportDecoder decoder;
		
		public PlotCanvas() {
			InitializeComponent();
			// These locals are shared by the three handlers below and carry one drag from press to
			// release.
			Point ResizeStart = new Point();
			bool Resizing = false;
			Size OriginalSize = new Size();
			ResizeHandle.MouseLeftButtonDown += new MouseButtonEventHandler(delegate(Object src, MouseButtonEventArgs e) {
				ResizeStart = e.GetPosition(this);
				OriginalSize = new Size(PlotColumn.Width.Value, PlotRow.Height.Value);
				Resizing = true;
				(src as UIElement).CaptureMouse();
				e.Handled = true;
			});
			ResizeHandle.MouseLeftButtonUp += new MouseButtonEventHandler(delegate(Object src, MouseButtonEventArgs e) {
				Resizing = false;
				(src as UIElement).ReleaseMouseCapture();
				e.Handled = true;
			});
			ResizeHandle.MouseMove += new MouseEventHandler(delegate(Object src, MouseEventArgs e) {
				if (Resizing) {
					Point p = e.GetPosition(this);
					double width = OriginalSize.Width + (p.X - ResizeStart.X);
					double height = OriginalSize.Height + (p.Y - ResizeStart.Y);
					
					// Shift keeps the plot's aspect ratio, led by the larger side: for a 200x100
					// plot dragged to 300x120, height becomes 300*100/200 = 150. Both sides are
					// then held at 8 or more.
					if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) {
						if (width > height) {
							height = width * Plot.Height / Plot.Width;
						} else {
							width = height * Plot.Width / Plot.Height;
						}
					}
					if (width < 8) { width = 8; }
					if (height < 8) { height = 8; }
					PlotRow.Height = new GridLength(height);
					PlotColumn.Width = new GridLength(width);
				}
			});
		}
		
		public void Serialize(PatchToXML archive) {
			// The r format writes text that parses back to the same double.
			archive.Writer.WriteAttributeString("Width", PlotColumn.Width.Value.ToString("r", CultureInfo.InvariantCulture));
			archive.Writer.WriteAttributeString("Height", PlotRow.Height.Value.ToString("r", CultureInfo.InvariantCulture));
		}
		
		public void RestoreComplete(XMLToPatch x) { }
		
		public void Restore(XMLToPatch archive, XmlReader xml) {
			double resulting;
			// A missing or malformed attribute leaves that size unchanged.
			if (double.TryParse(xml.GetAttribute("Width"), NumberStyles.Float, CultureInfo.InvariantCulture, out resulting)) {
				PlotColumn.Width = new GridLength(resulting);
			}
			if (double.TryParse(xml.GetAttribute("Height"), NumberStyles.Float, CultureInfo.InvariantCulture, out resulting)) {
				PlotRow.Height = new GridLength(resulting);
			}
		}
		
		public void Generate(ExpressionBuilderState state) {
			// The static counter keeps addresses distinct across instances, e.g. /GUI/ns/plot3 for
			// namespace ns, unique name plot and counter 3.
			path = string.Format("/GUI/{1}/{0}{2}", 
			                    state.GetUniqueName(typeof(PlotCanvas), "plot"), 
			                    state.Namespace,
			                    uid++);
			MainPage.Singleton.RegisterOscRecipient(path + "/typeinfo", this);
		}
		
		public bool Receive(byte[] msg, int offset) {
			object res = OsDecoder.DecodeBinary(msg, offset);
			// Only a string payload that deserializes to a Viewport is handled; anything else
			// returns false.
			if (res is string) {
				string xml = res as string;
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(Plotter.Viewport));
                var vp = serializer.Deserialize(XmlReader.Create(new StringReader(xml))) as Plotter.Viewport;
                if (vp != null) {
					decoder = new ViewportDecoder(vp);
					MainPage.Singleton.RegisterOscRecipient(path,  decoder);
                    // The plot is rebuilt through the dispatcher, and any error there is
                    // swallowed.
                    Dispatcher.BeginInvoke(new Action(() => {
                        try {
							Plot.Visibility = Visibility.Collapsed;
							Plot.Children.Clear();
							vp.Associate(this.Plot);
						} catch(Exception) {}
                    }));
                    return true;
                }
			}
			return false;
		}
	}

    class ViewportDecoder : OscRecipient {
		Plotter.Viewport view;
		public bool Receive(byte[] recv, int offset) {
			// The buffer is copied because decoding runs later on the UI thread.
			byte[] msg = recv.ToArray();
			MainPage.Singleton.Dispatcher.BeginInvoke(new Action(()=>{
				try {
					while (msg[offset] != 0) offset++;
					offset = (offset + 4) & ~3;
					view.Decode(msg, ref offset);
				} catch(Exception) { }
			}));
			// Reports the message as handled before decoding has run.
			return true;
		}
		public ViewportDecoder(Plotter.Viewport v) {
			view = v;
		}
	}
	
}
