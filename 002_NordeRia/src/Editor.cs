using NordeRia;
using NordeRia.Library;
using static NordeRia.Library.KeyWord;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using static System.Net.Mime.MediaTypeNames;
using static System.Net.WebRequestMethods;


namespace NordeRia {
    /// <summary>
    ///This is the main editor instance this is where the workflow is displayed and can be edited
    /// </summary>
    public partial class Editor : System.Windows.Controls.UserControl {

        /// <summary>
        /// Toggle the find panel to show/hide
        /// </summary>
        public void ToggleFindPanel() {
            // String.GetHashCode is randomized per process in .NET, so this event id differs
            // between runs and cannot be compared across logs. Only the name is stable.
            var eventId = new EventId("ToggleFindPanel".GetHashCode(), "ToggleFindPanel");
            var correlationId = Guid.NewGuid();
            try {
                // Track that the user toggled the panel
                AppLogger.Logger.Information("ToggleFindPanel initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                //log UseCaseTracker
                UseCaseTracker.Track("User toggled find panel");
                AppLogger.Logger.Information("User toggled find panel {@eventId} {@correlationId}", eventId, correlationId);
                // A hidden panel becomes visible and a visible one collapses. Any other visibility
                // value also becomes visible.
                FindPanel.Visibility = FindPanel.Visibility == System.Windows.Visibility.Collapsed ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

                //if the find panel is now shown, focus on the search text box and highlight all text
                if (FindPanel.Visibility == System.Windows.Visibility.Visible) {
                    SearchTxt.Focus();

                    // The text is cleared before the help text is set, so the placeholder shows
                    // and SelectAll selects nothing.
                    SearchTxt.Text = string.Empty;
                    //Set HelpText to default value
                    SearchTxt.HelpText = "Enter search text...";

                    SearchTxt.SelectAll();
                    SearchTxt.Foreground = Brushes.Black;
                }
            }catch (System.Exception ex) {
                AppLogger.Logger.Error(ex, "Error detecting ToggleFindPanel. CorrelationId: {CorrelationId}", correlationId);
            }
        }

        /// <summary>
        /// Make the Canvas Width the same as the height.
        /// </summary>
        private void StatusButtonSizeChanged(object sender, SizeChangedEventArgs e) {
        var eventId = new EventId("StatusButtonSizeChanged".GetHashCode(), "StatusButtonSizeChanged");
        var correlationId = Guid.NewGuid();
        AppLogger.Logger.Information("StatusButtonSizeChanged initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);

            // This is an exact type match, so controls derived from Border are not resized.
            if (sender.GetType().Equals(typeof (Border))) {
                ((Border)sender).Width = e.NewSize.Height;
            }
        }

        public void ToggleDetails(bool Show) {
            var eventId = new EventId("ToggleDetails".GetHashCode(), "ToggleDetails");
            var correlationId = Guid.NewGuid();
            try {
                AppLogger.Logger.Information("ToggleDetails initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                DetailsPanel.Visibility = Show ? Visibility.Visible : Visibility.Collapsed;
            }catch (System.Exception ex) {
                AppLogger.Logger.Error(ex, "Error detecting ToggleDetails. CorrelationId: {CorrelationId}", correlationId);
            }
        }

        /// <summary>
        /// Allow the user to click outside of the details panel to close
        /// </summary>
        private void DetailsPanelCurtain_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
        var eventId = new EventId("DetailsPanelCurtain_MouseLeftButtonDown".GetHashCode(), "DetailsPanelCurtain_MouseLeftButtonDown");
        var correlationId = Guid.NewGuid();
        AppLogger.Logger.Information("DetailsPanelCurtain initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            // A click on the curtain always closes the panel, whatever was clicked beneath it.
            ToggleDetails(false);
        }

        private void Editor_ClickMethods(object sender, MouseButtonEventArgs e) {
            var eventId = new EventId("Editor_ClickMethods".GetHashCode(), "Editor_ClickMethods");
            var correlationId = Guid.NewGuid();
            try {
                if(sender is TextBlock) {
                    TextBlock senderTextBlock = sender as TextBlock;
                        AppLogger.Logger.Information("Editor_ClickMethods initialized successfully. Seleceted TextBlock:" + (senderTextBlock.Tag).ToString() + "{@eventId} {@correlationId}", eventId, correlationId);
                    // The Tag must match exactly, including the space in "Key Press". Tags that
                    // match no case do nothing.
                    switch ((senderTextBlock.Tag).ToString()) {
                        case "Action":
                            // Selected text becomes the keyword's content, and with no selection a
                            // fixed placeholder is inserted instead.
                            if (MainTxt.Selection.Text != string.Empty) {
                                NordeRia.Library.KeyWord.Action.Insert(this, MainTxt.Selection.Text, false);
                            } else {
                                NordeRia.Library.KeyWord.Action.Insert(this, "ACTION", false);
                            }
                            break;

                        case "Field":
                            if (MainTxt.Selection.Text != string.Empty) {
                                NordeRia.Library.KeyWord.Field.Insert(this, MainTxt.Selection.Text, false);
                            } else {
                                NordeRia.Library.KeyWord.Field.Insert(this, "FIELD", false);
                            }
                            break;

                        case "PlainText":
                            if (MainTxt.Selection.Text != string.Empty) {
                                NordeRia.Library.KeyWord.PlainText.Insert(this, MainTxt.Selection.Text, false);
                            } else {
                                NordeRia.Library.KeyWord.PlainText.Insert(this, "PlainText", false);
                            }
                            break;

                        case "Literal":
                            if (MainTxt.Selection.Text != string.Empty) {
                                NordeRia.Library.KeyWord.Literal.Insert(this, MainTxt.Selection.Text, false);
                            } else {
                                NordeRia.Library.KeyWord.Literal.Insert(this, "Literal", false);
                            }
                            break;

                        case "Key Press":
                            if (MainTxt.Selection.Text != string.Empty) {
                                NordeRia.Library.KeyWord.KeyPress.Insert(this, MainTxt.Selection.Text, false);
                            } else {
                                NordeRia.Library.KeyWord.KeyPress.Insert(this, "Key Press", false);
                            }
                            break;

                            case "Reference":
                            if (MainTxt.Selection.Text != string.Empty) {
                                NordeRia.Library.KeyWord.Reference.Insert(this, MainTxt.Selection.Text, false);
                            } else {
                                NordeRia.Library.KeyWord.Reference.Insert(this, "Reference", false);
                            }
                            break;
                    }
                }
            }catch(System.Exception ex) {
                AppLogger.Logger.Error(ex, "An error occurred in Editor_ClickMethods .{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// add the current text to the bound codeflow description property 
        /// </summary>
        private void WorkflowDescriptionTxtChanged(object sender, System.Windows.Controls.TextChangedEventArgs e){
        var eventId = new EventId("WorkflowDescriptionTxtChanged".GetHashCode(), "WorkflowDescriptionTxtChanged");
        var correlationId = Guid.NewGuid();
        AppLogger.Logger.Information("WorkflowDescriptionTxtChanged initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            // Assigning only on a real difference avoids writing the same value back to the
            // workflow on every change event.
            if (this.Workflow.Description != this.WorkflowDescriptionTxt.Text) {
                this.Workflow.Description = this.WorkflowDescriptionTxt.Text;
            }
        }

        /// <summary>
        /// add the current text to the bound codeflow volume property
        /// </summary>

        private void WorkflowVolumeTxtChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) {
            var eventId = new EventId("WorkflowVolumeTxtChanged".GetHashCode(), "WorkflowVolumeTxtChanged");
            var correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("WorkflowVolumeTxtChanged initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            // The text is stored as typed. Numeric input is enforced only by the input and paste
            // handlers.
            if (this.Workflow.Volume != this.WorkflowVolumeTxt.Text) {
                this.Workflow.Volume = this.WorkflowVolumeTxt.Text;
            }
        }

        private void ProductionflowDescriptionTxtChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) {
            var eventId = new EventId("ProductionflowDescriptionTxtChanged".GetHashCode(), "ProductionflowDescriptionTxtChanged");
            var correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("ProductionflowDescriptionTxtChanged initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);

            // The production text box writes to ProductionSchedule, not to a description property.
            if (this.Workflow.ProductionSchedule != this.ProductionflowDescriptionTxt.Text) {
                this.Workflow.ProductionSchedule = this.ProductionflowDescriptionTxt.Text;
            }
        }

        /// <summary>
        /// We need to override everything here, and process manually
        /// </summary>
        private void MainTxtDrop(object sender, System.Windows.DragEventArgs e) {
            var eventId = new EventId("MainTxtDrop".GetHashCode(), "MainTxtDrop");
            var correlationId = Guid.NewGuid();
            try {
                AppLogger.Logger.Information("MainTxtDrop initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                // A dropped file is kept from the text box and goes whole to the window, which
                // opens it.
                if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)) {
                    e.Handled = true;
                    MainWindow.Current.WindowFileDrop(sender, e);
                    return;
                }
                // Dropping over a selection that spans lines is refused outright, and no data
                // format is processed.
                if (MainTxt.Selection.Text.Contains("\r") || MainTxt.Selection.Text.Contains("\n")) {
                    //We do not want to allow this
                    e.Effects = System.Windows.DragDropEffects.None;
                    e.Handled = true;
                    return;
                }

                System.Windows.IDataObject draggedData = e.Data;
                string[] dataFormats = draggedData.GetFormats();

                // The formats are checked one at a time, so a drop carrying several text formats
                // rewrites each of them.
                foreach (string format in dataFormats) {
                    if (format.Equals("Rich Text Format", StringComparison.InvariantCultureIgnoreCase) && e.Data.GetDataPresent("Rich Text Format")) {
                        string droppedRtf = e.Data.GetData("Rich Text Format").ToString();
                        using var rtb = new System.Windows.Forms.RichTextBox() { Rtf = droppedRtf };

                        // We need to replace any intentional line breaks with a space instead
                        e.Data.SetData("Rich Text Format", rtb.Text.Replace("\r", string.Empty).Replace("\n", " "));
                    } else if (format.Equals("Text", StringComparison.InvariantCultureIgnoreCase) && e.Data.GetDataPresent("Text")) {
                        string droppedText = e.Data.GetData("Text").ToString();
                        // Line breaks become single spaces, so "a\r\nb" becomes "a b" and the
                        // dropped text stays on one line.
                        e.Data.SetData("Text", droppedText.Replace("\r", string.Empty).Replace("\n", " "));
                    } else if (format.Equals("UnicodeText", StringComparison.InvariantCultureIgnoreCase) && e.Data.GetDataPresent("UnicodeText")) {
                        string droppedText = e.Data.GetData("UnicodeText").ToString();
                        e.Data.SetData("UnicodeText", droppedText.Replace("\r", string.Empty).Replace("\n", " "));
                    } else if (format.Equals("System.String", StringComparison.InvariantCultureIgnoreCase) && e.Data.GetDataPresent("System.String")) {
                        string droppedText = e.Data.GetData("System.String").ToString();
                        e.Data.SetData("System.String", droppedText.Replace("\r", string.Empty).Replace("\n", " "));
                    } else {
                        // Any format other than the text formats handled above is blanked, and the
                        // drop effect is set to None.
                        e.Data.SetData(format, string.Empty);
                        //These data types are not allowed at all
                        e.Effects = System.Windows.DragDropEffects.None;
                    }
                }
            } catch (System.Exception ex) {
                AppLogger.Logger.Error(ex, "An error occurred in MainTxtDrop() .{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// We need to override everything here, and process manually
        /// </summary>
        private void MainTxtDragDrop(object sender, System.Windows.DragEventArgs e) {
            var eventId = new EventId("MainTxtDragDrop".GetHashCode(), "MainTxtDragDrop");
            var correlationId = Guid.NewGuid();
            try {
                AppLogger.Logger.Information("MainTxtDragDrop initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                //While dragging long distances the mouse may intersect with other objects, so this should not run everytime
                if(e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)) {
                    //This is a file, so we will display a message; the text box, which takes
                    //only text, is kept from refusing it.
                    DropScreen.Visibility = System.Windows.Visibility.Visible;
                    e.Effects = System.Windows.DragDropEffects.Copy;
                    e.Handled = true;
                } else if (MainTxt.Selection.Text.Contains("\r") || MainTxt.Selection.Text.Contains("\n")) {
                    //We do not want to allow this
                    DropScreen.Visibility = System.Windows.Visibility.Collapsed;
                    e.Effects = System.Windows.DragDropEffects.None;
                    e.Handled = true;
                    return;
                }
            } catch (System.Exception ex) {
                AppLogger.Logger.Error(ex, "An error occurred in MainTxtDragDrop() .{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        private void MainTxtDragLeave(object sender, System.Windows.DragEventArgs e) {
            // Hides the drop screen whenever a drag leaves the editor, so it does not stay visible
            // after a drag is abandoned.
            DropScreen.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Controls vertical scrolling of the keytext by passing it to the MainTxt
        /// </summary>
        private void KeyTxtMouseWheel(object sender, MouseWheelEventArgs e) {
            // Delta is positive when the wheel is rolled up, so subtracting it scrolls the main
            // text up. One standard notch of 120 moves the offset by 120.
            MainTxt.ScrollToVerticalOffset(MainTxt.VerticalOffset - e.Delta);
        }

        /// <summary>
        /// Sets the cursor to hand grip if either control key is down
        /// </summary>
        private void KeyTxtMouseMove(object sender, System.Windows.Input.MouseEventArgs e) {
            // Either Control key switches the cursor, and the check runs again on every mouse
            // move.
            bool ctrlDown = System.Windows.Input.Keyboard.IsKeyDown(Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(Key.RightCtrl);
            KeyTxt.Cursor = ctrlDown ? Cursors.SizeAll : Cursors.Arrow;
        }

        /// <summary>
        /// Upon change of the selected service release target update the bound
        /// selection to the value.
        /// </summary>
        private void ServiceReleaseSelectionChanged(object sender, SelectionChangedEventArgs e) {
            var eventId = new EventId("ServiceReleaseSelectionChanged".GetHashCode(), "ServiceReleaseSelectionChanged");
            var correlationId = Guid.NewGuid();
            try {
                AppLogger.Logger.Information("ServiceReleaseSelectionChanged initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                // Combo values are one-based and the enum is zero-based, so a value of 3 becomes
                // an underlying enum value of 2. A null SelectedValue converts to 0, which gives
                // -1, and the enum cast does not check the range.
                int enumid = Convert.ToInt32((sender as System.Windows.Controls.ComboBox).SelectedValue) - 1;
                this.Workflow.ServiceRelease = (ServiceReleases)enumid;
            } catch (System.Exception ex) {
                AppLogger.Logger.Error(ex, "An error occurred in ServiceReleaseSelectionChanged(). {@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// Upon change of the selected volume freq to the wf property
        /// </summary>
        private void CmbVolumeFreq_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            var eventId = new EventId("CmbVolumeFreq_SelectionChanged".GetHashCode(), "CmbVolumeFreq_SelectionChanged");
            var correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("CmbVolumeFreq_SelectionChanged initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            string newval = (sender as System.Windows.Controls.ComboBox).SelectedItem as string;
            // A null selection, or an item that is not a string, sets VolumeFreq to null.
            if (this.Workflow.VolumeFreq != newval) {
                this.Workflow.VolumeFreq = newval;

            }
        }

        /// <summary>
        /// upon load fill the volume freq options and select the first
        /// </summary>
        private void CmbVolumeFreq_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            var eventId = new EventId("CmbVolumeFreq_Loaded".GetHashCode(), "CmbVolumeFreq_Loaded");
            var correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("CmbVolumeFreq_Loaded initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            // Setting SelectedIndex to 0 below raises SelectionChanged, so the workflow's
            // VolumeFreq becomes "Daily" whenever the combo loads.
            List<string> opts = [
                "Daily",
                "Weekly",
                "Monthly",
                "Quarterly",
                "Backlog",
                "AdHoc"
                ];


            (sender as System.Windows.Controls.ComboBox).ItemsSource = opts;
            (sender as System.Windows.Controls.ComboBox).SelectedIndex = 0;
        }

        /// <summary>
        /// Toggles the AutoComplete mode on and off
        /// </summary>
        private void ToggleAutocomplete(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            var eventId = new EventId("ToggleAutocomplete".GetHashCode(), "ToggleAutocomplete");
            var correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("ToggleAutocomplete initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            // Toggle the AutocompleteEnabled flag
            ToggleAutoComplete(!AutocompleteEnabled);

            // Track the toggle
            UseCaseTracker.Track("User toggled AutoComplete Mode, set to {0}", AutocompleteEnabled ? "Enabled" : "Disabled");

            // Log the toggle event
            string status = AutocompleteEnabled ? "Enabled" : "Disabled";
            AppLogger.Logger.Information("User toggled AutoComplete Mode, set to " + status + ". {@eventId} {@correlationId}", eventId, correlationId);
        }
    


        /// <summary>
        /// Sets the AutoComplete mode, stores it in the "AutoComplete" setting that PreviewKeyUp
        /// reads, and colours the status button to match
        /// </summary>
        public void ToggleAutoComplete(bool enabled) {
            AutocompleteEnabled = enabled;
            AppSettings.SetSetting("AutoComplete", enabled ? "true" : "false", true);
            AutoCompleteBtn.Background = enabled ? Tools.ToSolidColorBrush("#333333") : Tools.ToSolidColorBrush("#CCCCCC");
            AutocompleteTxt.Foreground = enabled ? Tools.ToSolidColorBrush("#FFFFFF") : Tools.ToSolidColorBrush("#000000");
        }

        /// <summary>
        /// Detect when the scroll positon has changed and keep track of the last offset
        /// </summary>
        public async void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e) {
            var eventId = new EventId("ScrollViewer_ScrollChanged".GetHashCode(), "ScrollViewer_ScrollChanged");
            var correlationId = Guid.NewGuid();
            try {
                // Every exit path, including the catch, resets isScrolling to false, so the flag
                // never stays set after this handler returns.
                isScrolling = true;

                // Moves made by stepping, adding or tabbing still record their offset, but they
                // skip the restore logic below.
                if (movingToStep || addingStep || this.tabbing) {
                    lastScrollOffset = e.VerticalOffset;
                    isScrolling = false;
                    return;
                }

                // An offset of 0 while the left button is up means the view jumped to the top
                // without the user dragging the thumb. In that case the last position is restored,
                // but only when it was more than 50 pixels down.
                if (e.VerticalOffset == 0 && Mouse.LeftButton != MouseButtonState.Pressed) {
                    if (lastScrollOffset.HasValue && lastScrollOffset.Value > 50) {
                        ScrollViewer.ScrollToVerticalOffset(lastScrollOffset.Value);
                    }
                    isScrolling = false;
                    return;
                }

                // autoScrolled is consumed once: the next scroll event clears it after recording
                // the new offset.
                if (autoScrolled) {
                    lastScrollOffset = e.VerticalOffset;
                    autoScrolled = false;
                    isScrolling = false;
                    return;
                }

                // This is double division, so a ScrollableHeight of 0 gives NaN or infinity rather
                // than throwing.
                double percent = e.VerticalOffset / ScrollViewer.ScrollableHeight;
                _ = loadedParagraphs.Count;
                _ = Workflow.All.Count;

                lastScrollOffset = e.VerticalOffset;

                isScrolling = false;
            } catch (System.Exception ex) {
                AppLogger.Logger.Error(ex, "An error occurred in ScrollViewer_ScrollChanged() {@eventId} {@correlationId}", eventId, correlationId);
                isScrolling = false;
            }
        }

        private void Editor_SizeChanged(object sender, SizeChangedEventArgs e) {
            // Stopping and then starting the timer restarts its interval, so its tick fires only
            // once resizing has paused for that long.
            _resizeTimer.IsEnabled = true;
            _resizeTimer.Stop();
            _resizeTimer.Start();
        }

        private void MainTxt_MouseMove(object sender, MouseEventArgs e) {
            // This runs on every mouse movement over the text, so it must stay cheap.
            Workflow.TrackUndoableChange(0, false);
        }

        private void MainTxt_MouseLeave(object sender, MouseEventArgs e) {
            Workflow.TrackUndoableChange(0, false);
        }

        // Handle paste event for numeric validation
        private void WorkflowVolumeTxt_Pasting(object sender, DataObjectPastingEventArgs e) {
            var eventId = new EventId("WorkflowVolumeTxt_Pasting".GetHashCode(), "WorkflowVolumeTxt_Pasting");
            var correlationId = Guid.NewGuid();

            try {
                AppLogger.Logger.Information("WorkflowVolumeTxt_Pasting initialized.{@eventId} {@correlationId}", eventId, correlationId);

                // Only string data is considered. Any other clipboard content, and any non-numeric
                // text, cancels the paste.
                if (e.DataObject.GetDataPresent(typeof(string))) {
                    string pastingText = (string)e.DataObject.GetData(typeof(string));

                    if (!IsTextNumeric(pastingText)) {
                        e.CancelCommand();
                    }
                } else {
                    e.CancelCommand();
                }

            } catch (System.Exception ex) {
                AppLogger.Logger.Error(ex, "An error occurred in WorkflowVolumeTxt_Pasting().{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        // Block the space key in the text box
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e) {
            // In a TextBox a space does not raise PreviewTextInput, so the key itself has to be
            // blocked here for the numeric filter to hold.
            if (e.Key == Key.Space) {
                e.Handled = true;
            }
        }

        // Handle text input to restrict non-numeric characters
        private bool IsTextNumeric(string text) {
            // Any non-digit character fails the check. "123" passes, while "-5", "1.2" and "1 2"
            // fail. An empty string passes.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
            return !regex.IsMatch(text);
        }

        // PreviewTextInput event: Triggered before text input
        private void WorkflowVolumeTxt_PreviewTextInput(object sender, TextCompositionEventArgs e) {
            // This check runs on each composed input, while pasted text goes through the Pasting
            // handler instead.
            e.Handled = !IsTextNumeric(e.Text); // Only allow numeric input
        }

        /// <summary>
        /// The vars:
        /// isInsideQuotes => when true user started a Literal KeyWord
        /// liveLiteralSpan => When the user starts a Literal KeyWord, will process and concatinate each input until caret position changes
        /// literalBuffer => this stringBuilder stores the user input string inside Literal KeyWord during single typing, comparing with the liveLiteralSpan we can check if something was normally written or removed / the caret position is not on the live changing as expected
        /// </summary>
        private void MainTxt_PreviewTextInput(object sender, TextCompositionEventArgs e) {
            var eventId = new EventId("MainTxt_PreviewTextInput".GetHashCode(), "MainTxt_PreviewTextInput");
            var correlationId = Guid.NewGuid();
            try {

                AppLogger.Logger.Information("MainTxt_PreviewTextInput initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);

                //When set true, apply KeyWord Literal to the quote inputs
                if (AppSettings.GetSetting("SetAutoLiteralFormatting") == "true") {

                    AppLogger.Logger.Information("Auto Literal Formatting mode is selected. {@eventId} {@correlationId}", eventId, correlationId);

                    //Detect when input write Literal KeyWord, "
                    if (e.Text == "\"") {
                        // Marking the event handled keeps the RichTextBox from inserting the quote
                        // itself, so the quote is added only as a tagged Run below.
                        e.Handled = true; // Suppress default quote behavior

                        Paragraph paragraph = MainTxt.CaretPosition.Paragraph;
                        // If the caret is not inside a paragraph, a new one is appended and the
                        // caret is moved into it before the quotes are counted.
                        if (paragraph == null) {
                            paragraph = new Paragraph();
                            MainTxt.Document.Blocks.Add(paragraph);
                            MainTxt.CaretPosition = paragraph.ContentStart;
                        }

                        // Only top-level Runs whose entire text is a single quote are counted. An
                        // even count, including zero, means this quote opens a literal. For
                        // example, two quotes already present means this third one opens a new
                        // literal.
                        int quoteCount = paragraph.Inlines.OfType<Run>().Count(r => r.Text == "\"");

                        if (quoteCount % 2 == 0) {
                            // Opening a new Literal KeyWord

                            //Toggle isInsideQuotes mode
                            isInsideQuotes = true;
                            // The buffer must start empty, because every keystroke rebuilds the
                            // span from its whole contents.
                            literalBuffer.Clear();

                            // Insert opening quote at the caret
                            var openQuote = new Run("\"", MainTxt.CaretPosition) { Tag = "Literal" };

                            // Create the live span for inner content, this processes the Literal content input as one single line item
                            liveLiteralSpan = new Span { Tag = "Literal" };

                            //Add the data to the Literal content section, right after the opening quote
                            openQuote.SiblingInlines.InsertAfter(openQuote, liveLiteralSpan);

                            //Positions the caret position cursor at the contentEnd of the new Literal KeyWord Implementation
                            MainTxt.CaretPosition = liveLiteralSpan.ContentEnd;

                        } else {
                            // Closing the active Literal KeyWord

                            //Toggle isInsideQuotes mode
                            isInsideQuotes = false;

                            // Insert closing quote after the live literal in this paragraph, else at the caret
                            var closeQuote = new Run("\"", liveLiteralSpan?.Parent == paragraph ? liveLiteralSpan.ElementEnd : MainTxt.CaretPosition) { Tag = "Literal" };
                            MainTxt.CaretPosition = closeQuote.ContentEnd;

                            //After closing the Literal, add space to close the KeyWord as Literal, from next input a TextField will be openned
                            //Special space character [TextKeyWord] added here to close the Literal KeyWord
                            var closeSpaceQuote = new Run(" ") { Tag = "TextField" };
                            closeQuote.SiblingInlines.InsertAfter(closeQuote, closeSpaceQuote);
                            MainTxt.CaretPosition = closeSpaceQuote.ContentEnd;

                            literalBuffer.Clear();
                            // Clearing the span makes the next opening quote, or the next input in
                            // quotes mode, create a fresh span instead of appending to this one.
                            liveLiteralSpan = null;
                        }
                    } else if (isInsideQuotes) {

                        //If not closed before or after these checks, process the user input when inside string as Literal

                        e.Handled = true;

                        // Create new liveLiteral span if needed
                        if (liveLiteralSpan == null) {

                            Paragraph paragraph = MainTxt.CaretPosition.Paragraph;
                            if (paragraph == null) {
                                paragraph = new Paragraph();
                                MainTxt.Document.Blocks.Add(paragraph);
                            }

                            liveLiteralSpan = new Span { Tag = "Literal" };
                            paragraph.Inlines.Add(liveLiteralSpan);
                        }

                        //Spaces in literal mode are only added when allowed by configuration
                        bool allowSpace = AppSettings.GetSetting("SetAllowSpace") == "true";
                        if (e.Text == " ") {
                            if (allowSpace) {
                                // A non-breaking space keeps the literal together as one unit
                                // instead of letting the line break inside it.
                                literalBuffer.Append('\u00A0'); // non-breaking space
                            } else {
                                AppLogger.Logger.Information("Space inside quotes blocked due to configuration. {@eventId} {@correlationId}", eventId, correlationId);
                                // The event is already handled at this point, so returning here
                                // drops the space entirely.
                                return;
                            }
                        } else {
                            literalBuffer.Append(e.Text);
                        }


                        // The span is rebuilt from the full buffer on each keystroke, one Run per
                        // character, so the work grows with the literal's length. For example,
                        // "abc" becomes three Runs.
                        liveLiteralSpan.Inlines.Clear();

                        //Processes each character input and store it as a run inside the span
                        foreach (char c in literalBuffer.ToString()) {
                            liveLiteralSpan.Inlines.Add(new Run(c.ToString()));
                        }

                        //Move caret to end of live KeyWord
                        var para = liveLiteralSpan.Parent as Paragraph;
                        // The caret is moved only while the span's paragraph is still in this
                        // document, so it is never placed into content that has been detached.
                        if (para != null && MainTxt.Document.Blocks.Contains(para)) {
                            MainTxt.CaretPosition = liveLiteralSpan.ContentEnd;
                        }
                    }
                }
            } catch (System.Exception ex) {
                AppLogger.Logger.Error(ex, "An error occurred in MainTxt_PreviewTextInput().{@eventId} {@correlationId}", eventId, correlationId);
            }
        }
    }
}
