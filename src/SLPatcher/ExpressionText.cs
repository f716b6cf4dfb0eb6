/*
 * A literal text token of an expression. The generated code is its Text unchanged, and the same
 * string is written to and read back from a Text XML attribute.
 */
namespace SLPatcher
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Resources;
    using System.Xml;

    public partial class Expr : UserControl, ExpressionBuilder, XmlSerializable
    {
        public static readonly DependencyProperty TextProperty =DependencyProperty.Register("Text", typeof(string), typeof(Expr), null);

        public string Text
        {
            get
            {
                return GetValue(TextProperty) as string;
            }
            set
            {
                SetValue(TextProperty, value);
            }
        }

        public Expr()
        {
            // Required to initialize variables
            InitializeComponent();

        }

        /// <summary>
        /// Ignores state and from, so it produces no names or queued assignments.
        /// </summary>
        public string BuildExpression(ExpressionBuilderState state, ExpressionBuilder from)
        {
            return Text;
        }
        public void Serialize(PatchToXML xml)
        {
            xml.Writer.WriteAttributeString("Text", Text);
        }
        public void Restore(XMLToPatch archive, XmlReader xml)
        {
            // GetAttribute returns null when the attribute is missing, so Text then becomes null.
            Text = xml.GetAttribute("Text");
        }
        public void RestoreComplete(XMLToPatch r) { }
    }
}
