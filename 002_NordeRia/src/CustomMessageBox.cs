using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using NordeRia.Library;



namespace NordeRia
{
    /// <summary>
    /// Interaction logic for CustomMessageBox.xaml
    /// </summary>
    public partial class CustomMessageBox : Window
    {
        public CustomMessageBox(string message)
        {
            InitializeComponent();
            MessageTextBlock.Text = message;            
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            // The log path comes from the txtLogDirectory setting, or the logger's default folder
            // when none is set; doubled backslashes are collapsed to single ones before use,
            // except the two that begin a network path.
            string logDirectory = AppSettings.GetSetting("txtLogDirectory") ?? "C:\\CaptureLogs";
            logDirectory = (logDirectory.StartsWith("\\\\") ? "\\" : "") + logDirectory.Replace("\\\\", "\\");
            // Explorer is launched only for a folder that exists; otherwise the user is told it
            // was not found.
            if (System.IO.Directory.Exists(logDirectory))
            {
                // Open the log folder in the default file explorer
                Process.Start("explorer.exe", logDirectory);
            }
            else
            {
                MessageBox.Show("Log folder not found.");
            }
            // The dialog closes in both cases.
            this.Close();
        }
    }



}
