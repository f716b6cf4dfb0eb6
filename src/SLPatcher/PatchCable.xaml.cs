/*
 * Draws a cable between two sockets as a bezier curve on a canvas. The constructor binds both
 * endpoint dependency properties to each socket's CanvasPoint. Whenever a socket moves, the change
 * callback reruns UpdatePoints, which rebuilds the curve relative to the top-left of the two
 * endpoints and places the control there. If one socket is missing, both endpoints start at the
 * other socket's point.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace SLPatcher
{
	public partial class PatchCable : UserControl
	{
		/// <summary>
		/// Taken from a socket in the constructor; while it is null, UpdatePoints does nothing.
		/// </summary>
		public Canvas parentCanvas;

		/// <summary>
		/// The output socket given to the constructor; null while a cable is dragged from an input.
		/// </summary>
		public PatchSocket OutputSocket { get; private set; }

		private static void ConnectionMoved(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as PatchCable).UpdatePoints();
		}

		public static readonly DependencyProperty OutputConnectionProperty =
			DependencyProperty.Register("OutputConnection", typeof(Point), typeof(PatchCable), new PropertyMetadata(ConnectionMoved));

		public static readonly DependencyProperty InputConnectionProperty =
			DependencyProperty.Register("InputConnection", typeof(Point), typeof(PatchCable), new PropertyMetadata(ConnectionMoved));

		public Point OutputConnection
		{
			get { return (Point)GetValue(OutputConnectionProperty); }
			set { SetValue(OutputConnectionProperty, value); }
		}

		public Point InputConnection
		{
			get { return (Point)GetValue(InputConnectionProperty); }
			set { SetValue(InputConnectionProperty, value); }
		}

		/// <summary>
		/// Path points are relative to (minX, minY), and the control is placed at that point on the
		/// canvas.
		/// </summary>
		private void UpdatePoints()
		{
			if (parentCanvas == null)
				return;

			// Control points for the bezier curve shaping
			double minY = Math.Min(InputConnection.Y, OutputConnection.Y);
			double minX = Math.Min(InputConnection.X, OutputConnection.X);
			PathGeometry p = new PathGeometry();
			p.Figures.Add(new PathFigure() { StartPoint = new Point(OutputConnection.X - minX, OutputConnection.Y - minY) });

			double xoff = 0;
			// Half the vertical drop sets the pull of the control points. If the input is higher,
			// the value is tripled and also used as a sideways offset: a rise of 40 gives vdist
			// -20, then 60, and xoff 60.
			double vdist = (InputConnection.Y - OutputConnection.Y) / 2;
			if (vdist < 0)
			{
				vdist = -vdist * 3;
				xoff = vdist;
			}

			// Keeps the pull between 32 and 128, so short cables still curve and long ones stay
			// bounded.
			if (vdist < 32)
				vdist = 32;

			if (vdist > 128)
				vdist = 128;

			if (xoff > 128)
				xoff = 128;

			// The sideways offset is flipped so the loop bows outward whichever side the input is
			// on: each control point moves away from the other end.
			if (InputConnection.X < OutputConnection.X)
				xoff = -xoff;

			var segments = p.Figures[0].Segments;
			var bezierSegment = new BezierSegment();
			// Point1 pulls away from the output by +vdist, and Point2 pulls into the input from
			// -vdist.
			bezierSegment.Point1 = new Point(OutputConnection.X - xoff - minX, OutputConnection.Y + vdist - minY);
			bezierSegment.Point2 = new Point(InputConnection.X + xoff - minX, InputConnection.Y - vdist - minY);
			bezierSegment.Point3 = new Point(InputConnection.X - minX, InputConnection.Y - minY);
			segments.Add(bezierSegment);

			Curve.Data = p;
			SetValue(Canvas.LeftProperty, minX);
			SetValue(Canvas.TopProperty, minY);

			UpdateLayout();
		}

		public PatchCable(PatchSocket input, PatchSocket output)
		{
			InitializeComponent();
			OutputSocket = output;

			if (input != null)
			{
				// Refreshes the socket's point before binding, so the first bound value is
				// current.
				input.UpdateCanvasPoint();
				SetBinding(InputConnectionProperty, new Binding("CanvasPoint") { Source = input });
				parentCanvas = input.ParentCanvas;
			}

			if (output != null)
			{
				output.UpdateCanvasPoint();
				SetBinding(OutputConnectionProperty, new Binding("CanvasPoint") { Source = output });
				parentCanvas = output.ParentCanvas;
			}

			// The missing end copies the bound end, so the cable starts with zero length at that
			// socket.
			if(input == null)
				InputConnection = OutputConnection;

			if(output == null)
				OutputConnection = InputConnection;

			UpdatePoints();

			// A z-index of 10 draws the cable above canvas children with a lower z-index.
			SetValue(Canvas.ZIndexProperty, 10);
		}
	}
}
