using System;
using System.Globalization;
using System.Windows;
using System.Xml;

namespace SLPatcher
{
    /// <summary>
    /// A control on the canvas that holds a value from 0 to 1, which the user drags up or down.
    /// Built for evaluation it is the value as a literal. Built reactively it reads the value from
    /// an OSC method, which gets the value on every change.
    /// </summary>
    public abstract class GUIValueControl : Scripting.Control, ExpressionBuilder, XmlSerializable
    {
        /// <summary>
        /// Dragging this many pixels moves the value across its whole range.
        /// </summary>
        const double DragRange = 128;

        private double value;
        private readonly string socketName;
        private string OSCMethod = "";

        private bool Dragging;
        private double DragStartY, DragStartValue;

        /// <param name="name">The output socket's label, used as the OSC method's name.</param>
        protected GUIValueControl(string name)
        {
            socketName = name;
            // The control takes its own presses, so the canvas does not drag the node instead.
            MouseLeftButtonDown += (src, e) =>
            {
                Dragging = true;
                DragStartY = e.GetPosition(this).Y;
                DragStartValue = Value;
                CaptureMouse();
                e.Handled = true;
            };
            MouseMove += (src, e) =>
            {
                if (Dragging)
                    Value = DragStartValue + (DragStartY - e.GetPosition(this).Y) / DragRange;
            };
            MouseLeftButtonUp += (src, e) =>
            {
                Dragging = false;
                ReleaseMouseCapture();
                e.Handled = true;
            };
        }

        /// <summary>
        /// Draws the value, from 0 to 1.
        /// </summary>
        protected abstract void ShowValue(double v);

        public override double Value
        {
            get { return value; }
            set
            {
                this.value = Math.Max(0, Math.Min(1, value));
                ShowValue(this.value);
                SendValue();
                if (Callback != null)
                    Callback(this);
            }
        }

        private void SendValue()
        {
            // Silent until a reactive build has given the control its OSC method.
            if (OSCMethod != "" && MainPage.Singleton.tcp != null)
                MainPage.Singleton.tcp.SendOscMessage(OSCMethod, (float)value);
        }

        public string BuildExpression(ExpressionBuilderState state, ExpressionBuilder from)
        {
            string literal = value.ToString("0.0###", CultureInfo.InvariantCulture);
            if (state.BuildContext == ExpressionBuildContext.Evaluate)
                return literal;
            OSCMethod = string.Format("/GUI/{1}/{0}", state.GetUniqueName(GetType(), socketName), state.Namespace);
            // As GUIBpfEditor does: the first value goes out after the program is installed.
            MainPage.Singleton.Dispatcher.BeginInvoke(() => { SendValue(); });
            return string.Format(":OSC:In(\"{0}\" '{1})", OSCMethod, literal);
        }

        public void Serialize(PatchToXML xml)
        {
            xml.Writer.WriteAttributeString("Value", value.ToString("r", CultureInfo.InvariantCulture));
        }

        public void Restore(XMLToPatch archive, XmlReader xml)
        {
            double restored;
            if (double.TryParse(xml.GetAttribute("Value"), NumberStyles.Float, CultureInfo.InvariantCulture, out restored))
                Value = restored;
        }

        public void RestoreComplete(XMLToPatch archive) { }
    }
}
