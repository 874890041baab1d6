/*
 * Main window that binds to a new ShellViewModel, plus a static holder whose settable user context
 * and hub service are shared application-wide.
 */
using TorleVex.Services;
using TorleVex.ViewModels;
using System.Windows;

namespace TorleVex
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new ShellViewModel();
        }
    }

    public static class AppServices
    {
        public static IHubUserContext UserContext { get; set; }
        public static HubService Hub { get; set; }
    }
}
