/*
 * Code-behind for the main window's title bar, menus and tools. It keeps the window title and the
 * workflow name editor in step with the open workflow, and rebuilds the important-notes menu from
 * the workflow's notes. It prints the workflow, adds attachments, applies the auto-complete
 * setting, opens files dropped on the window and activates a license. Help, change-tracking,
 * configuration and hub file windows are each held in a field that is cleared when that window
 * closes, so the next request builds a new one. Nearly every handler works on Editor and
 * Editor.Workflow, and most assume both are already set.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Xps;
using System.Windows.Xps.Serialization;
using System.Printing;
using System.Linq;
using Microsoft.Win32;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using NordeRia.Library.Hub;

namespace NordeRia
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Child Windows

        /// <summary>
        /// Clears the field so the next request builds a new capture window; a WPF window that has
        /// been closed cannot be shown again.
        /// </summary>
        private void CaptureWindowClosed(object sender, EventArgs e)
        {
            // The event id and a new correlation Guid for each call fill the two placeholders at
            // the end of the log template, so each call's entries can be told apart.
            var eventId = new EventId("CaptureWindowClosed".GetHashCode(), "CaptureWindowClosed");
            var correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("MainWindow: CaptureWindowClosed initialized successfully." +
                        "{@eventId} {@correlationId}", eventId, correlationId);
            _CaptureWindow = null;
        }

        /// <summary>
        /// Creates at most one help window while it stays open and reuses it on later calls. The
        /// Closed handler clears the field so a closed window is never reused.
        /// </summary>
        private void ShowHelp()
        {
            if (_HelpWindow == null)
            {
                _HelpWindow = new HelpWindow() { MainWindow = this };
                _HelpWindow.Closed += new EventHandler(HelpWindowClosed);
            }
            _HelpWindow.Show();
            // The position is set after Show on every call, so an existing help window is also
            // moved back to 25 units right of and below the main window's corner.
            _HelpWindow.Left = this.Left + 25;
            _HelpWindow.Top = this.Top + 25;
            _HelpWindow.Activate();
        }
        /// <summary>
        /// Runs when the help window closes and clears the field, so ShowHelp builds a new window
        /// next time.
        /// </summary>
        private void HelpWindowClosed(object sender, EventArgs e)
        {
            var eventId = new EventId("HelpWindowClosed".GetHashCode(), "HelpWindowClosed");
            var correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("MainWindow: HelpWindowClosed initialized successfully." +
                        "{@eventId} {@correlationId}", eventId, correlationId);

            _HelpWindow = null;
        }


        #endregion

        #region Window Methods

        private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
        {

        }

        /// <summary>
        /// Any binding update from the name box rebuilds the title, so a rename shows up in this
        /// window and in the editor windows.
        /// </summary>
        private void OwnerNameTxt_OnSourceUpdated(object sender, DataTransferEventArgs e)
        {
            this.RefreshTitle();
        }

        /// <summary>
        /// The title is "&lt;workflow name&gt; - Capture", or "Untitled - Capture" when there is no
        /// editor, no workflow or no name. For example, a workflow named "Budget" gives "Budget -
        /// Capture".
        /// </summary>
        public void RefreshTitle()
        {
            var eventId = new EventId("RefreshTitle".GetHashCode(), "RefreshTitle");
            var correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("MainWindow: RefreshTitle1 initialized successfully." +
                        "{@eventId} {@correlationId}", eventId, correlationId);

            if (Editor != null && Editor.Workflow != null)
            {
                Title = string.IsNullOrEmpty(Editor.Workflow.Name) ? "Untitled - Capture" : String.Format("{0} - Capture", Editor.Workflow.Name);
                // Open function and appendix editor windows rebuild their titles only when a
                // workflow exists. In the untitled branch they are left as they are.
                foreach (var w in _FunctionEditorWindows)
                {
                    w.RefreshTitle();
                }
                foreach (var w in _AppendixEditorWindows)
                {
                    w.RefreshTitle();
                }
            }
            else
            {
                Title = "Untitled - Capture";
            }
        }

        /// <summary>
        /// When the name box loses focus, the read-only name display comes back. This undoes the
        /// swap made on double-click.
        /// </summary>
        private void WorkflowNameTxtEdit_LostFocus(object sender, RoutedEventArgs e)
        {
            this.TitleBarWorkflowNameContainer.Visibility = Visibility.Visible;
            this.WorkflowNameTxtEdit.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Swaps the name display for the edit box. Focusing it and selecting all its text means
        /// the first keystroke replaces the whole name.
        /// </summary>
        private void TitleBarWorkflowNameContainerDoubleClick(object sender, MouseButtonEventArgs e)
        {
            this.TitleBarWorkflowNameContainer.Visibility = Visibility.Collapsed;
            this.WorkflowNameTxtEdit.Visibility = Visibility.Visible;
            this.WorkflowNameTxtEdit.Focus();
            this.WorkflowNameTxtEdit.SelectAll();
        }

        private void TitleBarWorkflowNameContainer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the user drag the whole window by its name area. DragMove needs the left button
            // held down, which this handler guarantees.
            DragMove();
            // Leaves the event unhandled so later handlers on the route still receive it.
            e.Handled = false;
        }

        /// <summary>
        /// Rebuilds the notes menu from scratch on every call. Nothing happens when there is no
        /// editor or workflow, so the old items stay.
        /// </summary>
        public void RefreshImportantNotesMenu()
        {
            if (Editor != null && Editor.Workflow != null)
            {
                // The input box container and the "no notes" item are taken out and put back after
                // the clear, so they are always the first two entries and the note items follow
                // them.
                this.ImportantNotesMenu.Items.Remove(this.ImportantNoteTxtContainer);
                this.ImportantNotesMenu.Items.Remove(this.NoNotesMenuItem);
                this.ImportantNotesMenu.Items.Clear();
                this.ImportantNotesMenu.Items.Add(this.ImportantNoteTxtContainer);
                this.ImportantNotesMenu.Items.Add(this.NoNotesMenuItem);
                // With zero notes the count badge is hidden and the placeholder shows; otherwise
                // the reverse.
                this.NotesCountContainer.Visibility = (Editor.Workflow.ImportantNotes.Length == 0) ? System.Windows.Visibility.Collapsed : Visibility.Visible;
                this.NoNotesMenuItem.Visibility = (Editor.Workflow.ImportantNotes.Length == 0) ? System.Windows.Visibility.Visible : Visibility.Collapsed;
                // The badge number is capped, so 150 notes show "99" and 7 notes show "7".
                this.NotesCountTxt.Text = Math.Min(99, Editor.Workflow.ImportantNotes.Length).ToString();

                // The index only alternates the marker glyph: even positions get one pin and odd
                // positions the other.
                int i = 0;
                foreach (Library.ImportantNote n in Editor.Workflow.ImportantNotes)
                {
                    // Tag carries the note itself. StaysOpenOnClick keeps the menu open when a
                    // note is clicked, so its text box can be edited in place.
                    MenuItem noteMenuItem = new MenuItem
                    {
                        Tag = n,
                        StaysOpenOnClick = true
                    };

                    Border noteBorder = new Border
                    {
                        BorderBrush = Library.Tools.ToSolidColorBrush("#993333"),
                        Background = Library.Tools.ToSolidColorBrush("#FFDDDD"),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(7),
                        Padding = new Thickness(5)
                    };

                    // Three auto-height rows hold the creator, the note text and the timestamp.
                    // Three columns hold the marker, the stretching content and the remove glyph.
                    Grid noteGrid = new Grid();
                    noteGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
                    noteGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
                    noteGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
                    noteGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });
                    noteGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                    noteGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });

                    TextBlock noteMarker = new TextBlock
                    {
                        Text = i % 2 == 0 ? "📌" : "📍",
                        FontSize = 10,
                        Foreground = Library.Tools.ToSolidColorBrush("#990000"),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 5, 0)
                    };

                    // The marker sits in the first column and spans all three rows, so it is
                    // centred beside the whole note.
                    Grid.SetColumn(noteMarker, 0);
                    Grid.SetRowSpan(noteMarker, 3);
                    noteGrid.Children.Add(noteMarker);

                    TextBlock noteCreator = new TextBlock
                    {
                        DataContext = n,
                        FontSize = 8,
                        Foreground = Library.Tools.ToSolidColorBrush("#990000")
                    };
                    // The creator is bound through DataContext to the note's Creator property, so
                    // it shows the note's current value.
                    noteCreator.SetBinding(TextBlock.TextProperty, "Creator");
                    Grid.SetRow(noteCreator, 0);
                    Grid.SetColumn(noteCreator, 1);
                    noteGrid.Children.Add(noteCreator);

                    TextBox noteContent = new TextBox
                    {
                        DataContext = n,
                        Foreground = Library.Tools.ToSolidColorBrush("#990000"),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 5, 0, 5),
                        Background = System.Windows.Media.Brushes.Transparent,
                        BorderThickness = new Thickness(0),
                        BorderBrush = System.Windows.Media.Brushes.Transparent,
                        Padding = new Thickness(0)
                    };
                    // TextBox.Text binds two-way by default and updates its source when focus is
                    // lost. Edits typed here are therefore written back to the note's Note
                    // property when the box loses focus.
                    noteContent.SetBinding(TextBox.TextProperty, "Note");
                    Grid.SetRow(noteContent, 1);
                    Grid.SetColumn(noteContent, 1);
                    noteGrid.Children.Add(noteContent);

                    // The timestamp is formatted once and not bound. It uses the long month name
                    // and a 24-hour clock, with the culture's AM/PM designator appended in upper
                    // case.
                    TextBlock noteTimestamp = new TextBlock
                    {
                        Text = string.Format("{0} {1}", n.Timestamp.ToString("MMMM dd, yyyy - HH:mm"), n.Timestamp.ToString("tt").ToUpper()),
                        FontSize = 8,
                        Foreground = Library.Tools.ToSolidColorBrush("#990000")
                    };
                    Grid.SetRow(noteTimestamp, 2);
                    Grid.SetColumn(noteTimestamp, 1);
                    noteGrid.Children.Add(noteTimestamp);

                    TextBlock noteRemoveBtn = new TextBlock
                    {
                        Text = "✖",
                        FontSize = 10,
                        Foreground = Library.Tools.ToSolidColorBrush("#990000"),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        ToolTip = "Remove note",
                        Margin = new Thickness(5, 0, 0, 0)
                    };
                    // The glyph carries the same note in Tag, so the shared click handler knows
                    // which note to remove.
                    noteRemoveBtn.MouseLeftButtonUp += ImportantNoteRemoveClicked;
                    noteRemoveBtn.Tag = n;
                    Grid.SetColumn(noteRemoveBtn, 2);
                    Grid.SetRowSpan(noteRemoveBtn, 3);
                    noteGrid.Children.Add(noteRemoveBtn);

                    noteBorder.Child = noteGrid;
                    noteMenuItem.Header = noteBorder;
                    this.ImportantNotesMenu.Items.Add(noteMenuItem);
                    i++;
                }
            }
        }

        /// <summary>
        /// Acts only when the sender's exact type is TextBlock and its Tag's exact type is
        /// ImportantNote. Subclasses do not pass these checks.
        /// </summary>
        private void ImportantNoteRemoveClicked(object sender, MouseButtonEventArgs e)
        {
            if (sender.GetType().Equals(typeof(TextBlock)))
            {
                TextBlock tb = (TextBlock)sender;
                if (tb.Tag != null && tb.Tag.GetType().Equals(typeof(Library.ImportantNote)))
                {
                    // The note is removed only after the user answers Yes. The menu is then
                    // rebuilt from the workflow's remaining notes instead of removing one item.
                    if (MessageBox.Show(Application.Current.MainWindow, "Are you sure you want to remove this note?", "Capture", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        Library.ImportantNote note = (Library.ImportantNote)tb.Tag;

                        Editor.Workflow.RemoveImportantNote(note);

                        RefreshImportantNotesMenu();
                    }
                }
            }
        }

        /// <summary>
        /// Only Enter submits. The trimmed text is passed as it is, and the box is cleared.
        /// </summary>
        private void ImportantNoteTxtKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Editor.Workflow.AddImportantNote(ImportantNoteTxt.Text.Trim());
                ImportantNoteTxt.Text = string.Empty;
                RefreshImportantNotesMenu();
                // Rebuilding the menu replaces its items, so it is opened again to show the new
                // note straight away.
                ImportantNotesMenu.IsOpen = true;
            }
        }
        /// <summary>
        /// True between this window's Activated and Deactivated events. It is static, so other code
        /// can read it without a window reference.
        /// </summary>
        public static bool IsWindowActive { get; private set; }
        private void WindowActivated(object sender, EventArgs e)
        {
            IsWindowActive = true;
        }

        private void WindowDeactivated(object sender, EventArgs e)
        {
            IsWindowActive = false;
        }

        #endregion

        #region Menu Methods

        /// <summary>
        /// Shows or hides the review area and saves the choice as "Yes" or "No". Each open function
        /// editor then reloads its user settings so it matches.
        /// </summary>
        private void ReviewToggleChecked(object sender, RoutedEventArgs e)
        {
            Editor.ReviewContainer.Visibility = ReviewToggleMenu.IsChecked ? Visibility.Visible : Visibility.Collapsed;
            Library.AppSettings.SetSetting("ReviewVisible", this.ReviewToggleMenu.IsChecked ? "Yes" : "No", true);
            foreach(var w in _FunctionEditorWindows)
            {
                w.RefreshUserSettings();
            }
        }

        private void PrintMenuClick(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId("PrintMenuClick".GetHashCode(), "PrintMenuClick");
            var correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("MainWindow: PrintMenuClick initialized successfully." +
                        "{@eventId} {@correlationId}", eventId, correlationId);
                // Each question is asked only when the workflow has items of that kind. Because of
                // the short-circuit &&, a workflow with no functions prints without them and
                // without asking.
                var doc = Editor.Workflow.GeneratePrintDocument(Editor.Workflow.Functions.Count > 0 && MessageBox.Show(Application.Current.MainWindow, "Include Functions?", "Capture", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes, Editor.Workflow.Appendices.Count > 0 && MessageBox.Show(Application.Current.MainWindow, "Include Appendices?", "Capture", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);

                PrintDocumentImageableArea imageableArea = null;
                // CreateXpsDocumentWriter shows the print dialog and fills the imageable area. If
                // the user cancels, the writer is null and nothing is printed.
                XpsDocumentWriter docWriter = PrintQueue.CreateXpsDocumentWriter(ref imageableArea);

                if (docWriter != null && imageableArea != null)
                {
                    DocumentPaginator paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;

                    // Change the PageSize and PagePadding for the document to match the CanvasSize for the PrintQueue
                    paginator.PageSize = new Size(imageableArea.MediaSizeWidth, imageableArea.MediaSizeHeight);
                    // Each side's padding is the larger of 72 units and the printer's unprintable
                    // margin. For example, with a media width of 816, origin 24 and extent 768,
                    // the right margin is 816 - (24 + 768) = 24, so max(24, 72) = 72.
                    Thickness pagePadding = new Thickness(72);
                    doc.PagePadding = new Thickness(
                                    Math.Max(imageableArea.OriginWidth, pagePadding.Left),
                                    Math.Max(imageableArea.OriginHeight, pagePadding.Top),
                                                        Math.Max(imageableArea.MediaSizeWidth - (imageableArea.OriginWidth + imageableArea.ExtentWidth), pagePadding.Right),
                                                        Math.Max(imageableArea.MediaSizeHeight - (imageableArea.OriginHeight + imageableArea.ExtentHeight), pagePadding.Bottom));

                    // An infinite column width keeps the content in one column across the whole
                    // printable width.
                    doc.ColumnWidth = double.PositiveInfinity;

                    // Write sends the paginated document to the chosen printer. Any failure on the
                    // way ends in the catch below, which only logs it.
                    docWriter.Write(paginator);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex,
                    "MainWindow: Exception caught at PrintMenuClick()." +
                        "{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        private void TitleBarWorkflowNameContainer_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Right-clicking the workflow name opens the workflow details panel.
            Editor.ToggleDetails(true);
        }

        private void ConvertToFunctionClick(object sender, RoutedEventArgs e)
        {
            // Converts the workflow into a function, opens it in a function editor and refreshes
            // the functions menu so the new entry appears.
            Library.Function f = Editor.Workflow.ConvertToFunction();
            OpenFunction(f);
            RefreshFunctionsMenu();
        }

        private void AddAttachmentMenuClick(object sender, RoutedEventArgs e)
        {
            AddAttachment();
        }

        /// <summary>
        /// Returns the new attachment, or null when the dialog is cancelled or any step throws.
        /// Callers must handle null.
        /// </summary>
        public Library.Attachment AddAttachment()
        {
            var eventId = new EventId("AddAttachment".GetHashCode(), "AddAttachment");
            var correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("MainWindow: AddAttachment initialized successfully." +
                            "{@eventId} {@correlationId}", eventId, correlationId);

                OpenFileDialog dlg = new OpenFileDialog()
                {
                    Title = "Attach File"
                };
                bool? dr = dlg.ShowDialog();
                // ShowDialog returns a nullable bool. Only an explicit true counts as a chosen
                // file; false and null both return null.
                if (dr.HasValue && dr.Value)
                {
                    Library.Attachment a = new Library.Attachment(dlg.FileName);
                    Editor.Workflow.AddAttachment(a);
                    RefreshAttachmentsMenu();

                    // The metric is counted only after the attachment has been added and the menu
                    // refreshed, so cancelled or failed attempts are never counted.
                    Library.MetricsTracker.IncrementMetric(Library.MetricTypes.AttachmentAdded);
                    return a;
                }
                return null;
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex,
                    "MainWindow: Exception caught at AddAttachment()." +
                        "{@eventId} {@correlationId}", eventId, correlationId);
                return null;
            }
        }

        private void ChangeTrackingMenuClick(object sender, RoutedEventArgs e)
        {
            // An open change-tracking window is closed first. Its Closed handler clears the field
            // before the new window is stored.
            if (_ChangeTrackingWindow != null)
            {
                _ChangeTrackingWindow.Close();
            }
            // With recorded changes the window opens showing them; with an empty list the window
            // opens from its empty variant.
            if (Editor.ConsolidatedChangeList.Count > 0)
            {
                _ChangeTrackingWindow = ChangeTrackingWindow.ShowData();
            }
            else
            {
                _ChangeTrackingWindow = ChangeTrackingWindow.HideData();
            }
            _ChangeTrackingWindow.Left = this.Left + 25;
            _ChangeTrackingWindow.Top = this.Top + 25;
            _ChangeTrackingWindow.Activate();
            // The new window clears the field when it closes, so the next click does not close an
            // already closed window.
            _ChangeTrackingWindow.Closed += (ss, ee) =>
            {
                _ChangeTrackingWindow = null;
            };
        }

        private void ConfigClick(object sender, RoutedEventArgs e)
        {
            if (_ConfigurationWindow != null)
            {
                _ConfigurationWindow.Close();
            }
            // Uses the same close-then-reopen pattern as change tracking.
            _ConfigurationWindow = Configuration.ShowData();
            _ConfigurationWindow.Activate();
            _ConfigurationWindow.Closed += (ss, ee) =>
            {
                _ConfigurationWindow = null;
                // On close, the auto-complete setting is applied again, so changes made in the
                // configuration window take effect at once.
                SetAutoCompleteAction();
            };
        }

        /// <summary>
        /// Only the exact string "true" turns auto-complete on, so "True" or "yes" turn it off. A
        /// missing or empty setting is first saved as "false" and then treated as off.
        /// </summary>
        public void SetAutoCompleteAction()
        {
            string autoCompleteSetting = Library.AppSettings.GetSetting("AutoComplete");
            if (!string.IsNullOrEmpty(autoCompleteSetting))
            {
                if (autoCompleteSetting == "true")
                {
                    Editor.AutoCompleteBtn.Background = Library.Tools.ToSolidColorBrush("#333333");
                    Editor.AutocompleteTxt.Foreground = Library.Tools.ToSolidColorBrush("#FFFFFF");
                    Editor.AutocompleteEnabled = true;
                }
                else
                {
                    Editor.AutoCompleteBtn.Background = Library.Tools.ToSolidColorBrush("#CCCCCC");
                    Editor.AutocompleteTxt.Foreground = Library.Tools.ToSolidColorBrush("#000000");
                    Editor.AutocompleteEnabled = false;
                }
            }
            else
            {
                Library.AppSettings.SetSetting("AutoComplete", "false", false);
                Editor.AutoCompleteBtn.Background = Library.Tools.ToSolidColorBrush("#CCCCCC");
                Editor.AutocompleteTxt.Foreground = Library.Tools.ToSolidColorBrush("#000000");
                Editor.AutocompleteEnabled = false;
            }
        }

        #endregion

        #region Hub Integration Methods

        /// <summary>
        /// Runs on every mouse move over the hub control and checks whether the hub can be reached
        /// each time, so the tooltip follows the current network state.
        /// </summary>
        private void HubAuthentication_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            SignInCancelBtn.Content = "Cancel";
            txtSynch.Visibility = Visibility.Hidden;
           
            bool canConnect = Library.Hub.Client.CanReachHub();
            if (canConnect) 
            {
                HubAuthentication.ToolTip = "Connect to HUB";
            }
            else {
                HubAuthentication.ToolTip = "Unable to reach HUB server from this location...";
            }
        }
        #endregion
        private void OpenHubMenuClick(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId("OpenHubMenuClick".GetHashCode(), "OpenHubMenuClick");
            var correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("MainWindow: OpenHubMenuClick initialized successfully.", eventId, correlationId);

            // Any open hub file window is closed before a new one is opened 5 units from the main
            // window's corner. Its Closed handler clears the field.
            if (_FileDialogue != null)
            {
                _FileDialogue.Close();
            }
            _FileDialogue = FileDialogue.ShowData();
            _FileDialogue.Left = this.Left + 5;
            _FileDialogue.Top = this.Top + 5;
            _FileDialogue.Activate();
            _FileDialogue.Closed += (ss, ee) =>
            {
                _FileDialogue = null;
            };
        }

        #region Application Drag/Drop Methods

        /// <summary>
        /// Only the first dropped file is considered. Its extension is everything from the last
        /// dot, trimmed and lower-cased.
        /// </summary>
        internal void WindowFileDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files.Length > 0)
                {
                    string file = files[0];
                    int dotIndex = file.LastIndexOf(".");
                    // For example, "C:\a.b\file" has its last dot in the folder name, so ext
                    // becomes ".b\file" and the file is not opened.
                    string ext = dotIndex >= 0 ? file.Substring(dotIndex).ToLower().Trim() : string.Empty;
                    // Only these three extensions open a workflow. The drop overlay is hidden in
                    // every case, either here before returning or at the end.
                    if (ext == ".hpac" || ext == ".hpac-auto" || ext == ".hmw")
                    {
                        Editor.DropScreen.Visibility = System.Windows.Visibility.Collapsed;
                        Editor.Open(file, true);
                        return;
                    }
                }
            }
            Editor.DropScreen.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// The drop overlay appears while files are dragged over the window and disappears when
        /// they leave or are dropped.
        /// </summary>
        private void WindowFileDragInto(object sender, DragEventArgs e)
        {
            Editor.DropScreen.Visibility = System.Windows.Visibility.Visible;
        }

        private void WindowFileDragLeave(object sender, DragEventArgs e)
        {
            Editor.DropScreen.Visibility = System.Windows.Visibility.Collapsed;
        }

        #endregion

        #region Licensing

        private void ActivateLicenseBtn_Click(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId("ActivateLicenseBtn_Click".GetHashCode(), "ActivateLicenseBtn_Click");
            var correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("MainWindow: ActivateLicenseBtn_Click initialized successfully." +
                            "{@eventId} {@correlationId}", eventId, correlationId);

                // The window is kept topmost while the key is checked and the messages are shown.
                // It is reset in both the normal path and the catch.
                Topmost = true;
                string machine = Environment.MachineName.ToLower();
                string username = (Environment.UserDomainName.ToLower() + "\\" + Environment.UserName.ToLower());
                DateTime today = DateTime.Today;
                bool eternal;
                string input = LicenseKeyTextBox.Text.Trim();
                // The key is checked against this machine, this user and today's date. The out
                // flag says whether the key never expires.
                bool valid = Library.LicensingHelper.ValidateKey(input, machine, username, today, out eternal);
                if (valid)
                {
                    // A valid key unlocks the app, hides the popup and records the key and today's
                    // date as the activation date.
                    IsLicensed = true;
                    ShowLicensePopup(false);
                    CurrentLicenseKey = input;
                    LicenseActivated = DateTime.Today;
                    if (eternal)
                    {
                        // A key that never expires sets the expiry to DateTime.MaxValue and shows
                        // a plain title with no date.
                        LicenseExpires = DateTime.MaxValue;
                        TitleBarText.Text = "Capture";
                        AppLogger.Logger.Information("MainWindow: Internal user has activated the license." +
                            "{@eventId} {@correlationId}", eventId, correlationId);
                        MessageBox.Show(Application.Current.MainWindow, "Capture has been activated.", "Capture", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        // Any other valid key expires 30 days after today, and the title shows
                        // that date in short date format.
                        LicenseExpires = DateTime.Today.AddDays(30);
                        TitleBarText.Text = string.Format("Capture - License expires on {0}", LicenseExpires.Value.ToShortDateString());
                        AppLogger.Logger.Information("MainWindow: Capture - License expires on " + 
                            LicenseExpires.Value.ToShortDateString() + ". External user has activated the license for 30 days." +
                            "{@eventId} {@correlationId}", eventId, correlationId);
                        MessageBox.Show(Application.Current.MainWindow, "Capture has been activated for 30 days.", "Capture", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else
                {
                    // An invalid key only logs an error and shows a message. The popup and the
                    // disabled controls stay as they are.
                    AppLogger.Logger.Error("Error", "MainWindow: License key is not valid. Please enter a valid key." +
                            "{@eventId} {@correlationId}", eventId, correlationId);
                    MessageBox.Show(Application.Current.MainWindow, "License key is not valid. Please enter a valid key.", "Capture", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                Topmost = false;
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex,
                    "MainWindow: Exception caught at line 3031:  ActivateLicenseBtn_Click()." +
                        "{@eventId} {@correlationId}", eventId, correlationId);
                Topmost = false;
            }
        }

        private void RequestLicenseBtn_Click(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId("RequestLicenseBtn_Click".GetHashCode(), "RequestLicenseBtn_Click");
            var correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("MainWindow: RequestLicenseBtn_Click initialized successfully." +
                        "{@eventId} {@correlationId}", eventId, correlationId);
            string machine = Environment.MachineName.ToLower();
            string username = (Environment.UserDomainName.ToLower() + "\\" + Environment.UserName.ToLower());
            DateTime today = DateTime.Today;
            StringBuilder body = new StringBuilder();
            // "%0d%0A" is the URL-encoded carriage return and line feed, so each detail starts on
            // its own line in the mail body.
            body.Append("Please send an activation key for the following user:%0d%0A");
            body.Append(string.Empty);
            body.Append(string.Format("Machine name: {0}%0d%0A", machine));
            body.Append(string.Format("Username: {0}%0d%0A", username));
            body.Append(string.Format("Date: {0}%0d%0A", today.ToShortDateString()));

            Process email = new Process();
            // Starting a mailto link through the shell opens the default mail client with the
            // subject and body already filled in.
            email.StartInfo.FileName = string.Format("mailto:Licensing Desk <licensing@support.example>; Activation Team <activation@support.example>?subject=Capture Activation&body={0}", body.ToString());
            email.StartInfo.UseShellExecute = true;
            email.Start();
        }

        private void ShowLicensePopup(bool show)
        {
            // Does nothing unless licensing is in use. While the popup shows, the main menu, the
            // editor and the name box are disabled, and they are enabled again when it hides.
            if (_UseLicensing)
            {
                this.MainMenuBtn.IsEnabled = !show;
                this.Editor.IsEnabled = !show;
                this.WorkflowNameTxt.IsEnabled = !show;
                this.ActivateLicenseGrid.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        #endregion

        #region Nested Methods

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Every resize of the window splits the status row again.
            AdjustColumnWidths(e.NewSize.Width);
        }

        /// <summary>
        /// Splits the width in half, in pixels. A width of 1200 gives 600 and 600, and 1001 gives
        /// 500.5 twice. The status row must have at least two column definitions, or the indexer
        /// throws.
        /// </summary>
        private void AdjustColumnWidths(double newWidth)
        {
            // Calculate widths based on percentages
            double firstColumnWidth = newWidth * 0.5;  // 50%
            double secondColumnWidth = newWidth - firstColumnWidth;  // Remaining 50%

            Editor.StatusRow.ColumnDefinitions[0].Width = new GridLength(firstColumnWidth, GridUnitType.Pixel);
            Editor.StatusRow.ColumnDefinitions[1].Width = new GridLength(secondColumnWidth, GridUnitType.Pixel);
        }
        
        #endregion
    }
}
