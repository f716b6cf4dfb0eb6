/*
 * User control holding one expression element. When it is built, the expression is either inlined
 * or hoisted into a temporary variable. Mouse handlers track a press for shake detection.
 * Serialize writes the socket label, the out-of-order flag, the foreground color and the child;
 * Restore reads them back in that order.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SLPatcher
{
	
	/// <summary>
	/// DetachableExpr
	/// </summary>
	public partial class DetachableExpr : UserControl, ExpressionBuilder, XmlSerializable
    {
		
        public string BackSocketLabel {
            get { return backSocketLabel; }
        }
        public bool OutOfOrder {
            get { return outOfOrder; }
        }

        /// <summary>
        /// The content becomes child 0 of ExprHolder, which BuildExpression and Serialize both
        /// read.
        /// </summary>
        public DetachableExpr(string socket, bool attach, UIElement content) : this() {
            backSocketLabel = socket;
            outOfOrder = attach;
            ExprHolder.Children.Add(content);
        }

        public DetachableExpr() {

            this.InitializeComponent();
            
            this.MouseEnter += delegate (object src, MouseEventArgs e) {
              // Hover shows a faint white tint with an alpha of 0x10; leaving the control clears
              // it.
              ExprBorder.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x10, 0xFF, 0xFF, 0xFF));
            };
            this.MouseLeave += delegate (object src, MouseEventArgs e) {
              ExprBorder.Background = new System.Windows.Media.SolidColorBrush(Colors.Transparent);
            };


            this.MouseLeftButtonDown += delegate (object dsrc, MouseButtonEventArgs de) {
                shaking = true;
                // Positions are taken relative to the root (null), and the counter restarts with
                // each press. Leaving or releasing ends tracking.
                PrevMouse = DragStart = de.GetPosition(null);
                movementCounter = 0;
            };
            this.MouseLeave += delegate (object dsrc, MouseEventArgs de) {
                shaking = false;
            };
            this.MouseLeftButtonUp += delegate(object dsrc, MouseButtonEventArgs de) {
                shaking = false;
            };
        }

        public Point DragStart;
        public Point PrevMouse;
        public bool shaking;
        public double movementCounter;

        string backSocketLabel;
        bool outOfOrder;
        public string BuildExpression(ExpressionBuilderState state, ExpressionBuilder from) {
            var subExpr = ExprHolder.Children[0] as ExpressionBuilder;
            if (OutOfOrder) {
                // The sub-expression is named "rtmpvar" plus a new UID and queued with this
                // control in OutOfOrder, and only the name is returned for use here.
                state.KnownExpressions.Add(subExpr, "rtmpvar" + state.GetUID());
                state.OutOfOrder.Add(Tuple.Create(subExpr, (ExpressionBuilder)this));
                return state.KnownExpressions[subExpr];
            }
            // Otherwise the sub-expression is built inline, with this control passed as its
            // source.
            return subExpr.BuildExpression(state, this);
        }

        public void Serialize(PatchToXML xml) {
            xml.Writer.WriteAttributeString("BackSocket", BackSocketLabel);
            xml.Writer.WriteAttributeString("OutOfOrder", OutOfOrder.ToString());
            // The foreground must be a SolidColorBrush; its color is written as "#AARRGGBB" text,
            // and Restore drops the '#' and parses the hex.
            xml.Writer.WriteAttributeString("Foreground", ((System.Windows.Media.SolidColorBrush)this.GetValue(Control.ForegroundProperty)).Color.ToString());
            xml.ProcessNode(ExprHolder.Children[0] as XmlSerializable);
            
        }

        public void Restore(XMLToPatch archive, System.Xml.XmlReader xml) {
            backSocketLabel = xml.GetAttribute("BackSocket");
            // Attributes are read before moving to the child element, since the reader leaves this
            // element's attributes behind.
            outOfOrder = Boolean.Parse(xml.GetAttribute("OutOfOrder"));

            this.SetValue(Control.ForegroundProperty, new System.Windows.Media.SolidColorBrush(UInt32.Parse(xml.GetAttribute("Foreground").Substring(1), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture).ToColor()));
            // The reader moves to the ExpressionNode descendant, and the restored node becomes the
            // single child.
            xml.ReadToDescendant("ExpressionNode");
            ExprHolder.Children.Add(archive.RestoreNode(xml) as UIElement);
        }


        public void RestoreComplete(XMLToPatch archive) { }
	}
}
