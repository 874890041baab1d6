using System.Windows;
using System.Windows.Controls;

namespace TorleVex.Views
{
    /// <summary>
    /// Interaction logic for ComplexityWindow.xaml
    /// </summary>
    public partial class ComplexityWindow : Window
    {
        /// <summary>
        /// Layout and bindings come from the XAML loaded by InitializeComponent.
        /// </summary>
        public ComplexityWindow()
        {
            InitializeComponent();
        }
    }
}
