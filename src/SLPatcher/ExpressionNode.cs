/*
 * A composite expression: a panel of token controls whose generated texts are joined into one
 * expression. It saves and restores its tokens, and its vertical layout, through the patch XML
 * classes.
 */
namespace SLPatcher
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Resources;
    using System.Xml;

    public partial class ExpressionNode : UserControl, ExpressionBuilder, XmlSerializable
    {
        public ExpressionNode()
        {
            // Required to initialize variables
            InitializeComponent();
        }
        public virtual void ContentsChanged() { }

        /// <summary>
        /// Joins each child's text with single spaces, in child order, passing null as the source.
        /// Children "a", "+" and "b" give "a + b", and no children give the empty string. Every
        /// child must be an ExpressionBuilder.
        /// </summary>
        public string BuildExpression(ExpressionBuilderState state, ExpressionBuilder from)
        {
            string acc = "";
            bool first = true;
            foreach (UIElement elt in Tokens.Children)
            {
                if (!first)
                    acc += " ";
                else
                    first = false;

                acc += (elt as ExpressionBuilder).BuildExpression(state, null);
            }
            return acc;
        }
        public virtual void Serialize(PatchToXML xml)
        {
            // A horizontal layout writes no attribute; Restore treats a missing attribute as the
            // default orientation.
            if (Tokens.Orientation == Orientation.Vertical)
                xml.Writer.WriteAttributeString("Orientation", "Vertical");
            foreach (UIElement elt in Tokens.Children)
            {
                xml.ProcessNode(elt as XmlSerializable);
            }
        }
        public virtual void Restore(XMLToPatch archive, XmlReader xml)
        {
            if (xml.GetAttribute("Orientation") == "Vertical")
                Tokens.Orientation = Orientation.Vertical;

            // Adds one restored child for each element node the reader reaches, until Read returns
            // false.
            while (xml.Read())
            {
                if (xml.NodeType == XmlNodeType.Element)
                {
                    var x = archive.RestoreNode(xml);
                    Tokens.Children.Add(x as UIElement);
                }
            }
        }
        /// <summary>
        /// Runs the ContentsChanged hook once all children are in place.
        /// </summary>
        public virtual void RestoreComplete(XMLToPatch a)
        {
            ContentsChanged();
        }
    }
}
