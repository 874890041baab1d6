/*
 * Builds the editor's file and step commands: saving, opening, importing, closing, starting new
 * instances, and writing a VERIFY statement with Yes/No branches during auto-completion. Most
 * methods log their start and any failure with a per-call event id and correlation id. Save,
 * SaveAs, SaveLocally, ImportFromHMW, New and Open run their work inside SafeOperation.Execute.
 * Opening and importing replace Workflow, refresh the view, then clear HasChanges so the loaded
 * workflow starts unmodified. AutoCompletionStatementFunction reads _Workflow.SelectedStep again
 * after each addEnter and addTab, so the Yes and No lines go into whichever step is selected once
 * those calls return.
 */
using NordeRia.Library;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;

namespace NordeRia;

public partial class Editor
{
    /// <summary>
    /// Replaces the typed keyword in the selected step with a VERIFY template. The template is the
    /// leftover text, "VERIFY if [Field]", the configured condition text and "Value". It then adds
    /// an indented "Yes: CONTINUE" step and a "No: REPORT "Error Message"" step, and bumps the flag
    /// counters. Any exception is logged and swallowed, so the paragraph can be left half built.
    /// </summary>
    private void AutoCompletionStatementFunction(string AutoCompKeyword)
    {

        // The event id is built from the method name, and a new Guid is made on each call, so
        // every log line from one call shares a correlation id. string.GetHashCode is randomized
        // per process on .NET Core, so the numeric id can only be compared within one run.
        var eventId = new EventId("AutoCompletionStatementFunction".GetHashCode(), "AutoCompletionStatementFunction");
        var correlationId = Guid.NewGuid();
        try
        {
            AppLogger.Logger.Information("AutoCompletionStatementFunction initialized." + "{@eventId} {@correlationId}", eventId, correlationId);
            // Everything below writes into this step's Paragraph until addEnter is called; a null
            // SelectedStep throws here and ends in the catch.
            var step = _Workflow.SelectedStep;

            // Save the existing text
            string originalText = new TextRange(step.Paragraph.ContentStart, step.Paragraph.ContentEnd).Text.Trim();


            // Pattern to match the keyword as a whole word
            string pattern = @"\b" + Regex.Escape(AutoCompKeyword.ToLower()) + @"\b";

            // Remove the matched keyword, keeping only the remaining text
            string updatedText = Regex.Replace(originalText, pattern, "", RegexOptions.IgnoreCase).Trim();

            // Clear the paragraph content
            step.Paragraph.Inlines.Clear();

            // Add the remaining text (retaining all lines), if any
            if (!string.IsNullOrWhiteSpace(updatedText))
            {
                // Example: text "check verify" with keyword "Verify" gives "check", which is kept
                // before the template with a trailing space. If the keyword was the only text,
                // nothing is added here. The \b anchors only match where the keyword starts and
                // ends with word characters.
                step.Paragraph.Inlines.Add(new Run(updatedText + " ") { Tag = "TextField" });
            }


            // Each Tag names the run's role (Action, TextField, StaticText, FIELD, Literal), and
            // code elsewhere that reads run tags depends on these exact strings.
            step.Paragraph.Inlines.Add(new Run("VERIFY ") { Tag = "Action" });
            step.Paragraph.Inlines.Add(new Run("if ") { Tag = "TextField" });
            step.Paragraph.Inlines.Add(new Run(" ") { Tag = "StaticText" });
            // The run is kept in a variable so its look can be restored after callDispatcher
            // below.
            Run placeHolderInLine = new("[Field]") { Tag = "FIELD" };
            step.Paragraph.Inlines.Add(placeHolderInLine);
            step.Paragraph.Inlines.Add(new Run(" ") { Tag = "StaticText" });

            // If the step's paragraph isn't in the RichTextBox document, the whole document is
            // replaced by this one paragraph.
            if (!MainTxt.Document.Blocks.Contains(step.Paragraph))
            {
                MainTxt.Document.Blocks.Clear();
                MainTxt.Document.Blocks.Add(step.Paragraph);
            }



            if (placeHolderInLine != null)
            {
                // Tag, Foreground and FontWeight are captured before callDispatcher and written
                // back after it, and Text is reset to "[Field]". Whatever the call changes on
                // these properties is undone, so the run keeps its placeholder text and role.
                var tag = placeHolderInLine.Tag;
                var fg = placeHolderInLine.Foreground;
                var fw = placeHolderInLine.FontWeight;
                callDispatcher(placeHolderInLine, MainTxt);
                placeHolderInLine.Text = "[Field]";
                placeHolderInLine.Tag = tag;
                placeHolderInLine.Foreground = fg;
                placeHolderInLine.FontWeight = fw;
            }
            // The condition wording comes from the "txtVerifyConfition" setting and is appended
            // after the field, followed by the quoted "Value" literal.
            Run verifyConditionAndValue = new(AppSettings.GetSetting("txtVerifyConfition")) { Tag = "StaticText" };
            step.Paragraph.Inlines.Add(new Run(" ") { Tag = "StaticText" });
            step.Paragraph.Inlines.Add(verifyConditionAndValue);
            step.Paragraph.Inlines.Add(new Run(" ") { Tag = "StaticText" });
            step.Paragraph.Inlines.Add(new Run("\"Value\"") { Tag = "Literal" });
            // addEnter inserts a new step after the current one, and addTab indents the selected
            // step, so the Yes line is written one level deeper than the VERIFY line.
            addEnter(); addTab();
            // Adding the Yes and No branches
            var yesStep = _Workflow.SelectedStep;
            yesStep.Paragraph.Inlines.Add(new Run("Yes: ") { Tag = "StaticText" });
            yesStep.Paragraph.Inlines.Add(new Run("CONTINUE") { Tag = "Action" });
            addEnter();
            var noStep = _Workflow.SelectedStep;
            noStep.Paragraph.Inlines.Add(new Run("No: ") { Tag = "StaticText" });
            noStep.Paragraph.Inlines.Add(new Run("REPORT ") { Tag = "Action" });
            noStep.Paragraph.Inlines.Add(new Run(" ") { Tag = "StaticText" });
            noStep.Paragraph.Inlines.Add(new Run("\"Error Message\"") { Tag = "Literal" });
            Workflow.Refresh();

            // Walks the No step's inlines for a run tagged "Placeholder". The caret moves only
            // when one is found; the runs added above use other tags.
            var placeholderInline = noStep.Paragraph.Inlines.FirstInline;
            while (placeholderInline != null && placeholderInline.Tag?.ToString() != "Placeholder")
                placeholderInline = placeholderInline.NextInline;
            if (placeholderInline != null)
            {
                // Set caret to start of the Inline (safe caret)
                MainTxt.CaretPosition = placeholderInline.ContentStart;
            }
            // Resets the auto-complete state so the next keystroke starts a fresh suggestion.
            SuggestionAutoComplete = string.Empty;
            CompleteMatchAutoComplete = false;
            ActualWordAutoComplete = string.Empty;
            // One counter is bumped for each part the template adds: condition, value, CONTINUE,
            // REPORT and error message.
            conditionFlag++;
            valueFlag++;
            ContinueFlag++;
            ReportFlag++;
            ErrorMsgFlag++;
            // SubVerifyCount grows only while ParentKey_Verify is non-empty, which counts this as
            // a nested VERIFY.
            if (ParentKey_Verify != "")
            {
                SubVerifyCount++;
            }
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "An error occurred in AutoCompletionStatementFunction ." + "{@eventId} {@correlationId}", eventId, correlationId);
        }

    }

    /// <summary>
    /// Indents the selected step, then moves the caret to the next "Placeholder" run in the caret's
    /// paragraph.
    /// </summary>
    private void addTab()
    {
        var eventId = new EventId("addTab".GetHashCode(), "addTab");
        var correlationId = Guid.NewGuid();
        try
        {
            AppLogger.Logger.Information("addTab initialized." + "{@eventId} {@correlationId}", eventId, correlationId);
            // tabbing and _BlockPageSizing are set only around the indent and cleared before and
            // after Refresh. An exception in between skips the resets and leaves them set.
            tabbing = true;
            _BlockPageSizing = true;
            TrackUserSelection();
            UseCaseTracker.Track("User is indenting step {0}", _Workflow.SelectedStep.Key);
            AppLogger.Logger.Information("User is indenting step {0}", _Workflow.SelectedStep.Key + "{@eventId} {@correlationId}", eventId, correlationId);
            _Workflow.SelectedStep.Indent();
            _BlockPageSizing = false;
            Refresh(true, true);
            tabbing = false;
            // If the caret is outside any paragraph, Paragraph is null and the
            // NullReferenceException goes to the catch, so the caret stays where it is.
            var placeholders = MainTxt.CaretPosition.Paragraph.Inlines
                              .Where(i => i.Tag?.ToString() == "Placeholder")
                              .ToList();

            // Finds the placeholder whose start..end range contains the caret; both ends are
            // inclusive, so a caret at either edge counts as inside.
            int currentIndex = placeholders.FindIndex(p =>
                p.ContentStart.CompareTo(MainTxt.CaretPosition) <= 0 &&
                p.ContentEnd.CompareTo(MainTxt.CaretPosition) >= 0);

            // Example: with three placeholders and the caret in index 1, the caret moves to index
            // 2. From index 2, the last one, it stays put.
            if (currentIndex >= 0 && currentIndex < placeholders.Count - 1)
            {
                MainTxt.CaretPosition = placeholders[currentIndex + 1].ContentStart;
            }
            else if (currentIndex == -1 && placeholders.Count > 0)
            {
                // If the caret is in no placeholder, it jumps to the first one; with no
                // placeholders nothing moves.
                MainTxt.CaretPosition = placeholders[0].ContentStart;
            }

        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "An error occurred in addTab() ." + "{@eventId} {@correlationId}", eventId, correlationId);
        }
    }

    /// <summary>
    /// Takes an undo snapshot, inserts a step after the selected one, and refreshes the view with
    /// only that new step passed in. addingStep and _BlockPageSizing stay set for the duration; an
    /// exception skips the resets.
    /// </summary>
    private void addEnter()
    {

        var eventId = new EventId("addEnter".GetHashCode(), "addEnter");
        var correlationId = Guid.NewGuid();
        try
        {
            AppLogger.Logger.Information("addEnter initialized." + "{@eventId} {@correlationId}", eventId, correlationId);
            addingStep = true;
            TrackUserSelection();
            // HasChanges is set just around TrackUndoableChange and then put back, so the undo
            // snapshot is recorded and unsaved edits made before stay marked as changed.
            bool hadChanges = _Workflow.HasChanges;
            _Workflow.HasChanges = true;
            _Workflow.TrackUndoableChange(0, false);
            _Workflow.HasChanges = hadChanges;
            UseCaseTracker.Track("Adding workflow step after: {0}", _Workflow.SelectedStep.Key);
            AppLogger.Logger.Information("Adding workflow step after: {0}", _Workflow.SelectedStep.Key + "{@eventId} {@correlationId}", eventId, correlationId);
            _BlockPageSizing = true;
            var newStep = _Workflow.SelectedStep.InsertAfter(true);
            Refresh(true, true, new List<WorkflowStep>() { newStep });
            _BlockPageSizing = false;
            addingStep = false;
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "An error occurred in addEnter ." + "{@eventId} {@correlationId}", eventId, correlationId);
        }
    }
    /// <summary>
    /// Returns the pointer that lies offset visible characters after start. Element boundaries are
    /// stepped over and not counted. Offset 0 or less returns start; running past the end returns
    /// the last pointer reached, which is null after the document end.
    /// </summary>
    private TextPointer GetTextPointerAtOffset(TextPointer start, int offset)
    {
        TextPointer current = start;
        int count = 0;

        while (current != null && count < offset)
        {
            // Only Text contexts add to count; the whole rest of the run is measured at once, not
            // one character at a time.
            if (current.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
            {
                int available = current.GetTextInRun(LogicalDirection.Forward).Length;
                // Example: runs "VERIFY " (7) and "if " (3) with offset 9. The first run gives
                // count 7. The second run reaches 10 ≥ 9, so this returns 2 characters into "if ",
                // just after "if".
                if (count + available >= offset)
                {
                    return current.GetPositionAtOffset(offset - count, LogicalDirection.Forward);
                }
                else
                {
                    count += available;
                }
            }
            current = current.GetNextContextPosition(LogicalDirection.Forward);
        }

        return current; // end position
    }
    /// <summary>
    /// Pushes the content of every open appendix editor window into the workflow, then saves it.
    /// The first Save argument is true exactly when the main window's Save button is disabled.
    /// </summary>
    public void Save()
    {
        SafeOperation.Execute("Editor.Save", () =>
        {
            var eventId = new EventId("Save".GetHashCode(), "Save");
            var correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("Save() initialized successfully.." + "{@eventId} {@correlationId}", eventId, correlationId);
                // Appendix windows are flushed first so their edits are part of what
                // _Workflow.Save writes.
                foreach (AppendixEditor win in MainWindow.Current.AppendixEditorWindows)
                {
                    win.UpdateAppendix();
                }
                if (MainWindow.Current.SaveBtn.IsEnabled == false)
                {
                    _Workflow.Save(true, false);
                }
                else
                {
                    _Workflow.Save(false, false);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "An error occurred in Save() ." + "{@eventId} {@correlationId}", eventId, correlationId);
                throw;
            }
            // A failure goes on to SafeOperation, which tells the user; the toast and the
            // completion log run only when nothing was thrown.
            NotificationService.ShowToast("Saved successfully.");
            AppLogger.Logger.Information("Editor.Save completed successfully. " + "{@eventId} {@correlationId}", eventId, correlationId);
        });
    }
    /// <summary>
    /// Like Save, but saves through _Workflow.SaveAs, which returns false when no save happened.
    /// </summary>
    public void SaveAs()
    {
        SafeOperation.Execute("Editor.SaveAs", () =>
        {
            var eventId = new EventId("SaveAs".GetHashCode(), "SaveAs");
            var correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("SaveAs() initialized successfully." + "{@eventId} {@correlationId}", eventId, correlationId);
                foreach (AppendixEditor win in MainWindow.Current.AppendixEditorWindows)
                {
                    win.UpdateAppendix();
                }
                // A cancelled or failed save has no toast; a failure has been shown already.
                if (!_Workflow.SaveAs())
                    return;
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "An error occurred in SaveAs." + "{@eventId} {@correlationId}", eventId, correlationId);
                throw;
            }

            NotificationService.ShowToast("Saved as new file.");
            AppLogger.Logger.Information("Editor.SaveAs completed successfully. " + "{@eventId} {@correlationId}", eventId, correlationId);
        });
    }

    /// <summary>
    /// Saves the workflow locally with a fresh Configuration instance. SaveFlag and CallingFn are
    /// passed through to _Workflow.SaveLocally unchanged. Unlike Save and SaveAs, no completion
    /// line is logged.
    /// </summary>
    public void SaveLocally(bool SaveFlag, string CallingFn)
    {
        SafeOperation.Execute("Editor.SaveLocally", () =>
        {
            var eventId = new EventId("SaveLocally".GetHashCode(), "SaveLocally");
            var correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("SaveLocally initialized." + "{@eventId} {@correlationId}", eventId, correlationId);
                // The configuration field is replaced on every call, before the appendix windows
                // are flushed.
                configuration = new Configuration();
                foreach (AppendixEditor win in MainWindow.Current.AppendixEditorWindows)
                {
                    win.UpdateAppendix();
                }
                // A cancelled or failed save has no toast; a failure has been shown already.
                if (!_Workflow.SaveLocally(false, SaveFlag, CallingFn))
                    return;
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "An error occurred in SaveLocally." + "{@eventId} {@correlationId}", eventId, correlationId);
                throw;
            }
            NotificationService.ShowToast("Local save complete.");
        });
    }

    /// <summary>
    /// Replaces the current workflow with one imported by Library.Workflow.ImportFromHMW, after an
    /// optional save prompt.
    /// </summary>
    public void ImportFromHMW()
    {
        SafeOperation.Execute("Editor.ImportFromHMW", () =>
        {
            var eventId = new EventId("ImportFromHMW".GetHashCode(), "ImportFromHMW");
            var correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("ImportFromHMW initialized successfully." + "{@eventId} {@correlationId}", eventId, correlationId);
                // Yes/No only: No goes on with the import and drops unsaved changes; there's no
                // way to cancel here.
                if (Workflow.HasChanges)
                    if (System.Windows.MessageBox.Show(MainWindow.Current, "Do you want to save the changes you made to this document?", "Capture", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        Workflow.Save(false, false);

                Library.Workflow importedWorkflow = Library.Workflow.ImportFromHMW();
                // A null import returns from the lambda, so the toast below isn't shown.
                if (importedWorkflow == null) return;
                Workflow = importedWorkflow;
                Refresh(true, true);
                // Cleared after Refresh so the imported workflow starts unmodified.
                Workflow.HasChanges = false;
                UseCaseTracker.Track("User imported from hmw...");
                AppLogger.Logger.Information("User imported from hmw..." + "{@eventId} {@correlationId}", eventId, correlationId);
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "An error occurred in ImportFromHMW " + "{@eventId} {@correlationId}", eventId, correlationId);
            }
            NotificationService.ShowToast("Imported from HMW.");
        });
    }

    /// <summary>
    /// Prompts to save outside SafeOperation, then runs the TXT import inside
    /// SafeOperation.Execute. Failures in the prompt or save are caught and logged by the outer
    /// catch.
    /// </summary>
    public void ImportFromTXT()
    {
        var eventId = new EventId("ImportFromTXT".GetHashCode(), "ImportFromTXT");
        var correlationId = Guid.NewGuid();
        try
        {
            AppLogger.Logger.Information("ImportFromTXT initialized successfully." + "{@eventId} {@correlationId}", eventId, correlationId);
            if (Workflow.HasChanges)
                if (System.Windows.MessageBox.Show(MainWindow.Current, "Do you want to save the changes you made to this document?", "Capture", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    Workflow.Save(false, false);

            SafeOperation.Execute("ImportFromTXT", () =>
            {
                Library.Workflow importedWorkflow = Library.Workflow.ImportFromTXT();
                if (importedWorkflow == null) return;
                Workflow = importedWorkflow;
                Refresh(true, true);
                Workflow.HasChanges = false;
                UseCaseTracker.Track("User imported from txt...");
                AppLogger.Logger.Information("User imported from txt..." + "{@eventId} {@correlationId}", eventId, correlationId);
            });
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "An error occurred in ImportFromTXT. " + "{@eventId} {@correlationId}", eventId, correlationId);
        }


    }

    /// <summary>
    /// Word import runs without SafeOperation. A null result clears IsLoading and returns, and
    /// exceptions are only logged.
    /// </summary>
    public void ImportFromWord()
    {
        var eventId = new EventId("ImportFromWord".GetHashCode(), "ImportFromWord");
        var correlationId = Guid.NewGuid();
        try
        {
            AppLogger.Logger.Information("ImportFromWord initialized successfully." + "{@eventId} {@correlationId}", eventId, correlationId);
            if (Workflow.HasChanges)
                if (System.Windows.MessageBox.Show(MainWindow.Current, "Do you want to save the changes you made to this document?", "Capture", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    Workflow.Save(false, false);

            Library.Workflow importedWorkflow = Library.Workflow.ImportFromWord();
            if (importedWorkflow == null)
            {
                IsLoading = false;
                return;
            }
            Workflow = importedWorkflow;
            Refresh(true, true);
            Workflow.HasChanges = false;
            UseCaseTracker.Track("User imported from txt...");
            AppLogger.Logger.Information("User imported from txt..." + "{@eventId} {@correlationId}", eventId, correlationId);
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "An error occurred in ImportFromWord " + "{@eventId} {@correlationId}", eventId, correlationId);
        }

    }
    /// <summary>
    /// Starts a second instance of this application and waits until its start time can be read,
    /// then shows a toast.
    /// </summary>
    public void New()
    {
        SafeOperation.Execute("Editor.New", () =>
        {

            var eventId = new EventId("New".GetHashCode(), "New");
            var correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("New() initialized successfully." + "{@eventId} {@correlationId}", eventId, correlationId);
                // The child process inherits this process's environment, so it starts with this
                // activation-data variable empty.
                Environment.SetEnvironmentVariable("ClickOnce_ActivationData_0", string.Empty);

                // Start a new process which is a copy of this one.
                System.Diagnostics.Process newProcess = new System.Diagnostics.Process();
                // The file name is the resource assembly's simple name, with no path or extension.
                newProcess.StartInfo.FileName = System.Windows.Application.ResourceAssembly.GetName().Name;

                newProcess.Start();
                // StartTime throws until the process can be queried. There's no retry cap: each
                // failed read logs an error and waits 100 ms, blocking this thread.
                while (true)
                {
                    try
                    {
                        var startTime = newProcess.StartTime;
                        // If we get here then the process is running
                        break;
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Logger.Error(ex, "An error occurred in New." + "{@eventId} {@correlationId}", eventId, correlationId);
                        System.Threading.Thread.Sleep(100);
                        // Wait for the process to be in a state where we can get the start time.
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "An error occurred in New." + "{@eventId} {@correlationId}", eventId, correlationId);
            }
            NotificationService.ShowToast("New window opened.");

        });
    }

    /// <summary>
    /// Starts another instance with filePath as its single command-line argument. A null path
    /// becomes an empty argument. Exceptions are logged, not thrown.
    /// </summary>
    public void LaunchNewWindowAndOpen(string filePath)
    {
        var eventId = new EventId("LaunchNewWindowAndOpen".GetHashCode(), "LaunchNewWindowAndOpen");
        var correlationId = Guid.NewGuid();
        try
        {
            AppLogger.Logger.Information("LaunchNewWindowAndOpen initialized successfully." + "{@eventId} {@correlationId}", eventId, correlationId);
            // START A NEW PROCESS WHICH IS A COPY OF THIS ONE.
            System.Diagnostics.Process myProcess = new System.Diagnostics.Process()
            {
                StartInfo =
                    {
                        FileName = System.Windows.Application.ResourceAssembly.GetName().Name,
                    }
            };
            // The modal message box blocks here until dismissed, and only then does the process
            // start.
            System.Windows.MessageBox.Show(myProcess.StartInfo.FileName);
            // ArgumentList quotes each entry, so a path with spaces arrives as one argument.
            myProcess.StartInfo.ArgumentList.Add(filePath ?? string.Empty);
            myProcess.Start();
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "An error occurred in LaunchNewWindowAndOpen. " + "{@eventId} {@correlationId}", eventId, correlationId);
        }
    }

    /// <summary>
    /// Returns true only when the workflow had no unsaved changes and Workflow.Close ran without
    /// throwing. With unsaved changes it calls Workflow.Save(false, true) and returns false without
    /// closing, and an exception also gives false.
    /// </summary>
    public bool Close(bool close = false)
    {
        var eventId = new EventId("Close".GetHashCode(), "Close");
        var correlationId = Guid.NewGuid();
        try
        {
            AppLogger.Logger.Information("Close initialized successfully." + "{@eventId} {@correlationId}", eventId, correlationId);
            if (Workflow.HasChanges)
            {
                Workflow.Save(false, true);
                return false;
            }
            else close = true;
            Workflow.Close();

            UseCaseTracker.Track("User closed workflow...");
            AppLogger.Logger.Information("User closed workflow..." + "{@eventId} {@correlationId}", eventId, correlationId);
            return close;

        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "An error occurred in Close . " + "{@eventId} {@correlationId}", eventId, correlationId);
        }
        return false;
    }

    /// <summary>
    /// Opens a workflow from Path, or through the parameterless Workflow.Open when Path is null or
    /// empty. When PromptToSaveChanges is true and there are unsaved changes, Yes saves, No
    /// discards and Cancel aborts. The toast shows only after a completed open.
    /// </summary>
    public void Open(string Path = "", bool PromptToSaveChanges = true)
    {
        SafeOperation.Execute("Editor.Open", () =>
        {
            var eventId = new EventId("Open".GetHashCode(), "Open");
            var correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("Open() initialized successfully." + "{@eventId} {@correlationId}", eventId, correlationId);
                if (PromptToSaveChanges)
                {
                    if (Workflow.HasChanges)
                    {
                        var result = System.Windows.MessageBox.Show(MainWindow.Current, "Do you want to save the changes you made to this document?", "Capture", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                        if (result == MessageBoxResult.Yes)
                            Workflow.Save(false, false);
                        else if (result == MessageBoxResult.Cancel)
                            return;
                    }

                }
                IsLoading = true;
                // IsBeingOpened stays set while every step runs Update and is cleared before
                // Refresh; a failure clears it and IsLoading in the catch below.
                NordeRia.Library.Workflow.IsBeingOpened = true;
                var newWorkflow = string.IsNullOrEmpty(Path) ? NordeRia.Library.Workflow.Open() : NordeRia.Library.Workflow.Open(Path);
                // A null result means nothing was opened; both flags are cleared so the editor
                // doesn't stay in loading state.
                if (newWorkflow == null)
                {
                    IsLoading = false;
                    NordeRia.Library.Workflow.IsBeingOpened = false;
                    return;
                }
                Workflow = newWorkflow;
                // Every step runs Update while IsBeingOpened is still true, before the single
                // Refresh.
                for (int i = 0; i < _Workflow.All.Count; i++)
                {
                    _Workflow.All[i].Update();
                }
                NordeRia.Library.Workflow.IsBeingOpened = false;
                Refresh(true, true);
                // The complexity tier at open time is kept as InitialTier.
                InitialTier = MainWindow.Current.Editor.Workflow.GetComplexityTier(MainWindow.Current.Editor.Workflow.ComplexityIndex);
                Workflow.HasChanges = false;
                // SessionStart is reset to DateTime.MinValue, and the view then turns on the sync
                // indicator and starts auto-refresh.
                SessionStart = DateTime.MinValue;
                IsLoading = false;
                UseCaseTracker.Track("User opened workflow...");
                AppLogger.Logger.Information("User opened workflow..." + "{@eventId} {@correlationId}", eventId, correlationId);
                MainWindow.Current.IsSynchroniseIndicator = true;
                MainWindow.Current.StartAutoRefresh();

            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "An error occurred in Open. " + "{@eventId} {@correlationId}", eventId, correlationId);
                IsLoading = false;
                NordeRia.Library.Workflow.IsBeingOpened = false;
                throw;
            }
            NotificationService.ShowToast("Opened successfully.");
        });

    }

    /// <summary>
    /// Mouse handler that flips word wrapping through the bool overload and stores the result as
    /// "Wrap" or "NoWrap" in settings.
    /// </summary>
    private void ToggleTextWrapping(object sender, MouseButtonEventArgs e)
    {
        var eventId = new EventId("ToggleTextWrapping".GetHashCode(), "ToggleTextWrapping");
        var correlationId = Guid.NewGuid();
        try
        {
            AppLogger.Logger.Information("ToggleTextWrapping initialized." + "{@eventId} {@correlationId}", eventId, correlationId);
            ToggleTextWrapping(!_WordWrapping);
            // _WordWrapping is read after the overload runs, so the stored setting is whatever
            // value the overload left.
            AppSettings.SetSetting("TextWrapping", (_WordWrapping ? "Wrap" : "NoWrap"), true);
            UseCaseTracker.Track("User toggled TextWrapping, set to {0}", (_WordWrapping ? "Wrap" : "NoWrap"));
            AppLogger.Logger.Information("User toggled TextWrapping, set to {0}", (_WordWrapping ? "Wrap" : "NoWrap" + " {@eventId} {@correlationId}"), eventId, correlationId);
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "Exception at ToggleTextWrapping." + "{@eventId} {@correlationId}", eventId, correlationId);
        }

    }

    /// <summary>
    /// Mouse handler that calls the bool overload with the negated ColumnsEnabled; unlike wrapping,
    /// nothing is saved to settings here.
    /// </summary>
    private void ToggleColumns(object sender, MouseButtonEventArgs e)
    {
        var eventId = new EventId("ToggleColumns".GetHashCode(), "ToggleColumns");
        var correlationId = Guid.NewGuid();
        try
        {
            AppLogger.Logger.Information("ToggleColumns initialized." + "{@eventId} {@correlationId}", eventId, correlationId);
            ToggleColumns(!ColumnsEnabled);
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "Exception at ToggleColumns." + "{@eventId} {@correlationId}", eventId, correlationId);
        }

    }
}
