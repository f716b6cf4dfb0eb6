/*
 * Abstract user control base with a settable numeric Value and a callback property whose delegate
 * receives the control as its source.
 */
using System.Windows;
using System.Windows.Controls;

namespace Scripting
{
    public abstract class Control : UserControl
    {
        public abstract double Value { get; set; }
        public delegate void UpdateCallback(Control source);
        UpdateCallback cb;
        public UpdateCallback Callback { get { return cb; } set { cb = value; } }
        protected Control() : base() {
        }
    }
}
