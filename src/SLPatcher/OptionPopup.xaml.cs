/*
 * A user control with no behaviour of its own beyond loading its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace SLPatcher
{
    public partial class OptionPopup : UserControl
    {
        public OptionPopup()
        {
            InitializeComponent();
        }
    }
}
