/*
 * Pastes clipboard content into the editor's step workflow, and turns a list of steps back into
 * plain text. Paste checks that pasting is enabled and reads Unicode or ANSI text and RTF from the
 * system clipboard. It compares that RTF with the editor's own copy, which is held in the
 * _Clipboard* fields or, when another editor instance wrote it, in AppSettings entries restored
 * from XAML. One of four branches then runs: it inserts plain-text lines as steps, rebuilds a
 * copied step tree from the current step, replaces or extends a single step, or inserts partially
 * selected inlines, followed by the refreshes. GetPlainTextFromSteps joins the Run text of the
 * given steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Xps.Packaging;
using Microsoft.Extensions.Logging;
using NordeRia.Library;
using static NordeRia.Library.KeyWord;
using Workflow = NordeRia.Library.Workflow;

namespace NordeRia
{
    /// <summary>
    /// Interaction logic for Editor.xaml
    /// </summary>
    public partial class Editor : UserControl
    {
        #region {Methods}

        public void Paste()
        {
            // Each call gets a new correlation id, so all log entries from one paste can be
            // matched; the event id is built from the method name.
            var eventId = new EventId("Paste".GetHashCode(), nameof(Paste));
            var correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("Paste() initialized.{@eventId} {@correlationId}", eventId, correlationId);
                // The ! lifts over bool?, so a checked box gives false and the paste goes on, an
                // unchecked box gives true and shows the disabled notice, and an unset state gives
                // null, which ?? turns into false, so the paste goes on.
                if (!new Configuration().chkPaste.IsChecked ?? false)
                {
                    MainWindow.Current.txtsynchComp.Visibility = Visibility.Visible;
                    MainWindow.Current.txtsynchComp.Foreground = Brushes.Red;
                    MainWindow.Current.txtsynchComp.Text = "Paste - Action Disabled !!!";
                    MainWindow.Current.SynchToHubPopupValidation();
                    return;
                }
                // _ClipboardRTF is the RTF this editor recorded at its own copy; comparing it with
                // the live clipboard RTF tells whether the clipboard still holds that copy.
                string clipboardRTF = _ClipboardRTF;
                string clipboardText = string.Empty;
                // The RTF on the clipboard now, which equals _ClipboardRTF when the editor's own
                // copy is still there.
                string clipboardCurrentRTF = string.Empty;
                bool hasUnicodeText = false;
                try
                {
                    // hasUnicodeText is true only when Unicode text is present. ANSI text is used
                    // only as a fallback and then goes in as one line.
                    hasUnicodeText = !string.IsNullOrEmpty(Clipboard.GetText(TextDataFormat.UnicodeText));
                    clipboardText = string.IsNullOrEmpty(Clipboard.GetText(TextDataFormat.UnicodeText)) ? Clipboard.GetText(TextDataFormat.Text) : Clipboard.GetText(TextDataFormat.UnicodeText);
                    // Empty when the clipboard holds no RTF, and then it equals no non-empty
                    // stored RTF in the comparisons below.
                    clipboardCurrentRTF = Clipboard.GetText(TextDataFormat.Rtf);
                }
                catch (Exception ex)
                {
                    AppLogger.Logger.Error(ex, "An error occurred in Paste() {@eventId} {@correlationId}", eventId, correlationId);
                    // Reading the clipboard can throw when another process holds it open; the
                    // method leaves before page sizing is blocked, so nothing needs to be
                    // released.
                    MessageBox.Show(MainWindow.Current, "Clipboard not available.\r\n\r\nCheck to make sure another application is not using your clipboard.", "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // These locals start from this editor's own copy and are replaced below only when
                // another editor's stored copy matches the clipboard.
                List<WorkflowStep> cbSteps = _ClipboardSteps;
                List<Inline> cbPartialSelection = _ClipboardPartialSelection;
                WorkflowStep cbStepNoChildren = _ClipboardStepNoChildren;

                // Runs only when a stored ClipboardId exists and differs from this editor's id, so
                // the last copy was written by a different editor through AppSettings.
                if (AppSettings.HasSetting("ClipboardId") && !_ClipboardId.ToString().Equals(AppSettings.GetSetting("ClipboardId")))
                {
                    if (AppSettings.HasSetting("ClipboardRTF"))
                    {
                        string appClipboardRTF = AppSettings.GetSetting("ClipboardRTF");
                        // The shared content is trusted only if the current clipboard RTF still
                        // equals the stored ClipboardRTF. Otherwise something else was copied
                        // after it, and the in-memory fields stay in use.
                        if (!string.IsNullOrEmpty(clipboardText) && !string.IsNullOrEmpty(appClipboardRTF) && clipboardCurrentRTF.Equals(appClipboardRTF))
                        {
                            // Setting clipboardRTF to the clipboard RTF makes the plain-text
                            // branch below not match, so the restored steps, single step or
                            // partial selection are pasted instead.
                            clipboardRTF = appClipboardRTF;
                            if (AppSettings.HasSetting("ClipboardSteps"))
                            {
                                try
                                {
                                    string cbSetting = AppSettings.GetSetting("ClipboardSteps");
                                    if (!string.IsNullOrEmpty(cbSetting))
                                    {
                                        // Each array element is the XAML of one Paragraph; when
                                        // keys were saved, the last element is a paragraph that
                                        // holds the key list instead of a step.
                                        string[] cbXamlArray = Serialization.Deserialize<string[]>(cbSetting);
                                        if (cbXamlArray != null)
                                        {
                                            // The last element is read first so the key marker is
                                            // known before any steps are built.
                                            var lastCbMessage = Serialization.FromXAMLString<Paragraph>(cbXamlArray[cbXamlArray.Length - 1]);
                                            var keysLine = new StringBuilder();
                                            lastCbMessage.Inlines.ToList().ForEach(i => keysLine.Append(i.GetText()));
                                            string keysString = keysLine.ToString();
                                            var keys = new List<string>();
                                            bool detectionKeys = false;
                                            // Example: the text "$$KEYS$$:k1,k2,k3" splits at its
                                            // colon into "k1,k2,k3", which gives three keys; any
                                            // text after a further colon is not included.
                                            if (keysString.Contains("$$KEYS$$:"))
                                            {
                                                string list = keysString.Split(':')[1];
                                                keys.AddRange(list.Split(','));
                                                detectionKeys = true;
                                            }
                                            var steps = new List<WorkflowStep>();
                                            // Trace with four elements (three steps plus the key
                                            // paragraph) and three keys: i = 0, 1 and 2 each add a
                                            // step carrying keys[i], and the break at i = 2 stops
                                            // before the key paragraph. Without the marker, the
                                            // paragraphs are added as steps with no key.
                                            for (int i = 0; i < cbXamlArray.Length; i++)
                                            {
                                                var p = Serialization.FromXAMLString<Paragraph>(cbXamlArray[i]);
                                                if (!(keys.Count() == cbXamlArray.Length - 2 && i == cbXamlArray.Length - 1))
                                                {
                                                    if (p != null && detectionKeys)
                                                    {
                                                        steps.Add(new WorkflowStep { Paragraph = p, UngeneratedKey = keys.ElementAt(i) });
                                                    }
                                                    else if (p != null)
                                                    {
                                                        steps.Add(new WorkflowStep { Paragraph = p });
                                                    }
                                                    if (detectionKeys && i == cbXamlArray.Length - 2) { break; }
                                                }
                                            }
                                            // The in-memory steps are replaced only when the array
                                            // deserialized; a throw above keeps the earlier list
                                            // and is only logged.
                                            cbSteps = steps;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    AppLogger.Logger.Error(ex, "Editor: An error occurred in Paste() at line no 3877: Paste(). {@eventId} {@correlationId}", eventId, correlationId);
                                }
                            }
                            if (AppSettings.HasSetting("ClipboardStepNoChildren"))
                            {
                                try
                                {
                                    string cbSetting = AppSettings.GetSetting("ClipboardStepNoChildren");
                                    if (!string.IsNullOrEmpty(cbSetting))
                                    {
                                        var p = Serialization.FromXAMLString<Paragraph>(cbSetting);
                                        // A null paragraph keeps the in-memory single step.
                                        if (p != null) { cbStepNoChildren = new WorkflowStep { Paragraph = p }; }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    AppLogger.Logger.Error(ex, "Editor: An error occurred in Paste(). {@eventId} {@correlationId}", eventId, correlationId);
                                }
                            }
                            if (AppSettings.HasSetting("ClipboardPartialSelection"))
                            {
                                try
                                {
                                    string cbSetting = AppSettings.GetSetting("ClipboardPartialSelection");
                                    if (!string.IsNullOrEmpty(cbSetting))
                                    {
                                        var p = Serialization.FromXAMLString<Paragraph>(cbSetting);
                                        // Only the inlines of the stored paragraph are kept, and
                                        // they become the partial selection to insert.
                                        if (p != null) { cbPartialSelection = p.Inlines.ToList(); }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    AppLogger.Logger.Error(ex, "Editor: An error occurred in Paste(). {@eventId} {@correlationId}", eventId, correlationId);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without a stored ClipboardRTF the other entries cannot be matched to the
                        // clipboard, so all four are cleared and the in-memory fields stay in use.
                        AppSettings.RemoveSetting("ClipboardSteps");
                        AppSettings.RemoveSetting("ClipboardStepNoChildren");
                        AppSettings.RemoveSetting("ClipboardPartialSelection");
                        AppSettings.RemoveSetting("ClipboardRTF");
                    }
                }

                bool pasted = false;
                // This is the step whose paragraph holds the selection start. It takes the first
                // copied step's inlines and key, or has its paragraph replaced in a whole-step
                // paste.
                var curStep = Workflow.All.FirstOrDefault(wfs => wfs.Paragraph == MainTxt.Selection.Start.Paragraph);
                // soloPaste is true when the selection lies inside one paragraph and, with line
                // breaks removed, equals that step's whole text.
                bool soloPaste = MainTxt.Selection.Start.Paragraph == MainTxt.Selection.End.Paragraph && (!string.IsNullOrEmpty(MainTxt.Selection.Text) && MainTxt.Selection.Text.Replace("\r", string.Empty).Replace("\n", string.Empty).Equals(curStep.Paragraph.GetText(false)));
                if (!soloPaste && MainTxt.Selection.Text.Contains('\n') || MainTxt.Selection.Text.Contains('\r'))
                {
                    MessageBox.Show(MainWindow.Current, "Cannot paste over a line break.", "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Page sizing stays blocked from here until the caret is restored; a return or a
                // failure after this point releases it first.
                _BlockPageSizing = true;
                // This is a symbol offset from the document start, used after the refreshes to put
                // the caret back at the same offset.
                int startIndex = MainTxt.Document.ContentStart.GetOffsetToPosition(CaretPosition);
                var pasteWfSteps = new List<WorkflowStep>();

                // Priority order is clipboard text that is not the app's own copy, then
                // copied steps, then a single step, then a partial selection. Only the first
                // branch that applies runs.
                if (!string.IsNullOrEmpty(clipboardText) && (string.IsNullOrEmpty(clipboardRTF) || !clipboardCurrentRTF.Equals(clipboardRTF)))
                {
                    // Each branch records an undo point and wraps its edits in
                    // BeginChange/EndChange, so the text box treats them as one change.
                    Workflow.TrackUndoableChange();
                    MainTxt.BeginChange();
                    if (hasUnicodeText)
                    {
                        // The Unicode text is split on any line-ending style, and each line
                        // becomes its own step.
                        string[] lines = clipboardText.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                        bool detectionDigit = false;
                        foreach (var line in lines)
                        {
                            // Matches a run of digits or dots followed by a tab, as in "1.2\tOpen
                            // file"; one matching line is enough for the question to be asked.
                            if (Regex.IsMatch(line, @"[\d\.]+\t"))
                            {
                                detectionDigit = true;
                            }
                        }
                        // The line inserts are queued on the dispatcher. They run after this
                        // method has called EndChange and the refresh, and after the caret has
                        // been restored, not inside the change block opened above. Each line
                        // goes in at the caret, then a new step right after the caret's step
                        // takes the caret for the next line.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (detectionDigit)
                            {
                                MessageBoxResult detectDigitResult = MessageBox.Show(MainWindow.Current, "Do you want to remove the digit and dots?", "Warning!!!?", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                                if (detectDigitResult == MessageBoxResult.Yes)
                                {
                                    foreach (var line in lines)
                                    {
                                        // Replace removes every such match in the line, so
                                        // "1.2\tOpen file" becomes "Open file".
                                        string textWithDigitExcluded = Regex.Replace(line, @"[\d\.]+\t", string.Empty);
                                        PlainText.Insert(this, textWithDigitExcluded, false);
                                        // InsertAfter runs after every line, the last one
                                        // included, so each following line lands in the newly
                                        // selected step.
                                        _Workflow.SelectedStep.InsertAfter(true);
                                    }
                                }
                                else
                                {
                                    foreach (var line in lines)
                                    {
                                        PlainText.Insert(this, line, false);
                                        _Workflow.SelectedStep.InsertAfter(true);
                                    }
                                }
                            }
                            else
                            {
                                foreach (var line in lines)
                                {
                                    PlainText.Insert(this, line, false);
                                    _Workflow.SelectedStep.InsertAfter(true);
                                }
                            }
                        }));
                    }
                    else
                    {
                        PlainText.Insert(this, clipboardText.Replace("\r", string.Empty).Replace("\n", string.Empty), false);
                    }
                    MainTxt.EndChange();
                    // The lines are still queued at this point, yet the branch counts as pasted,
                    // so the refreshes below run before the queued inserts.
                    pasted = true;
                }
                else if (cbSteps != null && cbSteps.Count > 0)
                {
                    // Applies only when the caret's step is at level 1 and several steps were
                    // copied. The count includes the first step itself, so the warning shows only
                    // when another copied step shares its level.
                    if (curStep.Level == 1 && cbSteps.Count > 1)
                    {
                        int sameLevelCount = 0;
                        foreach (var cbStep in cbSteps)
                        {
                            if (WorkflowStep.CompareStepLevels(cbStep, cbSteps[0]) == 0) { sameLevelCount += 1; }
                        }
                        if (sameLevelCount > 1)
                        {
                            var r = MessageBox.Show(MainWindow.Current, "You are currently attempting to paste multiple steps into a Parent step... Do you want to Proceed?", "Warning!!!?",
                                                    MessageBoxButton.YesNo, MessageBoxImage.Warning);
                            // Declining releases page sizing before leaving, because nothing has
                            // been changed yet.
                            if (r == MessageBoxResult.No) { _BlockPageSizing = false; return; }
                        }
                    }
                    Workflow.TrackUndoableChange();
                    MainTxt.BeginChange();
                    // The first copied step does not become a new step: its inlines are merged
                    // into the current paragraph at the selection end.
                    CaretPosition = MainTxt.Selection.End;
                    foreach (var i in cbSteps[0].Paragraph.Inlines)
                    {
                        // Duplicate places a copy at the caret, and moving the caret to the copy's
                        // ElementEnd keeps the inlines in their source order.
                        var inline = i.Duplicate(CaretPosition);
                        // Spans directly inside a hyperlink are flattened: their inlines are
                        // appended to the hyperlink's inline list and the emptied span is removed.
                        if (inline is Hyperlink)
                        {
                            var hlink = (Hyperlink)i;
                            foreach (var hInline in hlink.Inlines.ToList())
                            {
                                if (hInline is Span)
                                {
                                    var span = hInline as Span;
                                    foreach (var inInline in span.Inlines.ToList())
                                    {
                                        span.Inlines.Remove(inInline);
                                        hlink.Inlines.Add(inInline);
                                    }
                                    hlink.Inlines.Remove(span);
                                }
                            }
                        }
                        CaretPosition = inline.ElementEnd;
                    }

                    var lastWfs = curStep;
                    // The current step takes the first copied step's key, because it now holds
                    // that step's content.
                    lastWfs.UngeneratedKey = cbSteps[0].UngeneratedKey;
                    for (int i = 1; i < cbSteps.Count; i++)
                    {
                        // Steps after the first are deep duplicates, collected for the refresh.
                        // Each is placed relative to the step placed before it, starting from the
                        // current step.
                        var nWfs = cbSteps[i].Duplicate(true);
                        pasteWfSteps.Add(nWfs);
                        if (nWfs.Workflow == null) { nWfs.Workflow = Workflow; }
                        int levelComp = WorkflowStep.CompareStepLevels(nWfs, lastWfs);
                        // A negative comparison moves up the tree: the loop climbs at most
                        // -levelComp times from lastWfs's parent and stops at a parent that has no
                        // parent. Example with levelComp -1 and lastWfs under P under G: one climb
                        // sets lastParent to P and ancestor to G, so nWfs goes into G right after
                        // P.
                        if (levelComp < 0)
                        {
                            WorkflowStep lastParent = null;
                            if (lastWfs.Parent != null)
                            {
                                var ancestor = lastWfs.Parent;
                                for (int l = 0; l < (levelComp * -1); l++)
                                {
                                    if (ancestor.Parent == null) { break; }
                                    lastParent = ancestor;
                                    ancestor = ancestor.Parent;
                                }
                                if (ancestor != null)
                                {
                                    if (lastParent != null)
                                    {
                                        ancestor.Insert(nWfs, ancestor.WorkflowSteps.IndexOf(lastParent) + 1, false);
                                    }
                                    else
                                    {
                                        // When no climb happened, the parent is a top-level step,
                                        // so the step goes right after it as its sibling.
                                        Workflow.WorkflowSteps.Insert(Workflow.WorkflowSteps.IndexOf(ancestor) + 1, nWfs);
                                    }
                                }
                                else
                                {
                                    Workflow.WorkflowSteps.Insert(Workflow.WorkflowSteps.IndexOf(lastWfs.Parent) + 1, nWfs);
                                    break;
                                }
                            }
                            else
                            {
                                // With a negative comparison and a top-level lastWfs there is
                                // nothing to climb, so the new step becomes its next sibling in
                                // the workflow list.
                                Workflow.WorkflowSteps.Insert(Workflow.WorkflowSteps.IndexOf(lastWfs) + 1, nWfs);
                            }
                        }
                        else if (levelComp == 0)
                        {
                            // Equal levels make the new step the next sibling of lastWfs, either
                            // inside its parent or in the top-level list.
                            if (lastWfs.Parent != null)
                            {
                                lastWfs.Parent.Insert(nWfs, lastWfs.Parent.WorkflowSteps.IndexOf(lastWfs) + 1, false);
                            }
                            else
                            {
                                Workflow.WorkflowSteps.Insert(Workflow.WorkflowSteps.IndexOf(lastWfs) + 1, nWfs);
                            }
                        }
                        else
                        {
                            // A positive comparison makes the new step the first child of lastWfs.
                            lastWfs.Insert(nWfs, 0, false);
                        }
                        // Each placed step becomes the reference for the next one, so the copied
                        // order and nesting are rebuilt step by step.
                        lastWfs = nWfs;
                    }
                    MainTxt.EndChange();
                    pasted = true;
                }
                else if (cbStepNoChildren != null)
                {
                    Workflow.TrackUndoableChange();
                    MainTxt.BeginChange();
                    var cwfs = cbStepNoChildren;
                    // A step restored from settings has no workflow yet, so it is attached to this
                    // one before use.
                    if (cwfs.Workflow == null) { cwfs.Workflow = Workflow; }
                    if (soloPaste)
                    {
                        // A whole-step selection swaps the current step's paragraph for the copied
                        // one; otherwise the copied inlines are inserted at the selection end.
                        curStep.Paragraph = cwfs.Paragraph;
                    }
                    else
                    {
                        CaretPosition = MainTxt.Selection.End;
                        foreach (var i in cwfs.Paragraph.Inlines.ToList())
                        {
                            var inline = i.Duplicate(CaretPosition);
                            // This is the same span flattening as in the multi-step branch,
                            // applied to each copied inline.
                            if (inline is Hyperlink)
                            {
                                var hlink = (Hyperlink)inline;
                                foreach (var hInline in hlink.Inlines.ToList())
                                {
                                    if (hInline is Span)
                                    {
                                        var span = hInline as Span;
                                        foreach (var inInline in span.Inlines.ToList())
                                        {
                                            span.Inlines.Remove(inInline);
                                            hlink.Inlines.Add(inInline);
                                        }
                                        hlink.Inlines.Remove(span);
                                    }
                                }
                            }
                            CaretPosition = inline.ElementEnd;
                        }
                    }
                    cwfs.Update();
                    MainTxt.EndChange();
                    pasted = true;
                }
                else if (cbPartialSelection != null && cbPartialSelection.Count > 0)
                {
                    Workflow.TrackUndoableChange();
                    MainTxt.BeginChange();
                    // The selected text is removed first, so the partial-selection inlines replace
                    // it instead of following it.
                    MainTxt.Selection.Text = string.Empty;
                    CaretPosition = MainTxt.Selection.End;
                    foreach (var i in cbPartialSelection)
                    {
                        var inline = i.Duplicate(CaretPosition);
                        if (inline is Hyperlink)
                        {
                            var hlink = (Hyperlink)i;
                            foreach (var hInline in hlink.Inlines.ToList())
                            {
                                if (hInline is Span)
                                {
                                    var span = hInline as Span;
                                    foreach (var inInline in span.Inlines.ToList())
                                    {
                                        span.Inlines.Remove(inInline);
                                        hlink.Inlines.Add(inInline);
                                    }
                                    hlink.Inlines.Remove(span);
                                }
                            }
                        }
                        CaretPosition = inline.ElementEnd;
                    }
                    MainTxt.EndChange();
                    pasted = true;
                }

                if (pasted)
                {
                    // _Pasting is set only while the refreshes run. pasteWfSteps holds the new
                    // steps from a multi-step paste and is empty in the other branches.
                    _Pasting = true;
                    Workflow.Refresh();
                    Refresh(true, true, pasteWfSteps);
                    RefreshKeys(false);
                    RefreshReview();
                    _Pasting = false;
                }
                // Runs whether or not a branch pasted: the caret returns to the saved offset,
                // which is not necessarily after the pasted content, and page sizing is released.
                CaretPosition = MainTxt.Document.ContentStart.GetPositionAtOffset(startIndex);
                _BlockPageSizing = false;

            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "An error occurred in Paste() {@eventId} {@correlationId}", eventId, correlationId);
                // A paste that failed inside its change block closes it, so the document can
                // still be replaced; with no block open EndChange throws, and that is ignored.
                try { MainTxt.EndChange(); } catch (InvalidOperationException) { }
                _BlockPageSizing = false;
                MessageBox.Show(MainWindow.Current, $"Paste failed.\r\n\r\n{ex.Message}", "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// Joins the Run text of each step's paragraph in list order, with no separator between
        /// steps. Cast&lt;Run&gt; throws InvalidCastException when a paragraph holds any other
        /// inline, such as a Hyperlink; that throw, like a null list, is logged and returns an
        /// empty string.
        /// </summary>
        public string GetPlainTextFromSteps(List<WorkflowStep> steps)
        {
            var eventId = new EventId("GetPlainTextFromSteps".GetHashCode(), nameof(GetPlainTextFromSteps));
            var correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("GetPlainTextFromSteps initialized.{@eventId} {@correlationId}", eventId, correlationId);
                var sb = new StringBuilder();
                steps.ForEach(w => { w.Paragraph.Inlines.Cast<Run>().ToList().ForEach(i => { sb.Append(i.Text); }); });
                return sb.ToString();
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "An error occurred in GetPlainTextFromSteps() {@eventId} {@correlationId}", eventId, correlationId);
                return string.Empty;
            }
        }
        #endregion
    }
}
