using System.Windows;
using System.Windows.Media;

namespace NordeRia
{
    /// <summary>
    /// Short status messages, shown in the main window's status text.
    /// </summary>
    public static class NotificationService
    {
        /// <summary>
        /// Shows the message in the main window's status text, which the main window's 3-second
        /// timer hides again.
        /// </summary>
        public static void ShowToast(string message)
        {
            // Without a main window (before it is built) there is nowhere to show the message.
            if (MainWindow.Current == null)
                return;
            MainWindow.Current.txtsynchComp.Visibility = Visibility.Visible;
            MainWindow.Current.txtsynchComp.Foreground = Brushes.Green;
            MainWindow.Current.txtsynchComp.Text = message;
            MainWindow.Current.SynchToHubPopupValidation();
        }
    }
}
