/*
 * Hosts one workflow function in its own borderless window. Assigning Function binds the title-bar
 * name fields and the embedded Editor to it, applies the owner's display settings and builds the
 * window title. The window draws its own chrome, so minimize, maximize, close and dragging are
 * handled here. Double-clicking the title-bar name lets the user rename it in place, and the new
 * name is checked when the edit box loses focus, against the owner's other functions and against
 * how the name already appears in the owner's steps. The function can also be removed from its
 * owner or exported to an .hpac file.
 */
using System;
using System.Configuration;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using NordeRia.Library;

namespace NordeRia
{
    public partial class FunctionEditor : Window
    {
        /// <summary>
        /// Assembly title, read once in the constructor; any title containing "Test" switches both
        /// the constructor and RefreshTitle to the test branding.
        /// </summary>
        private string productName;

        public FunctionEditor()
        {
            InitializeComponent();
            // The embedded editor's status row is hidden in this window.
            Editor.StatusRow.Visibility = Visibility.Collapsed;

            var info = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>();
            productName = info.Title;
            // Subscribed here so the handler runs however the window closes, including through
            // CloseBtnClick and RemoveFunctionClick.
            Closing += OnWindowClosing;
            // A title containing "Test" gets the blue frame, white title and name text, the test
            // icon and the visible watermark; any other title gets black text and the production
            // icon.
            if (productName.Contains("Test"))
            {
                TitleBarText.Text = "Test Capture";
                FrameOuter.Background = "#006699".ToSolidColorBrush();
                TitleBarText.Foreground = FunctionNameTxt.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                // The icon path comes from the TestIcon application setting and must form an
                // absolute URI, or the Uri constructor throws; the ProdIcon branch below has the
                // same rule.
                this.Icon = new BitmapImage(new Uri(ConfigurationManager.AppSettings["TestIcon"]));
                txtWaterMark.Visibility = Visibility.Visible;
            }
            else
            {
                TitleBarText.Text = "Capture";
                TitleBarText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
                this.Icon = new BitmapImage(new Uri(ConfigurationManager.AppSettings["ProdIcon"]));
            }
        }

        #region Event Handlers

        private void MenuOpen(object sender, RoutedEventArgs e)
        {
            // Opens MainMenu directly from its button click.
            MainMenu.IsOpen = true;
        }

        /// <summary>
        /// Chrome buttons rest at half opacity and become fully opaque while the pointer is over
        /// them.
        /// </summary>
        private void ChromeButtonHover(object sender, MouseEventArgs e)
        {
            ((Border)sender).Opacity = 1;
        }

        private void ChromeButtonHoverOut(object sender, MouseEventArgs e)
        {
            ((Border)sender).Opacity = .5;
        }

        private void MinimizeBtnClick(object sender, MouseButtonEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void MaximizeBtnClick(object sender, MouseButtonEventArgs e)
        {
            // Toggles between maximized and normal; a minimized window becomes maximized, since it
            // is not currently maximized.
            this.WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void WindowStateChanged(object sender, EventArgs e)
        {
            // While maximized, the title bar margin is 6,6,6,0 instead of 4,0,4,0, and the chrome
            // buttons' right margin is 7 instead of 1.
            TitleBar.Margin = (this.WindowState == WindowState.Maximized)
                              ? new Thickness(6, 6, 6, 0)
                              : new Thickness(4, 0, 4, 0);

            ChromeButtons.Margin = (this.WindowState == WindowState.Maximized)
                ? new Thickness(0, 3, 7, 0)
                : new Thickness(0, 3, 1, 0);
        }

        private void CloseBtnClick(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        public void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Swaps an empty FlowDocument into the editor's text box as the window closes, so the
            // editor no longer shows the function's document.
            Editor.MainTxt.Document = new System.Windows.Documents.FlowDocument();
        }

        private void RemoveFunctionClick(object sender, RoutedEventArgs e)
        {
            // Only when the owner reports the removal succeeded does it refresh the main window's
            // functions menu and the owner, then close; on false the window stays open unchanged.
            if (Function.Owner.RemoveFunction(_Function))
            {
                MainWindow.Current.RefreshFunctionsMenu();
                Function.Owner.Refresh();
                this.Close();
            }
        }

        private void ExportFunctionClick(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                DefaultExt = ".hpac",
                Filter = "Capture (*.hpac)|*.hpac",
                Title = "Save As.."
            };

            // ShowDialog returns null or false when the dialog is cancelled, so only a confirmed
            // path is written.
            bool? result = dialog.ShowDialog();

            if (result != null && result.Value)
            {
                string filePath = dialog.FileName;
                // An unnamed function takes its name from the chosen file: saving as "Orders.hpac"
                // renames "Untitled" to "Orders". The rename happens before the write, so it stays
                // even if the write fails.
                if (Function.Name == "Untitled")
                {
                    Function.Name = dialog.SafeFileName.Replace(".hpac", "");
                }

                try
                {
                    // Any exception from GenerateFileContent or from the write is shown in an
                    // error box owned by the main window and is not rethrown.
                    System.IO.File.WriteAllText(filePath, Function.GenerateFileContent());
                }
                catch (Exception ex)
                {
                    MessageBox.Show(Application.Current.MainWindow, "Failed to save:\r\n\r\n" + ex.Message, "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        #endregion

        #region Properties
        /// <summary>
        /// Backing field read directly by the refresh methods and the rename checks; it stays null
        /// until Function is set, so a function must be assigned before any of them run.
        /// </summary>
        private NordeRia.Library.Function _Function;
        public NordeRia.Library.Function Function
        {
            get
            {
                return this._Function;
            }
            set
            {
                // The field is stored first because RefreshUserSettings and RefreshTitle read
                // _Function, not the incoming value.
                this._Function = value;
                FunctionNameTxt.DataContext = _Function; //refresh on load
                FunctionNameTxtEdit.DataContext = _Function; //refresh on load
                // The editor is pointed at this function as its workflow before it is refreshed.
                Editor.Workflow = _Function;
                Editor.Refresh(true, true);

                RefreshUserSettings();
                RefreshTitle();
            }
        }

        /// <summary>
        /// Copies the owner's light/dark mode and font size into the editor, and shows the review
        /// panel only while the main window's review toggle is checked.
        /// </summary>
        public void RefreshUserSettings()
        {
            //Light-Dark Mode Toggle
            Editor.ToggleLightDarkMode(_Function.Owner.IsLightMode);
            Editor.SetFontSize(_Function.Owner.FontDisplaySize);
            Editor.ReviewContainer.Visibility = (MainWindow.Current.ReviewToggleMenu.IsChecked) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// For owner "Orders" and function "Load", the test branch shows "Test Capture - Orders" in
        /// the title bar and sets the window title to "Orders - Load - Test Capture"; the other
        /// branch drops "Test" and also sets the title text back to black.
        /// </summary>
        public void RefreshTitle()
        {
            if (productName.Contains("Test"))
            {
                this.TitleBarText.Text = $"Test Capture - {_Function.Owner.Name}";
                this.Title = $"{_Function.Owner.Name} - {_Function.Name} - Test Capture";
            }
            else
            {
                this.TitleBarText.Text = $"Capture - {_Function.Owner.Name}";
                this.Title = $"{_Function.Owner.Name} - {_Function.Name} - Capture";
                TitleBarText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
            }
        }
        #endregion

        /// <summary>
        /// Runs after the name binding writes a new value back to the function, so the window title
        /// and the main window's functions menu show the new name.
        /// </summary>
        private void FunctionNameTxt_OnSourceUpdated(object sender, DataTransferEventArgs e)
        {
            RefreshTitle();
            MainWindow.Current.RefreshFunctionsMenu();
        }

        /// <summary>
        /// Text of the name box captured when it gains focus; LostFocus compares against it and
        /// writes it back when a rename is refused.
        /// </summary>
        string _originalValue;

        /// <summary>
        /// Runs when the edit box loses keyboard focus. It checks the trimmed name and puts the
        /// original text back when the name is a duplicate, is rejected by IsRejectedName, or is
        /// "Untitled".
        /// </summary>
        private void FunctionNameTxtEdit_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (tb != null)
            {
                string newFunctionValue = tb.Text.Trim();
                // Text that differs from the original only by surrounding spaces is set back to
                // the original, and edit mode ends without any checks.
                if (newFunctionValue == _originalValue)
                {
                    tb.Text = _originalValue;
                    TitleBarFunctionNameContainer.Visibility = Visibility.Visible;
                    FunctionNameTxtEdit.Visibility = Visibility.Collapsed;
                    return;
                }

                var functions = _Function.Owner.Functions;

                if (newFunctionValue != "Untitled")
                {
                    // Counts the owner's functions that carry this name, ignoring case; a count
                    // above one is refused, and a count of one passes this check.
                    int sameNameCount = functions.Count(x => x.Name.ToLower() == newFunctionValue.ToLower());
                    if (sameNameCount > 1)
                    {
                        MessageBox.Show("Function name is already provided or exist in workflow", "Function Name", MessageBoxButton.OK, MessageBoxImage.Information);
                        tb.Text = _originalValue;
                    }
                    else if (IsRejectedName(newFunctionValue))
                    {
                        MessageBox.Show("Please provide valid unique function name and function name should not be exist as it is in workflow steps", "Function Name", MessageBoxButton.OK, MessageBoxImage.Information);
                        tb.Text = _originalValue;
                    }
                }
                else
                {
                    // "Untitled" is never accepted as a new name and always reverts.
                    tb.Text = _originalValue;
                }
            }
            // Every path that reaches here leaves edit mode, whether the new name was kept or
            // reverted.
            TitleBarFunctionNameContainer.Visibility = Visibility.Visible;
            FunctionNameTxtEdit.Visibility = Visibility.Collapsed;
        }

        private void TitleBarFunctionNameContainerDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Enters edit mode: hides the label, shows the box, focuses it and selects all of its
            // text. Focusing raises GotFocus, which records the original name.
            TitleBarFunctionNameContainer.Visibility = Visibility.Collapsed;
            FunctionNameTxtEdit.Visibility = Visibility.Visible;
            FunctionNameTxtEdit.Focus();
            FunctionNameTxtEdit.SelectAll();
        }

        private void TitleBarFunctionNameContainer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove lets the custom title bar move the window; Handled stays false so other
            // handlers still receive the event.
            DragMove();
            e.Handled = false;
        }

        private void FunctionNameTxtEdit_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (tb != null)
            {
                _originalValue = tb.Text;
            }
        }

        /// <summary>
        /// Returns true when the name is blank or has three characters or fewer ("Add" fails,
        /// "Load" passes), or when the owner's step text contains it outside hyperlinked function
        /// references. Matching is a case-insensitive substring match, so "load" also matches
        /// inside "Download".
        /// </summary>
        private bool IsRejectedName(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || (value.Length <= 3))
            {
                return true;
            }
            var steps = _Function.Owner.All;
            // An owner with fewer than two steps whose first step has no child items rejects every
            // name.
            if (steps.Count < 2 && steps[0].All.Count == 0)
            {
                return true;
            }
            foreach (var step in steps)
            {
                bool isFunction = false;
                int functionInstances = 0;
                // Counts Runs inside Hyperlinks whose text contains the name; each matching Run
                // counts once, even if it holds the name twice.
                foreach (var inline in step.Paragraph.Inlines)
                {
                    if (inline.GetType().Equals(typeof(System.Windows.Documents.Hyperlink)))
                    {
                        foreach (var linkInline in ((System.Windows.Documents.Hyperlink)inline).Inlines)
                        {
                            if (linkInline.GetType().Equals(typeof(System.Windows.Documents.Run)) && ((System.Windows.Documents.Run)linkInline).Text.ToLower()
                                    .Contains(value.ToLower(), StringComparison.Ordinal))
                            {
                                isFunction = true;
                                functionInstances++;
                            }
                        }
                    }
                }

                // A step with no linked occurrence rejects the name if its plain text contains it
                // anywhere.
                if (!isFunction)
                {
                    if (step.Text.ToLower().Contains(value.ToLower()))
                    {
                        return true;
                    }
                    continue;
                }

                int totalInstances = 0;
                int pos = 0;

                // Counts non-overlapping occurrences in the step text. For "Load then Load" with
                // one linked "Load", 1 linked occurrence is fewer than the 2 total, so the name is
                // rejected.
                while ((pos = step.Text.ToLower().IndexOf(value.ToLower(), pos, StringComparison.Ordinal)) != -1)
                {
                    totalInstances++; // found one; 
                    pos += value.ToLower().Length;
                }

                if (functionInstances != totalInstances && functionInstances < totalInstances)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
