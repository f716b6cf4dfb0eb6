/*
 * Turns a patch node into one assignment line of generated program text and saves or restores it
 * as XML. BuildExpression names the node with a temporary variable and asks its root expression
 * node for the right-hand side. It records where that line starts in the program for debug
 * mapping. Serialize writes position, color, the root node and then an Outputs element of output
 * sockets, and Restore must read them back in that order.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SLPatcher
{
    public partial class PatchNode : DragCanvasItem, ExpressionBuilder, XmlSerializable
    {
        public static readonly DependencyProperty SelectedProperty = DependencyProperty.RegisterAttached("Selected", typeof(bool), typeof(MainPage), new PropertyMetadata(false));

        public PatchNode() {
            this.InitializeComponent();
        }

        /* builds expression text from graph */

        public virtual string BuildExpression(ExpressionBuilderState state, ExpressionBuilder from = null) {
            // Pending out-of-order work is settled first. A node that already has a name then
            // returns its variable instead of emitting a second assignment.
            state.ProcessOutOfOrder(this);
            if (state.KnownExpressions.ContainsKey(this)) {
                return state.KnownExpressions[this];
            }
            // The name is stored before the root is built, so if building the root reaches this
            // node again it gets the name back instead of recursing without end; with UID 3 the
            // name is tempvar3.
            string str = "tempvar" + state.GetUID();
            state.KnownExpressions.Add(this, str);
            string item = this.RootNode.BuildExpression(state, this);
            // The offset is taken before appending, so it marks where this node's line starts;
            // with Program 40 characters long the map gets (40, this) and the line follows.
            state.DebugSourceMap.Add(Tuple.Create<int, ExpressionBuilder>(state.Program.Length, this));
            state.Program.AppendFormat("{0} = {1}\n", str, item);
            return str;
        }
     
        /* serialization methods */

        public virtual void Serialize(PatchToXML archivist) {
            XmlWriter writer = archivist.Writer;
            // Coordinates use invariant culture so the decimal separator survives the round trip
            // through Restore, and the color is written as Color's #AARRGGBB text.
            archivist.SerializeProperty
                ("Canvas.Left", ((double) this.GetValue(Canvas.LeftProperty)).ToString(CultureInfo.InvariantCulture));
            archivist.SerializeProperty
                ("Canvas.Top", ((double) this.GetValue(Canvas.TopProperty)).ToString(CultureInfo.InvariantCulture));
            archivist.SerializeProperty
                ("Foreground", (this.GetValue(Control.ForegroundProperty) as SolidColorBrush).Color.ToString());
            archivist.ProcessNode(this.RootNode);
            writer.WriteStartElement("Outputs");
            foreach (UIElement element in this.OutputSockets.Children) {
                archivist.ProcessNode(element as XmlSerializable);
            }
            writer.WriteEndElement();
        }

        public virtual void RestoreComplete(XMLToPatch r) { }

        public virtual void Restore(XMLToPatch archive, XmlReader node) {
            // Restored positions are shifted by the archive's left and top offsets.
            this.SetValue(Canvas.LeftProperty, archive.LeftOffset + 
                double.Parse(node.GetAttribute("Canvas.Left"), CultureInfo.InvariantCulture));
            this.SetValue(Canvas.TopProperty, archive.TopOffset + 
                double.Parse(node.GetAttribute("Canvas.Top"), CultureInfo.InvariantCulture));
            // Drops the leading # and parses the rest as hexadecimal.
            string uintString = node.GetAttribute("Foreground").Substring(1);
            this.SetValue(Control.ForegroundProperty, 
                new SolidColorBrush(uint.Parse(uintString, 
                        NumberStyles.HexNumber, 
                        CultureInfo.InvariantCulture)
                    .ToColor()));
            // Reads follow the order Serialize wrote: the ExpressionNode first, then its sibling
            // Outputs.
            node.ReadToDescendant("ExpressionNode");
            XmlReader exprNode = node.ReadSubtree();
            exprNode.Read();
            this.RootNode.Restore(archive, exprNode);
            exprNode.Close();
            node.ReadToNextSibling("Outputs");
            XmlReader subtree = node.ReadSubtree();
            subtree.Read();
            // The first Read sits on Outputs itself, and each child element then becomes a
            // restored output socket.
            while (subtree.Read()) {
                if (subtree.NodeType == XmlNodeType.Element) {
                    this.OutputSockets.Children.Add(archive.RestoreNode(subtree) as UIElement);
                }
            }
            subtree.Close();
        }



    }
}
