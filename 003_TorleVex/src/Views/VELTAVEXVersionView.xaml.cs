/*
 * Code-behind for a version view that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace TorleVex.Views
{
    public partial class VELTAVEXVersionView : UserControl
    {
        public VELTAVEXVersionView()
        {
            InitializeComponent();
        }
    }
}
