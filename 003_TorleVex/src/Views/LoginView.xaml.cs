using TorleVex.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace TorleVex.Views
{
    public partial class LoginView : UserControl
    {
        /// <summary>
        /// Layout and bindings come from the XAML loaded by InitializeComponent.
        /// </summary>
        public LoginView()
        {
            InitializeComponent();
        }
    }
}
