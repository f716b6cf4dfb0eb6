/*
 * User control whose constructor loads its XAML layout; its button click handler is empty.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace SLPatcher
{
    public partial class AudioDeviceMenu : UserControl
    {
        public AudioDeviceMenu()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e) {
        }
    }
}
