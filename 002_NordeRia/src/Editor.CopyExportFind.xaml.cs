/*
 * Copies or cuts the selection of the MainTxt rich text box, exposes the caret, forwards export
 * requests to Workflow and drives the find panel. CopyOrCut first checks the Configuration
 * checkboxes. It then puts RTF and plain text on the system clipboard and sorts the selection into
 * one of three shapes: a whole single step, a range of steps, or pieces of inlines inside one
 * paragraph. It stores that shape as XAML in AppSettings under a new clipboard id and, for a cut,
 * removes the covered steps and text before refreshing the editor. The fields _ClipboardSteps,
 * _ClipboardStepNoChildren, _ClipboardPartialSelection, _ClipboardRTF, _ClipboardId and
 * _BlockPageSizing hold this state between calls. Search works as a chain: SearchTxtChanged calls
 * Find, which loads, resets and runs _SearchManager, and the Previous and Next buttons then move
 * through its results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Printing;
using System.Text;
using System.Windows.Controls;
using System.Text.Json;
using NordeRia.Library;
using static NordeRia.Library.KeyWord;
using Microsoft.Extensions.Logging;
using System.Linq;




namespace NordeRia
{
    /// <summary>
    /// Interaction logic for Editor.xaml
    /// </summary>
    public partial class Editor : UserControl
    {
        #region Workflow Step Methods
        /// <summary>
        /// Returns without touching the clipboard when copyType is None, the selection is null, the
        /// requested action is switched off, or the selection does not start in a step's paragraph.
        /// Otherwise the clipboard, the settings and, for Cut, the document are all changed in this
        /// one call.
        /// </summary>
        public void CopyOrCut(CopyTypes copyType)
        {
            // Every log entry of this call carries this event id and a fresh correlation id, so
            // the entries of one copy or cut can be grouped together.
            var eventId = new EventId("CopyOrCut".GetHashCode(), "CopyOrCut");
            var correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("CopyOrCut initialized successfully. CopyType:"+ copyType.ToString() + "{@eventId} {@correlationId}", eventId, correlationId);


                AppLogger.Logger.Information("started copy or cut method");
                // Collects the keys of a copied step range, separated by commas, after a fixed
                // marker; for steps with keys K3, K4 and K5 it becomes "$$KEYS$$:K3,K4,K5". It is
                // stored as the last entry of the ClipboardSteps array.
                StringBuilder keyList = new StringBuilder("$$KEYS$$:");
                if (copyType == CopyTypes.None || MainTxt.Selection == null) //No RTF Data
                {
                    return;
                }
                // A new Configuration is built on each call, and its chkCut and chkCopy boxes
                // decide whether the action may run. IsChecked is a bool?, so only an explicit
                // false blocks the action; null lets it through.
                configuration = new Configuration();
                if (configuration.chkCut.IsChecked == false && copyType == CopyTypes.Cut)
                {
                    // A blocked cut shows a red notice in the main window and returns before the
                    // clipboard or any clipboard field is touched.
                    MainWindow.Current.txtsynchComp.Visibility = Visibility.Visible;
                    MainWindow.Current.txtsynchComp.Foreground = Brushes.Red;
                    MainWindow.Current.txtsynchComp.Text = "Cut - Action Disabled !!!";
                    MainWindow.Current.SynchToHubPopupValidation();
                    return;
                }
                else if (configuration.chkCopy.IsChecked == false && copyType == CopyTypes.Copy)
                {
                    MainWindow.Current.txtsynchComp.Visibility = Visibility.Visible;
                    MainWindow.Current.txtsynchComp.Foreground = Brushes.Red;
                    MainWindow.Current.txtsynchComp.Text = "Copy - Action Disabled !!!";
                    MainWindow.Current.SynchToHubPopupValidation();
                    return;
                }
                // Find the step for the beginning of the selected text.
                WorkflowStep step = Workflow.All.FirstOrDefault(wfs => wfs.Paragraph == MainTxt.Selection.Start.Paragraph);
                // A null result means no step owns the starting paragraph, so nothing is copied or
                // cut.
                if (step == null)
                {
                    return;
                }

                // the PageMargin and TextArea  properties handle copy and paste.  
                // When we paste we don't want to be sending out margins and margin messages
                _BlockPageSizing = true;
                // Text vs RTF probably has to do with which text box its being copied from.
                try
                {
                    // The clipboard can throw when another process holds it open. That case is
                    // handled by the catch below.
                    System.Windows.Clipboard.Clear();
                    DataObject clip = new DataObject();
                    using (Stream s = new MemoryStream())
                    {
                        // TextRange.Save writes the selection as RTF into the stream. The bytes
                        // are decoded as UTF-8 and set as the Rtf format of the DataObject.
                        MainTxt.Selection.Save(s, DataFormats.Rtf);
                        clip.SetText(Encoding.UTF8.GetString(((MemoryStream)s).ToArray()), TextDataFormat.Rtf);

                    }
                    if (clip != null)
                    {
                        // The plain text goes into the same DataObject, so programs that don't
                        // read RTF still get the text. After SetDataObject, the RTF is read back
                        // into _ClipboardRTF for the settings store below.
                        clip.SetText(MainTxt.Selection.Text, TextDataFormat.UnicodeText);
                        System.Windows.Clipboard.SetDataObject(clip);
                        _ClipboardRTF = System.Windows.Clipboard.GetText(TextDataFormat.Rtf);
                    }
                }
                catch (Exception ex)
                {
                    // On a clipboard failure the method logs the error, shows a message, clears
                    // _BlockPageSizing and returns. Because the reset of the clipboard fields
                    // comes after this block, the fields and settings from the previous copy are
                    // kept.
                    AppLogger.Logger.Error(ex, "An error occurred in Paste() . {@eventId} {@correlationId}", eventId, correlationId);

                    if (ex.InnerException != null)
                    {
                        AppLogger.Logger.Error(ex, "An error occurred in Paste() . {@eventId} {@correlationId}", eventId, correlationId);
                    }
                    if (ex.Source != null)
                    {
                        AppLogger.Logger.Error(ex, "An error occurred in Paste() .{@eventId} {@correlationId}", eventId, correlationId);
                    }
                    MessageBox.Show(MainWindow.Current, "Clipboard not available.\r\n\r\nCheck to make sure another application is not using your clipboard.", "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
                    _BlockPageSizing = false;
                    return;
                }

                // Reset the clipboard members.
                _ClipboardSteps = null;
                _ClipboardStepNoChildren = null;
                _ClipboardPartialSelection = null;

                // These are only used within the same document
                AppSettings.RemoveSetting("ClipboardSteps");
                AppSettings.RemoveSetting("ClipboardStepNoChildren");
                AppSettings.RemoveSetting("ClipboardPartialSelection");
                AppSettings.RemoveSetting("ClipboardRTF");

                // an Id for the current clipboard, so no multi-document issues on paste         
                _ClipboardId = Guid.NewGuid();
                AppSettings.SetSetting("ClipboardId", _ClipboardId.ToString(), true);

                // First shape: the selection sits in one paragraph, and its text without CR and LF
                // equals the whole step text. For a step "Mix batter", a selection reading "Mix
                // batter\r\n" is stripped to "Mix batter", which matches. The copy is taken from
                // _Workflow.SelectedStep without its children.
                if (MainTxt.Selection.Start.Paragraph == MainTxt.Selection.End.Paragraph &&
                    MainTxt.Selection.Text.Replace("\r", string.Empty).Replace("\n", string.Empty).Equals(step.Paragraph.GetText())) // when these are the same we only copied the parent paragraph.
                {
                    _ClipboardStepNoChildren = _Workflow.SelectedStep.Duplicate(false);
                }
                else if (MainTxt.Selection.Start.Paragraph != MainTxt.Selection.End.Paragraph)
                {
                    _ClipboardSteps = new List<WorkflowStep>();

                    WorkflowStep firstHeader = Workflow.All.FirstOrDefault(step => step.Paragraph == MainTxt.Selection.Start.Paragraph);
                    WorkflowStep lastHeader = Workflow.All.FirstOrDefault(step => step.Paragraph == MainTxt.Selection.End.Paragraph);

                    // clip the selected paragraphs
                    int index = Workflow.All.IndexOf(firstHeader);
                    // If the end paragraph belongs to no step, IndexOf returns -1 and the loop
                    // below adds nothing. With index 3 and lastIndex 5, steps 3, 4 and 5 are
                    // copied.
                    int lastIndex = Workflow.All.IndexOf(lastHeader);
                    for (int i = index; i <= lastIndex; i++)
                    {
                        _ClipboardSteps.Add(Workflow.All[i].Duplicate(false));
                        // The copy keeps the step's key, as a copy read back from the settings
                        // does, so Paste places the steps by their levels.
                        _ClipboardSteps[_ClipboardSteps.Count - 1].UngeneratedKey = Workflow.All[i].Key;
                        keyList.Append(Workflow.All[i].Key);
                        if (i != lastIndex)
                        {
                            keyList.Append(",");
                        }
                    }
                }
                else
                {
                    // this could get hairy - but we must manually adjust the text pointers to go to the first inline and last inlines
                    //   resist the urge to use this code elsewhere

                    _ClipboardPartialSelection = new List<Inline>();

                    foreach (var block in Workflow.Document.Blocks.Where(block => block.Overlaps(MainTxt.Selection.Start, MainTxt.Selection.End)).ToList())
                    {
                        foreach (var inline in ((Paragraph)block).Inlines)
                        {
                            if (inline.Overlaps(MainTxt.Selection.Start, MainTxt.Selection.End))
                            {
                                //  We are pasting into an empty paragraph - there is an existing inline in the selection - the inline is not fully in the selection
                                if ((MainTxt.Selection.Text.Contains(inline.GetText())) || (inline.GetType().Equals(typeof(Hyperlink)))) // this inline is a partial selection
                                {
                                    _ClipboardPartialSelection.Add(inline.Duplicate());
                                }
                                else
                                {
                                    var textInRun = string.Empty;

                                    // Otherwise only the selected part of the run is kept. If the
                                    // run starts inside the selection and ends after it, the text
                                    // is taken backward from the selection end. If it starts
                                    // before and ends inside, the text is taken forward from the
                                    // selection start. For a run "Preheat oven" with "heat"
                                    // selected, the third branch applies and keeps "heat".
                                    if ((MainTxt.Selection.Contains(inline.ContentStart) && !(MainTxt.Selection.Contains(inline.ContentEnd))))
                                    {
                                        textInRun = MainTxt.Selection.End.GetTextInRun(LogicalDirection.Backward);
                                    }
                                    else if ((!MainTxt.Selection.Contains(inline.ContentStart) && MainTxt.Selection.Contains(inline.ContentEnd)))
                                    {
                                        textInRun = MainTxt.Selection.Start.GetTextInRun(LogicalDirection.Forward);
                                    }
                                    else if (inline.GetText().Contains(MainTxt.Selection.Text)) // this text is a subset of an existing inline                         
                                    {
                                        textInRun = MainTxt.Selection.Text;
                                    }


                                    // An inline that yields no text is left out, so the partial
                                    // list can end up empty.
                                    if (!string.IsNullOrEmpty(textInRun))
                                    {
                                        // The duplicate keeps the formatting of the original run,
                                        // and only its text is cut down to the selected part.
                                        var dupe = inline.Duplicate();
                                        ((Run)dupe).Text = textInRun;
                                        _ClipboardPartialSelection.Add(dupe);
                                    }
                                }
                            }
                        }
                    }
                }

                // Writes the chosen shape to AppSettings as XAML. Errors here are only logged: the
                // system clipboard already holds the RTF and text, and a cut still goes ahead.
                try
                {
                    if (_ClipboardRTF != null)
                    {
                        AppSettings.SetSetting("ClipboardRTF", _ClipboardRTF);
                    }

                    // Clipboard steps - serialized array of xaml
                    if (_ClipboardSteps != null)
                    {
                        // One slot per step plus a last slot for the key list. For three steps the
                        // length is 4: indexes 0 to 2 hold the steps and index 3 holds the keys.
                        var xamlArray = new string[_ClipboardSteps.Count + 1];
                        for (int i = 0; i < _ClipboardSteps.Count; i++)
                        {
                            var paragraph = new Paragraph();

                            // cannot insert global keys since they are not in the current document.
                            foreach (var inline in _ClipboardSteps[i].Paragraph.Inlines)
                            {
                                // A Hyperlink is flattened: each Run inside it is rebuilt through
                                // PlainText.TextToRun with its square brackets removed, so
                                // "[Oven]" becomes "Oven". Children of the link that are not Runs
                                // are dropped.
                                if (inline.GetType().Equals(typeof(Hyperlink)))
                                {
                                    foreach (var linkInline in ((Hyperlink)inline).Inlines)
                                    {
                                        var linkInlineCopy = linkInline.Duplicate();
                                        if (linkInlineCopy.GetType().Equals(typeof(Run)))
                                        {
                                            Run run = (Run)linkInlineCopy;
                                            paragraph.Inlines.Add(PlainText.TextToRun(Workflow, run.Text.Replace("[", string.Empty).Replace("]", string.Empty), true, true));
                                        }
                                    }
                                }
                                else
                                {
                                    paragraph.Inlines.Add(inline.Duplicate());
                                }
                            }
                            xamlArray[i] = paragraph.ToXAMLString();
                        }
                        // keyList starts with its marker, so the key paragraph is written into the
                        // last slot that was reserved for it.
                        if (!string.IsNullOrEmpty(keyList.ToString()))
                        {
                            var paragraph = new Paragraph(new Run(keyList.ToString()));
                            xamlArray[xamlArray.Length - 1] = paragraph.ToXAMLString();
                        }

                        // The whole array, step paragraphs first and the key paragraph last, is
                        // stored as one serialized setting.
                        AppSettings.SetSetting("ClipboardSteps", Serialization.Serialize(xamlArray), true);
                    }

                    // The single whole step is flattened the same way, with Hyperlinks turned into
                    // plain runs, and stored as one XAML paragraph string.
                    if (_ClipboardStepNoChildren != null)
                    {
                        var paragraph = new Paragraph();
                        foreach (var inline in _ClipboardStepNoChildren.Paragraph.Inlines)
                        {
                            if (inline.GetType().Equals(typeof(Hyperlink)))
                            {
                                foreach (var linkInline in ((Hyperlink)inline).Inlines)
                                {
                                    var linkInlineCopy = linkInline.Duplicate();
                                    if (linkInlineCopy.GetType().Equals(typeof(Run)))
                                    {
                                        Run run = (Run)linkInlineCopy;
                                        paragraph.Inlines.Add(PlainText.TextToRun(Workflow, run.Text.Replace("[", string.Empty).Replace("]", string.Empty), true, true));
                                    }
                                }
                            }
                            else
                            {
                                paragraph.Inlines.Add(inline.Duplicate());
                            }
                        }

                        AppSettings.SetSetting("ClipboardStepNoChildren", paragraph.ToXAMLString(), true);
                    }

                    // The partial inlines are collected into one new paragraph and flattened the
                    // same way before they are stored.
                    if (_ClipboardPartialSelection != null)
                    {
                        var paragraph = new Paragraph();
                        foreach (var inline in _ClipboardPartialSelection)
                        {
                            if (inline.GetType().Equals(typeof(Hyperlink)))
                            {
                                foreach (var linkInline in ((Hyperlink)inline).Inlines)
                                {
                                    var linkInlineCopy = linkInline.Duplicate();
                                    if (linkInlineCopy.GetType().Equals(typeof(Run)))
                                    {
                                        Run run = (Run)linkInlineCopy;
                                        paragraph.Inlines.Add(PlainText.TextToRun(Workflow, run.Text.Replace("[", string.Empty).Replace("]", string.Empty), true, true));
                                    }
                                }
                            }
                            else
                            {
                                paragraph.Inlines.Add(inline.Duplicate());
                            }
                        }
                        AppSettings.SetSetting("ClipboardPartialSelection", paragraph.ToXAMLString(), true);
                    }
                }
                catch (Exception e)
                {
                    AppLogger.Logger.Error(e, "An error occurred in Paste() .{@eventId} {@correlationId}", eventId, correlationId);
                }

                // Cut walks the step range from last to first. If Delete removes a step from
                // Workflow.All, only the higher indexes move, and those have already been visited.
                if (copyType == CopyTypes.Cut)
                {
                    WorkflowStep firstHeader = Workflow.All.FirstOrDefault(step => step.Paragraph == MainTxt.Selection.Start.Paragraph);
                    WorkflowStep lastHeader = Workflow.All.FirstOrDefault(step => step.Paragraph == MainTxt.Selection.End.Paragraph);

                    int index = Workflow.All.IndexOf(firstHeader);
                    int lastIndex = Workflow.All.IndexOf(lastHeader);

                    var selection = Workflow.Document.Blocks.Where(block => block.Overlaps(MainTxt.Selection.Start, MainTxt.Selection.End)).ToList();

                    bool preserveHeader = false;
                    for (int i = lastIndex; i >= index; i--)
                    {
                        // True when the step's paragraph lies wholly inside the selection, which
                        // decides whether the step is deleted or cleared rather than kept.
                        var completeoverlap = Workflow.All[i].Paragraph.CompleteOverlap(MainTxt.Selection.Start, MainTxt.Selection.End);
                        // If the last step is not fully covered by the selection, the first step
                        // in the range is kept instead of being cleared, and the rest of the last
                        // step joins it when the selected text is removed below. A first step not
                        // fully covered is kept too. The loop stops there.
                        if (i == lastIndex && completeoverlap == false)
                            preserveHeader = true;

                        // Example for steps 4 to 6 with step 6 only partly selected:
                        // preserveHeader becomes true and step 6 is kept. Step 5, if fully
                        // covered, is deleted or cleared. At i = 4 the loop breaks, so step 4 is
                        // kept. With a single partly selected step, the loop breaks at once and
                        // only the text removal below applies.
                        if (i == index & (preserveHeader || !completeoverlap))
                        {
                            break;
                        }
                        else
                        {
                            // A step with child steps that have content keeps its place, and its
                            // own text is cleared only when all of it is selected. A step without
                            // them is deleted whole when all of it is selected; a partly selected
                            // last step is kept, and only its selected text is removed below.
                            bool hasContentChildren = Workflow.All[i].WorkflowSteps.Any(ws => ws.Paragraph.Inlines.Any());
                            // Children count as having content when their paragraph has at least
                            // one inline. Without such children, a fully covered step is deleted.
                            if (!hasContentChildren && completeoverlap)
                            {
                                Workflow.All[i].Delete();
                            }
                            else if (completeoverlap)
                            {
                                // Clears only the step's own text. The step and its children stay
                                // in Workflow.All, and the workflow is refreshed afterwards.
                                Workflow.All[i].Paragraph.Inlines.Clear();
                                Workflow.Refresh();
                            }
                        }
                    }

                    // The caret offset from the document start is taken before the deletion, so
                    // the caret can go back to where the removed text began. Text after the
                    // selection start does not change that offset.
                    int offset = MainTxt.Document.ContentStart.GetOffsetToPosition(MainTxt.Selection.Start);
                    // BeginChange and EndChange wrap the removal of the selected text in one
                    // change block, so it is applied as a single edit.
                    MainTxt.BeginChange();
                    MainTxt.Selection.Text = string.Empty;
                    MainTxt.EndChange();
                    // After the text changes, the document, the keys and the review state are
                    // refreshed. The CaretPosition setter then places the caret and scrolls it
                    // into view.
                    Refresh(true, true, null);
                    RefreshKeys(false);
                    RefreshReview();
                    CaretPosition = MainTxt.Document.ContentStart.GetPositionAtOffset(offset);
                }

                // Only a copy shows a green success notice; a cut shows none.
                if (copyType == CopyTypes.Copy)
                {
                    MainWindow.Current.txtsynchComp.Visibility = Visibility.Visible;
                    MainWindow.Current.txtsynchComp.Foreground = Brushes.Green;
                    MainWindow.Current.txtsynchComp.Text = "Copied Successfully !!!";
                    MainWindow.Current.SynchToHubPopupValidation();
                }

                _BlockPageSizing = false;
            }
            catch (Exception ex)
            {
                // Any other error is logged and unblocks page sizing. No message is shown, and the
                // clipboard may already hold the new data.
                AppLogger.Logger.Error(ex, "Exception caught at CopyOrCut. {@eventId} {@correlationId}", eventId, correlationId);
                _BlockPageSizing = false;
            }
        }

        /// <summary>
        /// Returns if the given workflow step is considered empty (no children and no content).
        /// </summary>
        /// <param name="workflowStep">Workflow step to determine if it is empty</param>
        /// <returns>Returns if the given workflow step is considered empty (no children and no content)</returns>
        public bool WorkflowStepIsEmpty(WorkflowStep workflowStep)
        {
            // we need to use workflow .selectedStep and not the passed in workflowStep
            // because that is what AddSFToLocation() operates on, and we must come up with agreement
            // about the state of "empty", not some other paragraph nearby that maybe empty as well.
            return _Workflow.SelectedStep.Paragraph.IsEmpty() && !workflowStep.WorkflowSteps.Any();
        }


        #endregion Workflow Step Methods

        /// <summary>
        /// The getter returns the caret of MainTxt. The setter also scrolls the editor so the caret
        /// is visible, and any exception from either step is logged and not rethrown.
        /// </summary>
        public TextPointer CaretPosition
        {
            get
            {
                return MainTxt.CaretPosition;
            }
            set
            {
                var eventId = new EventId("CaretPosition".GetHashCode(), "CaretPosition");
                var correlationId = Guid.NewGuid();
                try
                {
                    AppLogger.Logger.Information("CaretPosition set initialized.{@eventId} {@correlationId}", eventId, correlationId);
                    MainTxt.CaretPosition = value;
                    // GetCharacterRect with Forward gives the box of the character after the
                    // caret, and BringIntoView scrolls MainTxt until that box is visible.
                    MainTxt.BringIntoView(MainTxt.CaretPosition.GetCharacterRect(LogicalDirection.Forward));
                }
                catch (Exception ex)
                {
                    AppLogger.Logger.Error(ex, "An error occurred in CaretPosition. {@eventId} {@correlationId}", eventId, correlationId);
                }
            }
        }

        /// <summary>
        /// The toast is shown only if Workflow.ExportToPdf returns without throwing inside the
        /// action passed to SafeOperation.Execute.
        /// </summary>
        public void ExportToPDF()
        {
            SafeOperation.Execute("Editor.ExportToPDF", () =>
            {
                var eventId = new EventId("ExportToPDF".GetHashCode(), "ExportToPDF");
                var correlationId = Guid.NewGuid();
                AppLogger.Logger.Information("ExportToPDF initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                Workflow.ExportToPdf();
                NotificationService.ShowToast("Exported to PDF.");
            });
        }

        /// <summary>
        /// Logs the request and passes it straight to Workflow.SaveTextFile. This method has no
        /// exception handling of its own.
        /// </summary>
        public void ExportToText()
        {
            var eventId = new EventId("ExportToText".GetHashCode(), "ExportToText");
            var correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("ExportToText initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            Workflow.SaveTextFile();
        }
        /// <summary>
        /// Logs the request and passes it to Workflow.ExportToWord, with no exception handling
        /// here.
        /// </summary>
        public void ExportToWord()
        {
            var eventId = new EventId("ExportToWord".GetHashCode(), "ExportToWord");
            var correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("ExportToWord initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            Workflow.ExportToWord();
        }

        /// <summary>
        /// Switches the find panel between Collapsed and Visible. On opening, the search box gets
        /// focus, its text and help text are reset, and its text is selected, so a new search
        /// starts from an empty box.
        /// </summary>
        private void ToggleFindPanel(object sender, MouseButtonEventArgs e)
        {
            var eventId = new EventId("ToggleFindPanel".GetHashCode(), "ToggleFindPanel");
            var correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("ToggleFindPanel initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            FindPanel.Visibility = FindPanel.Visibility == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;

            if (FindPanel.Visibility == Visibility.Visible)
            {
                SearchTxt.Focus();
                SearchTxt.Text = string.Empty;
                SearchTxt.HelpText = "Enter search text...";
                SearchTxt.SelectAll();
                SearchTxt.Foreground = Brushes.Black;
            }
        }

        /// <summary>
        /// The close button does the same as HideFindPanel: it hides the panel, clears the search
        /// text and returns focus to MainTxt.
        /// </summary>
        private void ClickXHideFindPanel(object sender, MouseButtonEventArgs e)
        {
            var eventId = new EventId("ClickXHideFindPanel".GetHashCode(), "ClickXHideFindPanel");
            var correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("ClickXHideFindPanel initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            FindPanel.Visibility = Visibility.Collapsed;
            SearchTxt.Text = string.Empty;
            SearchTxt.HelpText = "Enter search text...";
            MainTxt.Focus();
        }

        /// <summary>
        /// Focus moves to MainTxt first, so the match that _SearchManager.Select selects after
        /// moving backward is selected in the focused editor.
        /// </summary>
        private void PreviousButtonClick(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId("PreviousButtonClick".GetHashCode(), "PreviousButtonClick");
            var correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("PreviousButtonClick initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            MainTxt.Focus();
            _SearchManager.Navigate(SearchManager.SearchDirection.Backwards, MainTxt);
            _SearchManager.Select();
        }

        /// <summary>
        /// Same as the previous button, but _SearchManager moves forward through its results.
        /// </summary>
        private void NextButtonClick(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId("NextButtonClick".GetHashCode(), "NextButtonClick");
            var correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("NextButtonClick initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            MainTxt.Focus();
            _SearchManager.Navigate(SearchManager.SearchDirection.Forward, MainTxt);
            _SearchManager.Select();
        }

        /// <summary>
        /// Selects the whole search text and sets it to black, so the next keystroke replaces it.
        /// </summary>
        private void MouseEnterSearch(object sender, MouseButtonEventArgs e)
        {
            var eventId = new EventId("MouseEnterSearch".GetHashCode(), "MouseEnterSearch");
            var correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("MouseEnterSearch initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            SearchTxt.SelectAll();
            SearchTxt.Foreground = Brushes.Black;
        }

        /// <summary>
        /// Each change to the search text runs a complete new search through Find.
        /// </summary>
        private void SearchTxtChanged(object sender, TextChangedEventArgs e)
        {
            var eventId = new EventId("SearchTxtChanged".GetHashCode(), "SearchTxtChanged");
            var correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("SearchTxtChanged initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            Find();
        }

        /// <summary>
        /// Escape closes the panel only while it is visible; other keys are ignored here.
        /// </summary>
        private void SearchBoxKeyUp(object sender, KeyEventArgs e)
        {
            var eventId = new EventId("SearchBoxKeyUp".GetHashCode(), "SearchBoxKeyUp");
            var correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("SearchBoxKeyUp initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            if ((e.Key == Key.Escape) && (FindPanel.Visibility == Visibility.Visible))
            {
                HideFindPanel();
            }
        }




        /// <summary>
        /// Rebuilds the search from scratch on each call: it loads the current MainTxt content,
        /// drops the old results and searches again, then sets the buttons and the count from the
        /// outcome. Exceptions are logged and not rethrown.
        /// </summary>
        private void Find()
        {
            var eventId = new EventId("Find".GetHashCode(), "Find");
            var correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("Find initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                // When the box holds only the help text, no search runs.
                if (SearchTxt.Text.Equals("Enter search text..."))
                {
                    return;
                }
                // If the help text got mixed into the typed text, it is stripped out and the caret
                // moves to the end. For example, "Enter search text...a" becomes "a" with the
                // caret at index 1.
                if (SearchTxt.Text.Contains("Enter search text..."))
                {
                    SearchTxt.Text = SearchTxt.Text.Replace("Enter search text...", string.Empty);
                    SearchTxt.CaretIndex = SearchTxt.Text.Length;
                }

                // The order matters: the current document is loaded, the old results are cleared,
                // and only then is the new text searched, so results from an earlier edit or query
                // are not mixed in.
                _SearchManager.LoadRTB(MainTxt);
                _SearchManager.ResetSearchResults();
                _SearchManager.Search(SearchTxt.Text);
                // With matches, both navigation buttons are enabled and the count string from
                // _SearchManager is shown. Without matches, ResetSearchContent disables the
                // buttons and shows 0.
                if (_SearchManager.HasResults)
                {
                    PreviousButton.IsEnabled = true;
                    NextButton.IsEnabled = true;
                    FoundCountTxt.Text = _SearchManager.FoundCountString;
                }
                else
                {
                    ResetSearchContent();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "An error occurred in Find().{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// Called on Escape. It hides the panel, empties the search text, restores the help text
        /// and returns focus to the editor.
        /// </summary>
        private void HideFindPanel()
        {
            var eventId = new EventId("HideFindPanel".GetHashCode(), "HideFindPanel");
            var correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("HideFindPanel initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            FindPanel.Visibility = Visibility.Collapsed;
            SearchTxt.Text = string.Empty;
            SearchTxt.HelpText = "Enter search text...";
            MainTxt.Focus();
        }

        /// <summary>
        /// Disables Previous and Next and sets the found count to "0". Find calls it when a search
        /// yields no results.
        /// </summary>
        private void ResetSearchContent()
        {
            var eventId = new EventId("ResetSearchContent".GetHashCode(), "ResetSearchContent");
            var correlationId = Guid.NewGuid();

            AppLogger.Logger.Information("ResetSearchContent initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            PreviousButton.IsEnabled = false;
            NextButton.IsEnabled = false;
            FoundCountTxt.Text = "0";
        }
    }
}
