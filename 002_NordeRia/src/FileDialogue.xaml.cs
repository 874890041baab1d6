using System;
using System.Windows;
using System.Windows.Controls;
using NordeRia.Library.Hub;
using NordeRia.Library.Legacy;

namespace NordeRia
{
    /// <summary>
    /// The Hub browser: the signed-in user's clients, their workflows and each workflow's
    /// document versions. The chosen version is downloaded and opened in the editor.
    /// </summary>
    public partial class FileDialogue : Window
    {
        public FileDialogue()
        {
            InitializeComponent();
            ClientsList.ItemsSource = Client.All;
        }

        /// <summary>
        /// Makes the Hub browser and shows it.
        /// </summary>
        public static FileDialogue ShowData()
        {
            FileDialogue window = new FileDialogue() { Owner = Application.Current.MainWindow };
            window.Show();
            return window;
        }

        private void ClientsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            WorkflowsList.ItemsSource = (ClientsList.SelectedItem as Client)?.Workflows;
            VersionsList.ItemsSource = null;
        }

        private void WorkflowsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            VersionsList.ItemsSource = null;
            if (WorkflowsList.SelectedItem is Library.Hub.Workflow workflow)
            {
                try
                {
                    VersionsList.ItemsSource = Client.GetDocumentVersions(workflow.Id);
                }
                catch (Exception ex)
                {
                    AppLogger.Logger.Error(ex, "FileDialogue: the versions of workflow {hubId} could not be read.", workflow.Id);
                    MessageBox.Show(this, "Could not read the versions from Hub:\r\n\r\n" + ex.Message, "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private async void OpenBtnClick(object sender, RoutedEventArgs e)
        {
            if (!(WorkflowsList.SelectedItem is Library.Hub.Workflow workflow) || !(VersionsList.SelectedItem is CaptureDocument document))
            {
                return;
            }

            // Opening a document is one of the jobs the licence guards, whichever window asks.
            if (!MainWindow.Current.ValidateLicenseKey())
            {
                return;
            }

            try
            {
                OpenBtn.IsEnabled = false;
                string path = await Library.Hub.Workflow.DownloadHPAC(workflow.Id, document.Version, document.Name);
                // DownloadHPAC gives null when the version could not be downloaded.
                if (path == null)
                    throw new InvalidOperationException("The version could not be downloaded.");
                // The editor's workflow change closes this window.
                MainWindow.Current.Editor.Open(path, true);
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "FileDialogue: version {version} of workflow {hubId} could not be opened.", document.Version, workflow.Id);
                MessageBox.Show(this, "Could not open the document from Hub:\r\n\r\n" + ex.Message, "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                OpenBtn.IsEnabled = true;
            }
        }

        private void CancelBtnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
