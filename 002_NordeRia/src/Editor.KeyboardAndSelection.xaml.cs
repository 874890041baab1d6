/*
 * Handles the editor's keyboard, selection and export work. The key handlers send Ctrl shortcuts,
 * Enter and Tab to the editor's own step operations instead of the rich text box defaults.
 * Selection changes map the caret's paragraph back to a workflow step. ExportToRTF builds a
 * separate FlowDocument from step paragraphs, function and appendix headers and loaded appendix
 * RTF, then writes it out as one RTF file. Undo and redo step the workflow's snapshot history and
 * rebuild the document, so the caret is put back by offset. Most methods log under a new
 * correlation id for each call and catch their own exceptions, so failures are logged and not
 * raised to WPF.
 */
namespace NordeRia {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Threading;
    using Microsoft.Extensions.Logging;
    using NordeRia.Library;

    public partial class Editor : UserControl {

        public event EventHandler WorkflowChanged;

        /// <summary>
        /// Asks for a target file, builds a new FlowDocument in this order and saves it as RTF:
        /// title, complexity index, main steps, then each function's header and steps, then each
        /// appendix's header and content. The editor's own document is only read.
        /// </summary>
        public void ExportToRTF() {
            EventId eventId = new EventId("ExportToRTF".GetHashCode(), "ExportToRTF");
            Guid correlationId = Guid.NewGuid();
            try {
                AppLogger.Logger.Information("ExportToRTF loaded .{@eventId} {@correlationId}", eventId, correlationId);
                var saveFileDialog = new Microsoft.Win32.SaveFileDialog {
                    DefaultExt = "*.rtf",
                    Filter = "RTF Files|*.rtf"
                };
                // Nothing is built or written when the dialog is cancelled or gives back an empty
                // file name.
                if (saveFileDialog.ShowDialog() == true && saveFileDialog.FileName.Length > 0) {
                    FlowDocument rtfDoc = new FlowDocument();

                    // The title and complexity index are both bold 25pt runs in paragraphs of
                    // their own; the complexity paragraph sits 10 units further in (left margin 40
                    // against 30).
                    Run titleRun = new Run(Workflow.Name) { FontSize = 25, FontWeight = FontWeights.Bold, BaselineAlignment = BaselineAlignment.Center };
                    Run complexityRun = new Run($"{Workflow.ComplexityIndex}") { FontSize = 25, FontWeight = FontWeights.Bold, BaselineAlignment = BaselineAlignment.Center };
                    Paragraph titleParagraph = new Paragraph(titleRun) { Margin = new Thickness(30, 0, 5, 0), Padding = new Thickness(5, 0, 5, 0) };
                    Paragraph complexityParagraph = new Paragraph(complexityRun) { Margin = new Thickness(40, 0, 5, 0), Padding = new Thickness(5, 0, 5, 0) };
                    rtfDoc.Blocks.Add(titleParagraph);
                    rtfDoc.Blocks.Add(complexityParagraph);
                    // Holds the first main step paragraph that exported. Function and appendix
                    // headers are cloned from it so they share its paragraph formatting, with only
                    // their text and colours changed; with no main step they start from a new
                    // paragraph.
                    Paragraph paragraphExample = null;
                    foreach (WorkflowStep workflowStep in Workflow.All) {
                        try {
                            // The step's own paragraph is never added directly, because a WPF
                            // block can have only one parent and this one sits in the editor's
                            // document.
                            Paragraph paragraph = workflowStep.Paragraph.Duplicate();
                            // The step key is put at the start of the paragraph, also when it has
                            // no inlines. A step that fails is logged and left out, and the other
                            // steps still export.
                            Run keyRun = new Run($"{workflowStep.Key}     ", paragraph.ContentStart);
                            rtfDoc.Blocks.Add(paragraph);
                            if (paragraphExample == null) paragraphExample = paragraph;
                        }
                        catch (Exception ex) {

                            AppLogger.Logger.Error(ex, "An error occurred in ExportToRTF at ExportToRTF {@eventId} {@correlationId}", eventId, correlationId);
                        }
                    }
                    foreach (Function function in Workflow.Functions) {
                        Run functionRun = new Run($"Function: {function.Name}\n\r");
                        Paragraph functionPara = paragraphExample?.Duplicate() ?? new Paragraph();
                        functionPara.Inlines.Clear();
                        functionPara.Inlines.Add(functionRun);
                        // Function headers get a purple background. The text is white when
                        // productName contains "Test" and black otherwise.
                        functionPara.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#663366");
                        if (productName.Contains("Test")) functionPara.Foreground = Brushes.White;
                        else                              functionPara.Foreground = Brushes.Black;
                        rtfDoc.Blocks.Add(functionPara);
                        // Function steps are not wrapped in a per-step try like the main steps. An
                        // exception here ends the whole export, which the outer catch then logs,
                        // and no file is written.
                        foreach (WorkflowStep workflowStep in function.All) {
                            Paragraph paragraph = workflowStep.Paragraph.Duplicate();
                            Run keyRun = new Run($"{workflowStep.Key}     ", paragraph.ContentStart);
                            rtfDoc.Blocks.Add(paragraph);
                        }
                    }
                    foreach (Appendix appendix in Workflow.Appendices) {
                        Run appendixRun = new Run(appendix.Name);
                        Paragraph appendixPara = paragraphExample?.Duplicate() ?? new Paragraph();
                        appendixPara.Inlines.Clear();
                        appendixPara.Inlines.Add(appendixRun);
                        // Appendix headers use a red background, with the same "Test" rule for the
                        // text colour as function headers.
                        appendixPara.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#CC3333");
                        if (productName.Contains("Test")) appendixPara.Foreground = Brushes.White;
                        else                              appendixPara.Foreground = Brushes.Black;
                        rtfDoc.Blocks.Add(appendixPara);

                        // The placeholder paragraph marks where the appendix content goes.
                        // TextRange.Load below replaces its contents with the parsed RTF.
                        Paragraph placeholderPara = new Paragraph();
                        placeholderPara.Inlines.Add(new Run("Appendix Data Placeholder"));
                        rtfDoc.Blocks.Add(placeholderPara);

                        // ASCII encoding turns every character above 127 into '?' before parsing.
                        // A null Document makes GetBytes throw, which ends the whole export.
                        byte[] rtfFromStringByteArray = System.Text.Encoding.ASCII.GetBytes(appendix.Document);

                        // With an empty Document no load happens, so the text "Appendix Data
                        // Placeholder" stays in the exported file.
                        if (rtfFromStringByteArray.Length > 0) {
                            using (var appendixMemoryStream = new System.IO.MemoryStream(rtfFromStringByteArray)) {
                                var textRange = new TextRange(placeholderPara.ContentStart, placeholderPara.ContentEnd);
                                textRange.Load(appendixMemoryStream, DataFormats.Rtf);
                                // The loaded appendix is forced to black text, so any colours in
                                // its own RTF are replaced across the whole range.
                                textRange.ApplyPropertyValue(TextElement.ForegroundProperty, Brushes.Black);
                            }
                        }
                    }

                    // The range covers the whole built document, so everything added above goes
                    // out as one RTF stream. It is buffered in memory and then copied into the
                    // file.
                    TextRange range           = new TextRange(rtfDoc.ContentStart, rtfDoc.ContentEnd);
                    var       rtfMemoryStream = new System.IO.MemoryStream();
                    range.Save(rtfMemoryStream, DataFormats.Rtf);
                    // File.Create overwrites an existing file of the same name, which the save
                    // dialog has already let the user pick.
                    var rtfFile = System.IO.File.Create(saveFileDialog.FileName);
                    rtfMemoryStream.WriteTo(rtfFile);
                    rtfFile.Flush();
                    rtfFile.Close();
                    rtfMemoryStream.Close();
                }
            }
            catch (Exception e) {
                AppLogger.Logger.Error(e, "Exception caught ExportToRTF. {@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// Each open appendix editor window gets UpdateAppendix called on it before the workflow's
        /// CleanUp runs. If one of these throws, the rest are skipped and the workflow CleanUp is
        /// not reached; the exception is only logged.
        /// </summary>
        public void CleanUp() {
            EventId eventId = new EventId("CleanUp".GetHashCode(), "CleanUp");
            Guid correlationId = Guid.NewGuid();
            try {
                foreach (AppendixEditor appendixEditor in MainWindow.Current.AppendixEditorWindows)
                    appendixEditor.UpdateAppendix();
                _Workflow.CleanUp();
            }
            catch (Exception e) {
                AppLogger.Logger.Error(e, "Exception at CleanUp.{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// A mouse-button handler that puts the layout columns back to their defaults. The key,
        /// splitter and review columns size to their content, and the editor column takes all the
        /// width left over.
        /// </summary>
        private void ResetSplitter(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            EventId eventId = new EventId("ResetSplitter".GetHashCode(), "ResetSplitter");
            Guid correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("ResetSplitter initialized.{@eventId} {@correlationId}", eventId, correlationId);
            try {
                KeyColumn.Width      = new GridLength(1, GridUnitType.Auto);
                KeySplitColumn.Width = new GridLength(1, GridUnitType.Auto);
                EditorColumn.Width   = new GridLength(1, GridUnitType.Star);
                ReviewColumn.Width   = new GridLength(1, GridUnitType.Auto);
            }
            catch (Exception ex) {
                AppLogger.Logger.Error(ex, "Exception at ResetSplitter.{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// Keeps Workflow.SelectedStep matching the paragraph that holds the caret. Page sizing is
        /// then refreshed unless a caller has set _BlockPageSizing.
        /// </summary>
        private void UpdateCurrentStep() {
            EventId eventId = new EventId("UpdateCurrentStep".GetHashCode(), "UpdateCurrentStep");
            Guid correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("UpdateCurrentStep initiated.{@eventId} {@correlationId}", eventId, correlationId);
            Paragraph paragraph = CaretPosition.Paragraph;
            // Early exit when nothing changed. A null selected step together with a caret outside
            // any paragraph also counts as equal (null == null), so no search runs.
            if (_Workflow.SelectedStep?.Paragraph == paragraph) {
                AppLogger.Logger.Information("No change, skip update.{@eventId} {@correlationId}", eventId, correlationId);
                return;
            }
            try {
                // This is the first step in All whose paragraph is the caret's paragraph. A caret
                // in a paragraph that is not a main step, such as a function or header paragraph,
                // clears the selection to null.
                Workflow.SelectedStep = _Workflow.All.FirstOrDefault(((WorkflowStep wf) => wf.Paragraph == CaretPosition.Paragraph));
                if (!_BlockPageSizing)
                    DeferredUpdatePageSize();
            }
            catch (Exception e) {
                AppLogger.Logger.Error(e, "Exception at UpdateCurrentStep.{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        private void CursorNavigate(object sender, KeyEventArgs e) {

        }

        /// <summary>
        /// True once more than 150 ms have passed since _LastKeyboardInput. For example, input 100
        /// ms ago gives false and input 200 ms ago gives true.
        /// </summary>
        public bool IsIdle { get => DateTime.Now.Subtract(_LastKeyboardInput).TotalMilliseconds > 150; }

        private void MainTxt_SelectionChanged(object sender, RoutedEventArgs e) {
            // Re-entry guard: a selection change raised while this handler runs is ignored. The
            // flag is cleared in finally, so an exception can't leave it stuck on.
            if (_isHandlingSelectionChanged) return;
            AppLogger.Logger.Information("MainTxt_SelectionChanged Start");
            _lastSelectionChange        = DateTime.Now;
            _isHandlingSelectionChanged = true;
            EventId eventId = new EventId("MainTxt_SelectionChanged".GetHashCode(), "MainTxt_SelectionChanged");
            Guid correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("MainTxt_SelectionChanged initiated.{@eventId} {@correlationId}", eventId, correlationId);
            try {
                // Contains only checks top-level blocks. The literal span counts only when its
                // parent is a paragraph directly in the document; otherwise, or when there is no
                // span, isInsideQuotes becomes false.
                if (liveLiteralSpan != null && MainTxt.Document.Blocks.Contains(liveLiteralSpan.Parent as Block)) {
                    // Both ends are inclusive, so a caret resting on either edge of the literal
                    // span counts as inside it.
                    isInsideQuotes = MainTxt.CaretPosition.CompareTo(liveLiteralSpan.ContentStart) >= 0 &&
                                     MainTxt.CaretPosition.CompareTo(liveLiteralSpan.ContentEnd) <= 0;
                }
                else {
                    isInsideQuotes = false;
                }
                WorkflowStep selectedStep = _Workflow.SelectedStep;
                // Page sizing is held off while the step is updated from a selection change, so
                // UpdateCurrentStep skips DeferredUpdatePageSize here.
                _BlockPageSizing = true;
                UpdateCurrentStep();
                _BlockPageSizing = false;
                selectedStep = _Workflow.SelectedStep;
            }
            catch (Exception ex) {
                AppLogger.Logger.Error(ex, "Exceptiont MainTxt_SelectionChanged.{@eventId} {@correlationId}", eventId, correlationId);
            }
            finally {
                _isHandlingSelectionChanged = false;
            }
            AppLogger.Logger.Information("MainTxt_SelectionChanged End");
        }

        /// <summary>
        /// Debounces Wrap. Each call restarts a 350 ms DispatcherTimer, so a burst of calls leads
        /// to one Wrap, 350 ms after the last call, on the UI thread.
        /// </summary>
        private void ScheduleWrap() {
            AppLogger.Logger.Information("ScheduleWrap");
            // The timer and its single Tick handler are created only once. Creating them on every
            // call would attach more handlers and run Wrap more than once.
            if (_wrapTimer == null) {
                _wrapTimer          = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
                // The timer is stopped before Wrap runs, so each Start leads to at most one Wrap.
                _wrapTimer.Tick    += (s, e) => { _wrapTimer.Stop(); Wrap(); };
            }
            _wrapTimer.Stop(); _wrapTimer.Start();
        }

        /// <summary>
        /// Records which steps or text the current selection covers, both to UseCaseTracker and to
        /// the log.
        /// </summary>
        private void TrackUserSelection() {
            EventId eventId = new EventId("TrackUserSelection".GetHashCode(), "TrackUserSelection"); ;
            Guid correlationId = Guid.NewGuid();
            try {
                AppLogger.Logger.Information("TrackUserSelection initialized.{@eventId} {@correlationId}", eventId, correlationId);
                // Only top-level document blocks are tested, and a step is counted only when its
                // paragraph is one of them. Steps come out in the order of Workflow.All.
                var selectedBlocks = Workflow.Document.Blocks.Where((block) => block != null && block.Overlaps(MainTxt.Selection.Start, MainTxt.Selection.End)).ToList();
                var selectedSteps = Workflow.All.Where(step => selectedBlocks.Any(block => block == step.Paragraph)).ToList();
                // One step reports its key. Several report the first and last keys as a range. In
                // both cases the selected text is added only when it holds more than whitespace.
                if (selectedSteps.Count == 1) {
                    UseCaseTracker.Track("Selected Step: {0}{1}",
                        selectedSteps.FirstOrDefault().Key,
                        !string.IsNullOrEmpty(MainTxt.Selection.Text) && !string.IsNullOrWhiteSpace(MainTxt.Selection.Text) ? $"; Text: '{MainTxt.Selection.Text}'" : string.Empty);
                    AppLogger.Logger.Information("Selected Step: {0}{1}",
                        selectedSteps.FirstOrDefault().Key,
                        !string.IsNullOrEmpty(MainTxt.Selection.Text) && !string.IsNullOrWhiteSpace(MainTxt.Selection.Text) ? $"; Text: '{MainTxt.Selection.Text}'" : string.Empty + "{@eventId} {@correlationId}", eventId, correlationId);
                }
                else if (selectedSteps.Count > 1) {
                    UseCaseTracker.Track("Selected Steps: {0} - {1}{2}",
                        selectedSteps.FirstOrDefault().Key,
                        selectedSteps.LastOrDefault().Key,
                        !string.IsNullOrEmpty(MainTxt.Selection.Text) && !string.IsNullOrWhiteSpace(MainTxt.Selection.Text) ? $"; Text: '{MainTxt.Selection.Text}'" : string.Empty);
                    AppLogger.Logger.Information("Selected Steps: {0} - {1}{2}",
                        selectedSteps.FirstOrDefault().Key,
                        selectedSteps.LastOrDefault().Key,
                        !string.IsNullOrEmpty(MainTxt.Selection.Text) && !string.IsNullOrWhiteSpace(MainTxt.Selection.Text) ? $"; Text: '{MainTxt.Selection.Text}'" : string.Empty + "{@eventId} {@correlationId}", eventId, correlationId);
                }
                else if (!string.IsNullOrEmpty(MainTxt.Selection.Text) && !string.IsNullOrWhiteSpace(MainTxt.Selection.Text)) {
                    // This is reached only when no step paragraph overlaps the selection but some
                    // non-whitespace text is selected.
                    UseCaseTracker.Track("Selected Text: {0}", MainTxt.Selection.Text);
                    AppLogger.Logger.Information("Selected Text: {0}", MainTxt.Selection.Text + "{@eventId} {@correlationId}", eventId, correlationId);
                }
            }
            catch (Exception ex) {
                AppLogger.Logger.Error(ex, "An error occurred in TrackUserSelection() at TrackUserSelection.{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// Sets e.Handled on the shortcuts it takes, which stops the RichTextBox's own handling of
        /// them. Keys not handled here fall through to the text box's default behaviour.
        /// </summary>
        private void MainTxtKeyDown(object sender, KeyEventArgs e) {
            EventId eventId = new EventId("MainTxtKeyDown".GetHashCode(), "MainTxtKeyDown");
            Guid correlationId = Guid.NewGuid();
                bool isShift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
                bool isCtrl  = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                // With Ctrl held, Enter and Tab are never reached below, so Ctrl+Enter and
                // Ctrl+Tab keep the text box defaults. Shift+Enter and Shift+Tab are left alone
                // too.
                if (isCtrl) {
                    if (e.Key == Key.Z || e.Key == Key.Y) {
                        AppLogger.Logger.Information("MainTxtKeyDown (CTRL+Z OR CTRL+Y) initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                        e.Handled = true;
                        // The workflow's own undo history is stepped instead.
                        UndoRedo(e.Key == Key.Z);
                    }
                    // Cut, copy and paste go through the editor's step clipboard; CommandPreviewExecuted
                    // keeps cut and paste from the text box.
                    else if (e.Key == Key.X || e.Key == Key.C) {
                        e.Handled = true;
                        CopyOrCut(e.Key == Key.X ? CopyTypes.Cut : CopyTypes.Copy);
                    }
                    else if (e.Key == Key.V) {
                        e.Handled = true;
                        Paste();
                    }
                }
                // Enter adds a step after the selected one (addEnter); Tab indents it (addTab).
                else if (!isShift && e.Key == Key.Enter) {
                    e.Handled = true;
                    addEnter();
                }
                else if (!isShift && e.Key == Key.Tab) {
                    e.Handled = true;
                    addTab();
                }
        }

        /// <summary>
        /// Steps the workflow's undo history back or forward, rebuilds the document from the
        /// restored steps and puts the caret where the snapshot had it.
        /// </summary>
        private void UndoRedo(bool undo) {
            EventId eventId = new EventId("UndoRedo".GetHashCode(), "UndoRedo");
            Guid correlationId = Guid.NewGuid();
            try {
                // An edit typed since the last snapshot is recorded first, so it can be redone.
                Workflow.TrackUndoableChange(0, false);
                // Undo and Redo return a symbol offset from the document start, which is where the
                // caret was in the restored snapshot.
                int offset = undo ? Workflow.Undo() : Workflow.Redo();
                Refresh(true, true);
                // The caret has to be set after Refresh, because positions from the document
                // before the rebuild are no longer valid. An offset past the end gives null, so
                // the caret goes to ContentEnd; for example, 5000 in a 3000-symbol document.
                CaretPosition = MainTxt.Document.ContentStart.GetPositionAtOffset(offset) ?? MainTxt.Document.ContentEnd;
                UseCaseTracker.Track(undo ? "User undid a change" : "User redid a change");
            }
            catch (Exception ex) {
                AppLogger.Logger.Error(ex, "Exception at UndoRedo.{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// Handles state that depends on keys being released, and the shortcuts that act on key up
        /// instead of key down.
        /// </summary>
        private void MainTxtKeyUp(object sender, KeyEventArgs e) {
            EventId eventId = new EventId("MainTxtKeyUp".GetHashCode(), "MainTxtKeyUp");
            Guid correlationId = Guid.NewGuid();
            try {
                AppLogger.Logger.Information("MainTxtKeyUp initialized.{@eventId} {@correlationId}", eventId, correlationId);
                bool isShift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
                bool isCtrl  = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                // When columns are disabled, the key column takes mouse input only while Shift is
                // held. With columns enabled it always does.
                KeyTxt.IsHitTestVisible = (!ColumnsEnabled && !isShift) ? false : true;
                // Once Ctrl is released, the key of the step being dragged loses its highlight and
                // gets the normal text colour for light or dark mode.
                if (!isCtrl && WorkflowStep.DragStep != null) {
                    WorkflowStep.DragStep.KeyRun.Background = Brushes.Transparent;
                    WorkflowStep.DragStep.KeyRun.Foreground = MainWindow.Current.Editor.Workflow.IsLightMode ? "#333333".ToSolidColorBrush() : "#CCCCCC".ToSolidColorBrush();
                }
                // Ctrl+Z and Ctrl+Y are marked handled on key up as well, to match MainTxtKeyDown,
                // which has already run UndoRedo.
                if (isCtrl && (e.Key == Key.Z || e.Key == Key.Y)) {
                    AppLogger.Logger.Information("MainTxtKeyUp (CTRL+Z OR CTRL+Y) initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                    e.Handled = true;
                }
                else if (isCtrl && isShift && e.Key == Key.F) {
                    AppLogger.Logger.Information("MainTxtKeyUp (CTRL+SHIFT+F) initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                    ToggleFindPanel();
                }
                else if (isCtrl && isShift && e.Key == Key.R) {
                    AppLogger.Logger.Information("MainTxtKeyUp (CTRL+SHIFT+R) initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                    ShowReferenceList();
                }
                else if (e.Key == Key.Escape && FindPanel.Visibility == Visibility.Visible) {
                    AppLogger.Logger.Information("MainTxtKeyUp (Escape) initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                    HideFindPanel();
                }
                
            }
            catch (Exception ex) {
                AppLogger.Logger.Error(ex, "Exception at MainTxtKeyUp.{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// Lists, for each referenced step, the steps that refer to it, and shows the list in a
        /// message box. For example, step 3 holding "[1.2]" gives the line "Step 1.2 referenced in
        /// Steps" followed by " - 3".
        /// </summary>
        public void ShowReferenceList() {
            EventId eventId = new EventId("ShowReferenceList".GetHashCode(), "ShowReferenceList");
            Guid correlationId = Guid.NewGuid();
            try {
                AppLogger.Logger.Information("ShowReferenceList initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                if (Workflow == null) return;
                List<Tuple<string, string>> keyPairs = new List<Tuple<string, string>>();
                List<WorkflowStep> allSteps = Workflow.All;
                foreach (WorkflowStep step in allSteps)
                    foreach (Inline inline in step.Paragraph.GetInlines().Where(inl => inl.Tag != null && inl.Tag is ReferenceStepListener)) {
                        ReferenceStepListener listener = (inline.Tag as ReferenceStepListener);
                        if (listener.KeyStepReferenceType == ReferenceStepTypes.WorkflowStep)
                            keyPairs.Add(new Tuple<string, string>(step.Key, listener.ReferenceText.Replace("[", "").Replace("]", "")));
                    }
                // A workflow with no references shows a notice instead of an empty box. A null
                // Workflow returns earlier with nothing shown.
                if (keyPairs.Count == 0) {
                    AppLogger.Logger.Warning("No references in workflow.{@eventId} {@correlationId}", eventId, correlationId);
                    MessageBox.Show(MainWindow.Current, $"No references in workflow", "Capture", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                var sb = new System.Text.StringBuilder();
                var groupPairs = keyPairs.GroupBy(key => key.Item2);
                // ToDictionary throws on duplicate step keys. The lookup below throws when a
                // reference names a key that is not a step. Either way the catch logs it and no
                // box is shown.
                var stepsOrder = allSteps.ToDictionary(step => step.Key, step => step.Order);
                // Groups are ordered by the Order of the referenced step. Inside a group, the
                // referring steps keep the order of All, and a step that refers twice is listed
                // twice.
                foreach (var group in groupPairs.OrderBy(g => stepsOrder[g.Key])) {
                    List<Tuple<string, string>> referencePairList = group.ToList();
                    sb.AppendLine($"Step {referencePairList.FirstOrDefault().Item2} referenced in Steps");
                    foreach (Tuple<string, string> referencePair in referencePairList)
                        sb.AppendLine($" - {referencePair.Item1}");
                    sb.AppendLine();
                }
                MessageBox.Show(MainWindow.Current, $"{sb}", "Capture", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) {
                AppLogger.Logger.Error(ex, "Exception caught at ShowReferenceList. {@eventId} {@correlationId}", eventId, correlationId);
            }
        }
    }
}
