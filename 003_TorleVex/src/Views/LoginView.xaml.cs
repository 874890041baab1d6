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

        // PasswordBox.Password is not a dependency property, so it is handed to the view model here.
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is ShellViewModel vm)
                vm.Password = ((PasswordBox)sender).Password;
        }
    }
}
