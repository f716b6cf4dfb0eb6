/*
 * Returns the text box content as the built expression, ignoring the builder state and the calling
 * builder. The same text is written as a Text attribute on save and read back from that attribute
 * on restore.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Xml;
using System.Xml.Serialization;

namespace SLPatcher
{
    public partial class MultilineExpr : UserControl, ExpressionBuilder, XmlSerializable
    {
        public MultilineExpr()
        {
            InitializeComponent();
        }

        public String BuildExpression(ExpressionBuilderState state, ExpressionBuilder from)
        {
            return ContentText.Text;
        }

        public void Serialize(PatchToXML xml)
        {
            xml.Writer.WriteAttributeString("Text", ContentText.Text);
        }

        public void Restore(XMLToPatch archive, XmlReader xml)
        {
            ContentText.Text = xml.GetAttribute("Text");
        }

        /// <summary>
        /// Left empty because the control holds only its own text, so there are no links to other
        /// elements to resolve after loading.
        /// </summary>
        public void RestoreComplete(XMLToPatch r)
        {
        }
    }
}
