using System.ComponentModel;

namespace SLPatcher
{
    /// <summary>
    /// One point of a GUIBpfEditor, in canvas pixels. X and Y move the point's handle and redraw
    /// the line; Index is the point's rank in X order, set by RecomputeIndices.
    /// </summary>
    public class BpfEditorPoint : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private double x, y;
        private bool selected;

        public double X
        {
            get { return x; }
            set { x = value; Changed("X"); }
        }

        public double Y
        {
            get { return y; }
            set { y = value; Changed("Y"); }
        }

        public bool Selected
        {
            get { return selected; }
            set { selected = value; Changed("Selected"); }
        }

        public int Index { get; set; }

        private void Changed(string property)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(property));
        }
    }
}
