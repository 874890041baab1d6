/*
 * Links the editor's current workflow to a hub workflow chosen by first picking a client and then
 * one of that client's workflows. The static Show loads the clients, preselects the client already
 * linked to the workflow when it can synchronize, and runs the window modally. Picking a client
 * refills the workflow list, and picking a workflow enables the sync button. The sync button
 * stores the chosen workflow's Id in the editor workflow's HubId and closes with true, so Show
 * returns that Id; cancel, close and unsync make it return null. Sync and unsync both set
 * MainWindow's IsSynchroniseIndicator.
 */
using NordeRia.Library.Hub;
using System;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NordeRia {
	public partial class ClientWorkflowSyncDialog : Window {
		string productName;
		public ClientWorkflowSyncDialog() {
			InitializeComponent();
			var assemblyTitleAttribute = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>();
			this.productName = assemblyTitleAttribute.Title;
			// The assembly title picks the look: a title containing "Test" gets the test caption,
			// white title text, a colored frame, the TestIcon setting as icon and a visible
			// watermark; any other title gets the ProdIcon setting.
			if (this.productName.Contains("Test"))
			{
				this.TitleBarText.Text = "Test Capture - Client WorkflowSync Dialog";
				this.TitleBarText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
				this.FrameOuter.Background = Library.Tools.ToSolidColorBrush("#006699");
				this.Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(ConfigurationManager.AppSettings["TestIcon"]));
				this.txtWaterMark.Visibility = System.Windows.Visibility.Visible;
			}
			else {
				this.TitleBarText.Text = "Capture - Client WorkflowSync Dialog";
				this.Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(ConfigurationManager.AppSettings["ProdIcon"]));
			}
		}
		public static int? Show() {
			Client[] clients = new Client[0];
			// Any exception from Client.All is swallowed and leaves the empty array, so a failed
			// load and an empty client list both end in the same error message and a null result.
			try { clients = Client.All; }
			catch { }
			if (clients.Length == 0) {
				MessageBox.Show(MainWindow.Current, "Could not reach database server.\r\n\r\nYou must be on the Corporate network in order to synchronize.", "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
				return null;
			}
			ClientWorkflowSyncDialog dialog = new ClientWorkflowSyncDialog() { WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = MainWindow.Current };
			dialog.ClientsDropDown.ItemsSource = clients;
			if (MainWindow.Current.Editor.Workflow.CanSynchronize) {
				Client workflowClient = Client.GetClientFromWorkflowId(MainWindow.Current.Editor.Workflow.HubId);
				if (workflowClient != null) {
					// The client is matched by Id so that the item selected is the instance held
					// in the drop-down's ItemsSource.
					Client client = clients.FirstOrDefault(cl => cl.Id == workflowClient.Id);
					if (client != null) dialog.ClientsDropDown.SelectedItem = client;
				}
			}
			dialog.UnsyncBtn.Visibility = MainWindow.Current.Editor.Workflow.CanSynchronize ? Visibility.Visible : Visibility.Collapsed;
			bool? result = dialog.ShowDialog();
			// A result counts only when the dialog closed with true and the selected item's type
			// is exactly Workflow; a subclass instance would fail this test.
			if (result.HasValue && result.Value && dialog.WorkflowsDropDown.SelectedItem != null && dialog.WorkflowsDropDown.SelectedItem.GetType().Equals(typeof(Workflow)))
				return ((Workflow)dialog.WorkflowsDropDown.SelectedItem).Id;
			return null;
		}
		private void DesyncBtnClick(object sender, RoutedEventArgs e) {
			// Desynchronize runs only after a Yes; the dialog then closes with false, so Show
			// returns null even though the link was removed.
			if (MessageBox.Show(this, "Are you sure you want to remove the synchronization for this workflow?", "Capture", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
				MainWindow.Current.Editor.Workflow.Desynchronize();
				MainWindow.Current.IsSynchroniseIndicator = true;
				DialogResult = false;
			}
		}
		private void SyncBtnClick(object sender, RoutedEventArgs e) {
			// The cast relies on a Workflow being selected, which
			// WorkflowsDropDown_SelectionChanged requires before it enables this button.
			DialogResult = true;
			MainWindow.Current.Editor.Workflow.HubId = ((Workflow)WorkflowsDropDown.SelectedValue).Id;
			MainWindow.Current.IsSynchroniseIndicator = true;
		}
		private void MinimizeBtnClick(object sender, MouseButtonEventArgs e) {
			WindowState = WindowState.Minimized;
		}
		private void CloseBtnClick(object sender, MouseButtonEventArgs e) {
			Close();
		}
		private void ChromeButtonHover(object sender, MouseEventArgs e) {
			(sender as Border).Opacity = 1.0;
		}
		private void ChromeButtonHoverOut(object sender, MouseEventArgs e) {
			(sender as Border).Opacity = 0.5;
		}
		private void CancelBtnClick(object sender, RoutedEventArgs e) {
			DialogResult = false;
		}
		private void WorkflowsDropDown_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			// The button stays disabled unless the selection is non-null and its type is exactly
			// Workflow.
			SyncBtn.IsEnabled = false;
			if (WorkflowsDropDown.SelectedItem != null && WorkflowsDropDown.SelectedItem.GetType().Equals(typeof(Workflow))) SyncBtn.IsEnabled = true;
		}
		private void ClientsDropDown_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			// No selection, or an item whose type is not exactly Client, yields an empty workflow
			// list.
			Workflow[] workflows = ClientsDropDown.SelectedItem != null && ClientsDropDown.SelectedItem.GetType().Equals(typeof(Client)) ? ((Client)ClientsDropDown.SelectedItem).Workflows : new Workflow[0];
			if (workflows.Length == 0) {
				WorkflowsDropDown.ItemsSource = null;
				WorkflowsDropDown.SelectedItem = null;
				WorkflowsDropDown.IsEnabled = false;
				SyncBtn.IsEnabled = false;
				return;
			}
			WorkflowsDropDown.ItemsSource = workflows;
			// Each refill clears the selection so that a workflow from the previous client cannot
			// stay selected; the linked workflow is then reselected if it belongs to this client.
			WorkflowsDropDown.SelectedItem = null;
			WorkflowsDropDown.IsEnabled = true;
			SyncBtn.IsEnabled = false;
			if (MainWindow.Current.Editor.Workflow.CanSynchronize) {
				Workflow workflow = workflows.FirstOrDefault(wf => wf.Id == MainWindow.Current.Editor.Workflow.HubId);
				if (workflow != null) WorkflowsDropDown.SelectedItem = workflow;
			}
		}
	}
}
