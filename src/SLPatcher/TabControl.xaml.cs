/*
 * Only loads its XAML layout; no logic of its own.
 */
using System.Windows.Controls;
using System.Windows;

namespace SLPatcher
{
    public partial class TabControl : UserControl
    {
        public TabControl()
        {
            InitializeComponent();
        }
    }
}
