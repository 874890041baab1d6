using NordeRia.Library;
using System.Windows.Shell;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace NordeRia {
	public partial class ChangeTrackingWindow : Window {
		string productName;
		string UpdatedConcatenateString;
		private List<string> ConsolidatedRefreshList;
		readonly DispatcherTimer timer;
		/// <summary>
		/// ChangeTracking Window Constructor to display the captured changes
		/// </summary>
		public ChangeTrackingWindow() {
			InitializeComponent();
			UpdatedConcatenateString = string.Empty;
			// The assembly title decides test versus production styling; a title containing "Test"
			// gets the test colours, icon and watermark.
			var assemblyTitleAttribute = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>();
			this.productName = assemblyTitleAttribute.Title;
			// The window shares the editor's change list, so each refresh reads whatever the
			// editor has added since.
			this.ConsolidatedRefreshList = MainWindow.Current.Editor.ConsolidatedChangeList;
			if (this.productName.Contains("Test"))
			{
				this.TitleBarText.Text = this.TxtCapture.Text = "Test Capture - Change Tracker";
				this.TxtCapture.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
				this.TitleBarText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
				this.FrameOuter.Background = Tools.ToSolidColorBrush("#006699");
				this.Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(ConfigurationManager.AppSettings["TestIcon"]));
				this.txtWaterMark.Visibility = System.Windows.Visibility.Visible;
			}
			else {
				this.TitleBarText.Text = this.TxtCapture.Text = "Capture - Change Tracker";
				TitleBarText.Foreground = TxtCapture.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
			}
			// Polls every 2 seconds through the same handler as the Refresh button, but with a
			// timer sender, so an automatic tick never shows "No new changes are present".
			timer = new DispatcherTimer();
			timer.Interval = TimeSpan.FromSeconds(2);
			timer.Tick += Refresh_Click;
			timer.Start();
		}
		/// <summary>
		/// This method calls when we want to show the track list grid
		/// </summary>
		public static ChangeTrackingWindow ShowData() {
			var window = new ChangeTrackingWindow();
			window.TrackListItems("PageLoad");//The tracklist items will displayed
			window.Show();
			return window;
		}
		/// <summary>
		/// This method is called when we want to hide and display the specified text
		/// </summary>
		public static ChangeTrackingWindow HideData() {
			var window = new ChangeTrackingWindow {
				txtloaddata = { Text = "No Changes to be tracked in Change Tracker" }
			};
			window.Show();
			return window;
		}
		/// <summary>
		/// chroom button hover event when we hover the mouse cursor
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ChromeButtonHover(object sender, MouseEventArgs e) {
			(sender as Border).Opacity = 1.0;
		}
		/// <summary>
		/// chroom button hover event when we hover out the mouse cursor
		/// </summary>
		/// <param name="sender">object</param>
		/// <param name="e">event arguments</param>
		private void ChromeButtonHoverOut(object sender, MouseEventArgs e) {
			(sender as Border).Opacity = 0.5;
		}
		/// <summary>
		/// click event on minimize button
		/// </summary>
		/// <param name="sender">object</param>
		/// <param name="e">event arguments</param>
		private void MinimizeBtnClick(object sender, MouseButtonEventArgs e) {
			this.WindowState = WindowState.Minimized;
		}
		/// <summary>
		/// click event on close button
		/// </summary>
		/// <param name="sender">object</param>
		/// <param name="e">event arguments</param>
		private void CloseBtnClick(object sender, MouseButtonEventArgs e) {
			Close();
		}
		/// <summary>
		/// Preview key down event used for window close
		/// </summary>
		/// <param name="sender">object</param>
		/// <param name="e">event arguments</param>
		private void Window_PreviewKeyDown(object sender, KeyEventArgs e) {
			if (e.Key == Key.Escape)
				Close();
		}

		/// <summary>
		/// Gets he track list items
		/// </summary>
		/// <param name="LoadContent">LoadContent</param>
		private void TrackListItems(string LoadContent) {
			var prevchange = string.Empty;
			var ConcatenateString = string.Empty;
			// Consecutive duplicate entries, after trimming, are collapsed; duplicates that are
			// not adjacent are kept. For example "a","a ","b","a" yields "a", "b", "a".
			foreach (var change in ConsolidatedRefreshList) {
				if (prevchange != change.Trim())
					ConcatenateString = ConcatenateString + change.Trim() + Environment.NewLine;
				prevchange = change.Trim();
			}
			// The header text changes only when the built text differs from the previous run; the
			// "no new changes" note appears only for a manual refresh with identical text.
			if (UpdatedConcatenateString != ConcatenateString) {
				txtloaddata.Text = "The following are the changes made in the provided VELTAVEX:";
				txtlbl.Text = string.Empty;
			}
			else if (UpdatedConcatenateString == ConcatenateString && LoadContent == "Refresh")
				txtlbl.Text = "No new changes are present";
			// The whole document is replaced on every call, so the list always mirrors the current
			// change list rather than appending to it.
			ChangeTrackertxtblock.Document.Blocks.Clear();
			ChangeTrackertxtblock.Document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(ConcatenateString)));
			ChangeTrackertxtblock.ScrollToEnd();
			// Stored after rendering so the next call compares against what is now on screen.
			UpdatedConcatenateString = ConcatenateString;
		}
		/// <summary>
		/// Refresh button click event
		/// </summary>
		/// <param name="sender">object</param>
		/// <param name="e">EventArgs</param>
		private void Refresh_Click(object sender, EventArgs e) {
			// Only the XAML Refresh button raises this with a Button sender; timer ticks arrive
			// with the DispatcherTimer as sender.
			if (sender is Button)
				TrackListItems("Refresh");
			else
				TrackListItems("PageLoad");
		}
	}
}
