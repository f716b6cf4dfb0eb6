using System.Windows.Controls;
using System.Xml;

namespace SLPatcher
{
    /// <summary>
    /// A button that picks a file; the node's value is the chosen path as a string literal.
    /// </summary>
    public class GUIFileSelector : UserControl, ExpressionBuilder, XmlSerializable
    {
        private string path = "";
        private Button Chooser = new Button { Content = "Choose a file..." };

        public GUIFileSelector()
        {
            Content = Chooser;
            // The button takes its own presses, so the canvas does not drag the node instead.
            Chooser.Click += (src, e) =>
            {
                // The full path of a chosen file is only readable out of the browser.
                if (!MainPage.Singleton.RequestOOB())
                    return;
                OpenFileDialog ofd = new OpenFileDialog { Multiselect = false };
                if (ofd.ShowDialog() == true)
                    SetPath(ofd.File.FullName, ofd.File.Name);
            };
        }

        private void SetPath(string fullPath, string name)
        {
            path = fullPath;
            Chooser.Content = name;
        }

        public string BuildExpression(ExpressionBuilderState state, ExpressionBuilder from)
        {
            return "\"" + path + "\"";
        }

        public void Serialize(PatchToXML xml)
        {
            xml.Writer.WriteAttributeString("Path", path);
        }

        public void Restore(XMLToPatch archive, XmlReader xml)
        {
            string restored = xml.GetAttribute("Path");
            if (!string.IsNullOrEmpty(restored))
                SetPath(restored, System.IO.Path.GetFileName(restored));
        }

        public void RestoreComplete(XMLToPatch archive) { }
    }
}
