/*
 * Models a connection point on a patch node. It tracks its anchor in canvas coordinates for
 * drawing cables, resolves the upstream node when building expressions, and saves its links as
 * XML. SetupCanvasListener binds two private listener properties to the owning node's Canvas.Left
 * and Canvas.Top, so moving the node, like any layout pass, refreshes CanvasPoint. An input socket
 * follows its single connection to the other socket's node, or, when OutOfOrder is set, hands back
 * a reserved variable and queues that node in the builder state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Data;

namespace SLPatcher{
	public partial class PatchSocket : UserControl, ExpressionBuilder, XmlSerializable
    {
		public enum SocketType { Input, Output }
		public delegate void ConnectionChangeHandler(PatchSocket socket, bool isConnect);
		
		// traditional property
		public string Label {
			get { return (string)GetValue(LabelProperty); }
			set { SetValue(LabelProperty, value); }
		}
		public static readonly DependencyProperty LabelProperty = DependencyProperty.Register("Label", typeof(string), typeof(PatchSocket), null);
		
		// bindable info
		public Point CanvasPoint {
			get { return (Point) GetValue(CanvasPointProperty); }
			private set { SetValue(CanvasPointProperty, value); }
		}
		public static readonly DependencyProperty CanvasPointProperty = DependencyProperty.Register("CanvasPoint", typeof(Point), typeof(PatchSocket), null);

		
		// fields
		private Canvas canvas;
		private PatchNode canvasNode;
		public bool OutOfOrder;
		public SocketType Type;

		/// <summary>
		/// One converter instance serves every socket, and it keeps no state.
		/// </summary>
		private static BrushConverter myBrushConverter = new BrushConverter();
        // internal getters
        public Canvas ParentCanvas { get { return canvas; } }
		public PatchNode CanvasNode { get { return canvasNode; } }
		
		// events
		public event ConnectionChangeHandler ConnectionChange;
		/// <summary>
		/// Raises ConnectionChange when there are subscribers; with none it does nothing.
		/// </summary>
		public void UpdateConnections(bool isConnect = false) {
			if (ConnectionChange != null) {
				ConnectionChange(this, isConnect);
			}
		}

		// adjacent connections
		public List<Tuple<PatchSocket, PatchCable>>
			Connections = new List<Tuple<PatchSocket, PatchCable>>();
		
		// constructor
		public PatchSocket() {
            this.InitializeComponent();
            // The original fill is kept so the hover handlers can put it back.
            Brush Bright = Socket.Fill;
			// On enter the fill becomes the darkened foreground and the stroke takes the original
			// fill. Leaving binds the stroke to the darkened foreground and restores the fill, so
			// hovering swaps the two colors and shows the label.
			this.MouseEnter += new MouseEventHandler(delegate(Object src, MouseEventArgs e) {
			                                         	Socket.SetBinding(Ellipse.FillProperty, new Binding("Foreground") { Converter = myBrushConverter, ConverterParameter="SocketRing" });
			                                         	Socket.Stroke = Bright;
				LabelPad.Visibility = Visibility.Visible;
			});
			this.MouseLeave += new MouseEventHandler(delegate(Object src, MouseEventArgs e) {
			                                         	Socket.SetBinding(Ellipse.StrokeProperty, new Binding("Foreground") { Converter = myBrushConverter, ConverterParameter="SocketRing" });
			                                         
			                                         	
			                                         	Socket.Fill = Bright;
				LabelPad.Visibility = Visibility.Collapsed;
			});
			// Any layout change recomputes the cable anchor.
			this.LayoutUpdated += new EventHandler(delegate(Object src, EventArgs e) {
				UpdateCanvasPoint();
			});
		}
		
		public void SetupCanvasListener(Canvas c, PatchNode n) {
			canvas = c;
			canvasNode = n;
			SetBinding(CanvasLeftListener, new Binding("(Canvas.Left)") { Source = canvasNode });
			SetBinding(CanvasTopListener, new Binding("(Canvas.Top)") { Source = canvasNode });
		}
		public void ClearConnectionListener() {
			// Drops every subscriber at once.
			ConnectionChange = null;
		}
		public void ClearCanvasListener() {
			canvas = null;
			canvasNode = null;
			ClearValue(CanvasLeftListener);
			ClearValue(CanvasTopListener);
		}
		
		/// <summary>
		/// The stored value is not used; the change callback is what lets node movement reach
		/// UpdateCanvasPoint.
		/// </summary>
		private static readonly DependencyProperty CanvasTopListener = 
			DependencyProperty.RegisterAttached("CanvasTopListener", typeof(double), typeof(PatchNode), 
			                                    new PropertyMetadata(new PropertyChangedCallback(CanvasCoordsChanged)));
		
		private static readonly DependencyProperty CanvasLeftListener =
			DependencyProperty.RegisterAttached("CanvasLeftListener", typeof(double), typeof(PatchNode), 
			                                    new PropertyMetadata(new PropertyChangedCallback(CanvasCoordsChanged)));
		                                        
		/// <summary>
		/// Skipped while there is no canvas or the canvas is hidden. The anchor is the socket
		/// center moved up 2.75 for inputs and down 3.25 for outputs, so a 20x20 input maps local
		/// (10, 7.25) into canvas coordinates.
		/// </summary>
		public void UpdateCanvasPoint() {
			if (canvas != null && canvas.Visibility == Visibility.Visible) {
				Point localPoint = new Point(ActualWidth / 2,
				                             ActualHeight / 2 + (Type == SocketType.Input ? -2.75 : +3.25));
				try {
					GeneralTransform xform = TransformToVisual(canvas);
					CanvasPoint = xform.Transform(localPoint);
				} catch (ArgumentException) {
                        // TransformToVisual throws ArgumentException when the canvas is not an
                        // ancestor. The socket then adopts the first Canvas among its visual
                        // ancestors, or none, and the point waits for the next update.
                        var canvases = VisualLinq.VisualAncestors(this).OfType<Canvas>();
                        if (canvases.Any()) 
                        {
                            canvas = canvases.First();
                        } else {
						canvas = null;
					}
				}
			}
		}

		private static void CanvasCoordsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			(d as PatchSocket).UpdateCanvasPoint();
		}

        // expression building
        public string BuildExpression(ExpressionBuilderState state, ExpressionBuilder from) {
            // An input may have at most one connection; a second one throws.
            if (Connections.Any()) {
                if (Connections.Skip(1).Any()) {
                    throw new Exception("Too many connections from input socket");
                }
                PatchNode node = Connections[0].Item1.CanvasNode;
                // Feedback links are not followed here. The upstream node gets an rtmpvar name
                // once and is queued with this socket in state.OutOfOrder, and later calls reuse
                // that name.
                if (OutOfOrder) {
                    if (!state.KnownExpressions.ContainsKey(node)) {
                        state.KnownExpressions.Add(node, "rtmpvar" + state.GetUID());
                        state.OutOfOrder.Add(Tuple.Create<ExpressionBuilder, ExpressionBuilder>(node, this));
                    }
                    return state.KnownExpressions[node];
                } 
                return node.BuildExpression(state, this);
            }
            // An unconnected socket that is partly transparent yields no text. Otherwise it is
            // painted red and yields a raising call, e.g. Raise("Socket 'x' not connected") for
            // label x.
            if (this.Opacity < 1.0)
            {
                return "";
            }
			Color sockColor = Color.FromArgb(0xc0, 0x80, 0, 0);
			Color highlightColor = Color.FromArgb(0xe0, 0xff, 0x40, 0x40);
			Socket.Stroke = new SolidColorBrush(sockColor);
			Socket.Fill = new SolidColorBrush(highlightColor);
            return "Raise(\"" + string.Format("Socket '{0}' not connected", this.Label) + "\")";
        }
		
		// serialization
		public virtual void Serialize(PatchToXML xml) {
			// Inputs write each linked socket whose node is inside the archive's scope, while
			// outputs write their owning node instead.
			if (Type == SocketType.Input) {
				xml.Writer.WriteAttributeString("SocketType", "Input");
				xml.SerializeProperty("Label", Label);
				xml.Writer.WriteAttributeString("OutOfOrder", OutOfOrder.ToString());
				foreach (Tuple<PatchSocket, PatchCable> connTuple in this.Connections) {
					if (xml.IsInScope(connTuple.Item1.CanvasNode)) {
						xml.ProcessNode(connTuple.Item1);
					}
				}
			} else {
				xml.Writer.WriteAttributeString("SocketType", "Output");
				xml.SerializeProperty("Label", Label);
				xml.Writer.WriteAttributeString("OutOfOrder", OutOfOrder.ToString());
				xml.ProcessNode(this.canvasNode);
			}
		}
		public virtual void Restore(XMLToPatch archive, XmlReader xml) {
			Label = xml.GetAttribute("Label");
			// bool.Parse accepts the True/False text that Serialize writes.
			OutOfOrder = bool.Parse(xml.GetAttribute("OutOfOrder"));
			if (xml.GetAttribute("SocketType") == "Input") {
				Type = PatchSocket.SocketType.Input;
				while (xml.Read()) {
					if (xml.NodeType == XmlNodeType.Element) {
						// Each child element restores the socket at the other end, which must be
						// of the opposite type, and it is stored with a null cable.
						PatchSocket other = archive.RestoreNode(xml) as PatchSocket;
						if (other.Type == this.Type) {
							throw new Exception("Input connected to input!");
						}
						this.Connections.Add(Tuple.Create(other, (PatchCable)null));
					}
				}
			} else {
				Type = PatchSocket.SocketType.Output;
				// Child elements of an output are restored for their effect, and the results are
				// not kept here.
				while (xml.Read()) {
					if (xml.NodeType == XmlNodeType.Element)
						archive.RestoreNode(xml);
				}
			}
		}
		public void RestoreComplete(XMLToPatch archive) {
			if (Type == SocketType.Input) {
				// Input labels are lifted 20 units above the socket.
				this.LabelPad.SetValue(Canvas.TopProperty, -20.0);
			}
		}
	}
}
