/*
 * Builds and maintains a workflow's steps for a rich-text editor. ParseWorkflowStep turns one
 * keyed line of text into a WPF Paragraph of plain runs, keyword runs and hyperlinks, then hangs
 * the new step under its parent by its dotted key. Undo and Redo move an index through a stack of
 * snapshots, replace the step tree with a duplicate of the chosen snapshot, and return the caret
 * offset to restore. Save, Savedefault and SavetoHubFunctionality ask the user where to save, then
 * save locally or synchronize with the hub. CreateStepChanges compares the current steps with the
 * previous tracked version and records additions, changes and removals under the current time.
 */
using NordeRia.Library.Hub;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace NordeRia.Library
{
    public partial class Workflow : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns null when key is null or empty, or when any step throws. Otherwise the new step
        /// is already attached to its parent or to workflow.WorkflowSteps. A child's parent is
        /// looked up in workflow.All, so callers must parse a parent before its children.
        /// </summary>
        public static WorkflowStep ParseWorkflowStep(string key, string content, string reviewText, string reviewColor, Workflow workflow)
        {
            // string.GetHashCode is not guaranteed to be stable across processes, so this event id
            // groups log entries reliably only within one run. The correlation id ties together
            // the log lines of this one call.
            EventId eventId = new EventId("ParseWorkflowStep".GetHashCode(), "ParseWorkflowStep");
            Guid correlationId = Guid.NewGuid();

            try
            {
                AppLogger.Logger.Information("Workflow: ParseWorkflowStep initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);

                if (!string.IsNullOrEmpty(key))
                {
                    Paragraph para = new Paragraph();

                    // Zero-width spaces are stripped first because the editor uses them only to
                    // indent keys, as KeyRun below shows. Any left in the content would end up in
                    // the plain runs.
                    content = content.Replace("\u200B", "");

                    // Empty pairs "{}" and "<>" are dropped and doubled closers "}}" and ">>"
                    // collapse to one. For example, "{Name}}" becomes "{Name}" before scanning
                    // starts.
                    if (content.Contains("{}") || content.Contains("}}") || content.Contains("<>") || content.Contains(">>"))
                    {
                        content = content.Replace("{}", "");
                        content = content.Replace("}}", "}");
                        content = content.Replace("<>", "");
                        content = content.Replace(">>", ">");
                    }

                    // Scans the content one character at a time. Text outside tokens collects in
                    // run, and each token from a TokenStart to its TokenEnd becomes its own
                    // inlines.
                    int currentIndex = 0;

                    Run run = new Run();
                    while (currentIndex < content.Length)
                    {
                        // A keyword starts here only if this character equals its TokenStart and
                        // its TokenEnd is found from this position on. Otherwise the character is
                        // kept as plain text.
                        if (KeyWord.KeyWords.Any(kw => kw.TokenStart.Equals(content[currentIndex].ToString()) && content.IndexOf(kw.TokenEnd, currentIndex) > 0))
                        {
                            // Pending plain text is flushed first so it stays ahead of the
                            // keyword's inlines in the paragraph.
                            if (!string.IsNullOrEmpty(run.Text))
                            {
                                para.Inlines.Add(run);
                                run = new Run();
                            }

                            // Takes the first keyword whose TokenStart matches this character.
                            KeyWord k = KeyWord.KeyWords.FirstOrDefault(kw => kw.TokenStart.Equals(content[currentIndex].ToString()));

                            // end is the index of the TokenEnd; the token's text lies strictly
                            // between currentIndex and end.
                            int end = content.IndexOf(k.TokenEnd, currentIndex);

                            if (k == KeyWord.Field)
                            {
                                // For Field the end moves one position further. The parameter then
                                // also takes the character at the TokenEnd position, and scanning
                                // resumes one character later.
                                end++;
                            }

                            // Trace: for "{abc}" with TokenStart "{" at 0 and TokenEnd "}" at 4,
                            // this takes start 1 and length 3, giving "abc", and scanning resumes
                            // at 5.
                            string parameterText = content.Substring(currentIndex + 1, (end - currentIndex) - 1);
                            // Straight and curly double quotes and square brackets are removed, so
                            // a parameter written as ["abc"] yields abc.
                            parameterText = parameterText.Replace("“", "").Replace("”", "").Replace("\"", "");
                            parameterText = parameterText.Replace("[", "").Replace("]", "");

                            // A token with nothing left but whitespace is skipped entirely. The
                            // jump lands on end + 1, the same place scanning resumes after a
                            // handled token.
                            if (string.IsNullOrWhiteSpace(parameterText.Replace("\u200B", "")))
                            {
                                currentIndex += (end - currentIndex) + 1;
                                continue;
                            }

                            // Reference tokens become one clickable hyperlink. Every other keyword
                            // becomes the runs returned by TextToRuns, added in order.
                            if (k == KeyWord.Reference)
                            {
                                Hyperlink hyperlink = k.TextToHyperlink(workflow, parameterText);
                                hyperlink.Cursor = Cursors.Hand;

                                para.Inlines.Add(hyperlink);
                            }
                            else
                            {
                                foreach (Run r in k.TextToRuns(workflow, parameterText, true, true))
                                {
                                    para.Inlines.Add(r);
                                }
                            }

                            currentIndex = end + 1;
                        }
                        else
                        {
                            // Plain characters accumulate in one run until the next token or the
                            // end of the content.
                            run.Text += content[currentIndex].ToString();
                            currentIndex++;
                        }

                        if (Regex.IsMatch(run.Text, @"\\u[0-9A-Z]{4}"))
                        {
                            run.Tag = "Encode";
                            // Only the \uXXXX escapes the writer makes are decoded; other
                            // backslashes, as in a path, stay as typed.
                            run.Text = Regex.Replace(run.Text, @"\\u([0-9A-F]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
                        }
                    }

                    // The plain text after the last token is added here.
                    if (!string.IsNullOrEmpty(run.Text))
                    {
                        para.Inlines.Add(run);
                    }

                    WorkflowStep step = new WorkflowStep();
                    step.Paragraph = para;
                    step.Key = key;
                    step.Workflow = workflow; // added 23/03/2023 to pass the workflow object

                    // Dotted keys nest: for "1.2.3" the parent key is "1.2", everything before the
                    // last dot, looked up in workflow.All. A key without a dot is a top-level
                    // step. If the parent is not in All yet, adding to it throws, and the catch
                    // below returns null.
                    if (key.Contains("."))
                    {
                        string parentKey = key.Substring(0, key.LastIndexOf("."));

                        WorkflowStep parent = workflow.All.FirstOrDefault(s => s.Key == parentKey.Trim());

                        parent.WorkflowSteps.Add(step);
                        step.Parent = parent;
                    }
                    else
                    {
                        workflow.WorkflowSteps.Add(step);
                    }

                    // A zero-width space is added for each level below the top. This indents the
                    // key without any visible characters, which is why they are removed from
                    // content at the start.
                    StringBuilder sbTabs = new StringBuilder();
                    for (int tb = 1; tb < step.Level; tb++)
                    {
                        sbTabs.Append('\u200B');
                    }

                    // KeyRun holds the key, three spaces and a line break at font size 14. A key
                    // whose Level is 3 gets two zero-width spaces in front.
                    step.KeyRun = new Run(string.Format("{0}{1}   \r\n", sbTabs.ToString(), key)) { FontSize = 14 };

                    step.Workflow = workflow;
                    // isLoading is true only while Update runs.
                    step.isLoading = true;
                    // Review text and color are set only when non-blank, while isLoading is still
                    // true and before Update runs. A blank value leaves whatever the step already
                    // has.
                    if (!string.IsNullOrWhiteSpace(reviewText))
                    {
                        step.WorkflowStepReviewText = reviewText;
                    }
                    if (!string.IsNullOrWhiteSpace(reviewColor))
                    {
                        step.WorkflowStepReviewColor = reviewColor;
                    }
                    step.Update();
                    step.isLoading = false;
                    workflow.Refresh();

                    // A step whose content starts with VERIFY, in any letter case, gets two
                    // generated children: key.1 for Yes and key.2 for No. Each branch command is
                    // the trimmed rest of the line after "Yes:" or "No:", because the dot stops at
                    // a line break. Without a match, the defaults are CONTINUE and REPORT "Test
                    // Report". These children are added after workflow.Refresh has already run
                    // above.
                    if (content.StartsWith("VERIFY", StringComparison.OrdinalIgnoreCase))
                    {
                        var yesMatch = Regex.Match(content, @"Yes:\s*(.*)", RegexOptions.IgnoreCase);
                        var noMatch = Regex.Match(content, @"No:\s*(.*)", RegexOptions.IgnoreCase);

                        string yesCommand = yesMatch.Success ? yesMatch.Groups[1].Value.Trim() : "CONTINUE";
                        string noCommand = noMatch.Success ? noMatch.Groups[1].Value.Trim() : "REPORT \"Test Report\"";

                        // Create nested steps programmatically
                        var yesStep = new WorkflowStep
                        {
                            Key = key + ".1",
                            Workflow = workflow,
                            Parent = step,
                            Paragraph = new Paragraph()
                        };
                        // Each generated child's paragraph holds a PlainText label run followed by
                        // its command as an Action run.
                        yesStep.Paragraph.Inlines.Add(KeyWord.PlainText.TextToRun(workflow, "Yes:", true));
                        yesStep.Paragraph.Inlines.Add(KeyWord.Action.TextToRun(workflow, yesCommand));
                        yesStep.Update();
                        step.WorkflowSteps.Add(yesStep);

                        var noStep = new WorkflowStep
                        {
                            Key = key + ".2",
                            Workflow = workflow,
                            Parent = step,
                            Paragraph = new Paragraph()
                        };
                        noStep.Paragraph.Inlines.Add(KeyWord.PlainText.TextToRun(workflow, "No:", true));
                        noStep.Paragraph.Inlines.Add(KeyWord.Action.TextToRun(workflow, noCommand));
                        noStep.Update();
                        step.WorkflowSteps.Add(noStep);
                    }

                    return step;
                }
                // A null or empty key creates no step.
                return null;
            }
            catch (Exception ex)
            {
                // On any exception the error is logged and null is returned, so callers get the
                // same result as for an empty key.
                AppLogger.Logger.Error(ex, "Workflow: Exception caught at ParseWorkflowStep. {@eventId} {@correlationId}", eventId, correlationId);
                return null;
            }
        }

        /// <summary>
        /// Returns the caret offset to restore. This is the current caret offset when nothing is
        /// restored, the snapshot's stored offset after a restore, and 0 after an exception.
        /// </summary>
        public int Undo()
        {
            EventId eventId = new EventId("Undo".GetHashCode(), "Undo");
            Guid correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("Workflow: Undo initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);

                int caretOffset = Editor.MainTxt.Document.ContentStart.GetOffsetToPosition(Editor.CaretPosition);
                App.Output($"Undo triggered");

                // Change tracking is switched off while the snapshot is applied, so that restoring
                // it is not recorded as a new edit. It is switched back on before returning, also
                // when an exception is thrown.
                _TrackChanges = false;
                // The index never goes below 0, so at index 0 Undo restores snapshot 0 again. With
                // three snapshots and the index at 2, two Undo calls reach 0 and a third reloads
                // 0.
                if (_CurrentStackIndex > 0)
                {
                    _CurrentStackIndex--;
                }

                if (_UndoStack.Count > 0 && _CurrentStackIndex >= 0)
                {
                    Name = _UndoStack[_CurrentStackIndex].WorkflowName;
                    // The tree is replaced by Duplicate(true) of the snapshot's steps. Every step
                    // in All is then updated before the reference listeners refresh.
                    WorkflowSteps = _UndoStack[_CurrentStackIndex].WorkflowSteps.ToList().Duplicate(true);

                    foreach (WorkflowStep s in All)
                    {
                        s.Update();
                    }

                    // Reference listeners reset their reference text and rebind against the
                    // replaced steps.
                    foreach (var listener in GetAllReferenceListeners())
                    {
                        listener.UndoReferenceText();
                        listener.RefreshBinding();
                    }

                    // The restored texts are the baseline, as in Redo, so the editor's refresh
                    // after it records no new snapshot and the redo entries stay. They are read
                    // after Refresh, which rebuilds All from the restored steps.
                    Refresh();
                    LastStepsForUndo = All.Select(r => r.Text).ToList();

                    caretOffset = _UndoStack[_CurrentStackIndex].CaretPosition;
                }

                _TrackChanges = true;

                return caretOffset;
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Workflow:An error occurred at Undo. {@eventId} {@correlationId}", eventId, correlationId);
                _TrackChanges = true;
                return 0;
            }
        }

        /// <summary>
        /// Works like Undo in the other direction, with the same caret return values.
        /// </summary>
        public int Redo()
        {
            EventId eventId = new EventId("Redo".GetHashCode(), "Redo");
            Guid correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("Workflow: Redo initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);

                int caretOffset = Editor.MainTxt.Document.ContentStart.GetOffsetToPosition(Editor.CaretPosition);

                App.Output($"Redo triggered");
                _TrackChanges = false;
                // The index stops at the last snapshot, so at the end Redo reloads the last one.
                // With an empty stack nothing is restored and the current caret offset is
                // returned.
                if (_CurrentStackIndex < _UndoStack.Count - 1)
                {
                    _CurrentStackIndex++;
                }

                if (_UndoStack.Count > 0 && _CurrentStackIndex <= _UndoStack.Count - 1)
                {
                    Name = _UndoStack[_CurrentStackIndex].WorkflowName;
                    WorkflowSteps = _UndoStack[_CurrentStackIndex].WorkflowSteps.ToList().Duplicate(true);

                    foreach (WorkflowStep s in All)
                    {
                        s.Update();
                    }

                    foreach (var listener in GetAllReferenceListeners())
                    {
                        listener.UndoReferenceText();
                        listener.RefreshBinding();
                    }

                    Refresh();
                    // As in Undo, the baseline is read after Refresh, so the editor's next refresh
                    // sees no difference.
                    LastStepsForUndo = All.Select(r => r.Text).ToList();

                    caretOffset = _UndoStack[_CurrentStackIndex].CaretPosition;
                }

                _TrackChanges = true;

                return caretOffset;
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Workflow:An error occurred at Redo. {@eventId} {@correlationId}", eventId, correlationId);
                _TrackChanges = true;
                return 0;
            }
        }

        /// <summary>
        /// As an async void method, Save cannot be awaited by callers, so all its failures are
        /// caught and logged here. Control returns to the caller at the first await, the hub
        /// upload, and the rest runs later.
        /// </summary>
        public async void Save(bool IgnorePrompt = false, bool closewindow = false)
        {
            EventId eventId = new EventId("Save".GetHashCode(), "Save");
            Guid correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Debug("Workflow: Save initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);

                // A new Configuration is built on every save, and its radio buttons are read as
                // the save settings.
                configuration = new Configuration();
                if (HasChanges)
                {
                    if (configuration.rbWhenSave.IsChecked == true || configuration.rbWhenClose.IsChecked == true || configuration.rbAlways.IsChecked == true)
                    {
                        // _NewWorkFlow is cleared only when there are changes, one of the save,
                        // close or always options is checked, and one of these holds: the tier may
                        // be saved, the workflow is new, complexity equals the loaded value, or
                        // there is no old tier.
                        if (_CanSaveTier || _NewWorkFlow || (this.ComplexityIndex == _LoadedComplexity) || _OldTier == "")
                        {
                            _NewWorkFlow = false;
                        }
                    }
                }

                // A workflow that has no CaptureDocuments row for its HubId is uploaded first. Only
                // once the upload succeeds is an ARCHIVE record inserted and version tracking reset.
                if (CanSynchronize)
                {
                    using (var db = DataStore.Create())
                    {
                        var clientSyncDialog = new ClientWorkflowSyncDialog();
                        // HubId is passed as parameter {0}. No rows means the workflow has no
                        // CaptureDocuments entry yet.
                        var hubRecords = db.Select("SELECT CaptureDocumentId FROM CaptureDocuments WHERE RobotId = {0}", HubId);
                        if (hubRecords.HasRows == false)
                        {
                            Editor.IsLoading = true; // Showing the spinner icon. 
                            try
                            {
                                await NordeRia.Library.Hub.Workflow.UploadToHub(this, true);
                                NordeRia.Library.Hub.Workflow.InsertRecordForHub(this, "ARCHIVE");
                                VersionTracking = new List<VersionTracking>();
                            }
                            catch (Exception checkInException)
                            {
                                AppLogger.Logger.Error(checkInException, "Workflow:An error occurred at Save.{@eventId} {@correlationId}", eventId, correlationId);

                                MessageBox.Show("Data not uploaded to Hub");
                            }
                            // The spinner is turned off after the try/catch, so it also goes off
                            // when the upload fails. A failure only shows a message, and Save
                            // continues to the prompt.
                            Editor.IsLoading = false; // Collapsing the spinner icon. 
                        }
                    }
                }

                // With IgnorePrompt set, Save ends after the hub check without asking where to
                // save.
                if (!IgnorePrompt)
                {
                    try
                    {
                        if (HasChanges)
                        {
                            // The tier change runs only when closing, with the close option
                            // checked and the always option unchecked.
                            if (closewindow && configuration.rbWhenClose.IsChecked == true)
                            {
                                if (configuration.rbAlways.IsChecked == false)
                                {
                                    ComplexityTierChange();
                                }
                            }
                        }

                        Controls.ConfirmationMessageBox msg = new Controls.ConfirmationMessageBox();
                        msg.ShowInTaskbar = false;
                        msg.Owner = Application.Current.MainWindow;
                        msg.ShowDialog();

                        // The dialog's answer picks the path. A null, empty or unrecognised answer
                        // leaves without saving.
                        if ((msg.strConfirmationValue != null) && (msg.strConfirmationValue != string.Empty))
                        {
                            // Saving to Hub only
                            if (msg.strConfirmationValue == "SavetoHub")
                            {
                                // The hub path opens its own window and returns at once.
                                // HasChanges is cleared later, inside that window's Save handler.
                                SavetoHubFunctionality(closewindow);

                                return;
                            }
                            // Saving locally only
                            else if (msg.strConfirmationValue == "SaveLocally")
                            {
                                // HasChanges is cleared only after the local save has
                                // succeeded.
                                if (SaveLocally(closewindow, false, msg.strConfirmationValue))
                                    HasChanges = false;
                                return;
                            }
                            //don't save either
                            else if (msg.strConfirmationValue == "DontSave")
                            {
                                if (closewindow)
                                {
                                    // Choosing DontSave while closing hides the main window
                                    // instead of closing it.
                                    MainWindow.Current.Visibility = Visibility.Collapsed;
                                }
                                return;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Logger.Error(ex, "Workflow:An error occurred at Save. {@eventId} {@correlationId}", eventId, correlationId);

                        MessageBox.Show(Application.Current.MainWindow, $"Failed to save:\r\n\r\n{ex.Message}", "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
                        App.Report(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Workflow:An error occurred at Save.{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// Opens a non-modal comments window. All the work happens in its Save handler, which runs
        /// after this method has returned, so this try block does not catch exceptions thrown
        /// there. CloseButton is captured for that handler.
        /// </summary>
        public void SavetoHubFunctionality(bool CloseButton)
        {

            EventId eventId = new EventId("SavetoHubFunctionality".GetHashCode(), "SavetoHubFunctionality");
            Guid correlationId = Guid.NewGuid();

            try
            {
                AppLogger.Logger.Debug("Workflow: SavetoHubFunctionality initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);

                configuration = new Configuration();
                // windowClosed is shared by the window's handlers; Cancel and a successful save
                // both set it.
                bool windowClosed = false;

                Controls.SaveCommentsWindow scw = new Controls.SaveCommentsWindow();
                scw.Owner = MainWindow.Current;

                scw.Closed += (s, e) =>
                {
                    if (!windowClosed)
                    {

                    }
                };

                scw.Cancel += (s, e) =>
                {
                    windowClosed = true;
                    scw.Close();

                };


                // The save runs in this order: resolve the user id from the entered username,
                // generate the version and file content, start a new editor session and count the
                // save, then close the comments window and synchronize.
                scw.Save += async (s, e) =>
                {
                    string strUsername = scw.GetUsername();//Get username
                    int userId = NordeRia.Library.Hub.Workflow.GetUserIDFromUsername(strUsername);
                    GenerateVersion();
                    GenerateFileContent(0).Compress();

                    this.Editor.SessionStart = DateTime.Now;
                    MetricsTracker.IncrementMetric(MetricTypes.DocumentSaved);
                    this.Editor.IsLoading = true; // Showing the spinner icon. 

                    scw.GetComments();
                    scw.Close();
                    this.Editor.IsLoading = true; // Showing the spinner icon. 
                    // The 250 ms pause comes after the window has closed and the spinner is on,
                    // and before Synchronize starts.
                    await Task.Delay(250);
                    bool synchronized = await Synchronize(scw.GetComments(), userId);
                    this.Editor.IsLoading = false; // Collapsing the spinner icon. 
                    // A failed synchronization has been shown to the user; the changes stay
                    // unsaved and the window stays open.
                    if (!synchronized)
                        return;

                    HasChanges = false;
                    windowClosed = true;

                    // On success the main window shows a green status text, and its popup
                    // validation runs.
                    MainWindow.Current.txtsynchComp.Visibility = Visibility.Visible;
                    MainWindow.Current.txtsynchComp.Foreground = Brushes.Green;
                    MainWindow.Current.txtsynchComp.Text = "Save to HUB Successful";
                    MainWindow.Current.SynchToHubPopupValidation();
                    if (CloseButton) // On Window Closing Event IF a file is saved over and There are no updates to save/send , close the window.
                    {
                        // When saving from the close button, the e-mail step runs before the main
                        // window is closed.
                        SendEmailFunctionality();

                        if (HasChanges)
                        {
                            if (configuration.rbWhenClose.IsChecked == true || configuration.rbAlways.IsChecked == true)
                            {
                                if (!_NewWorkFlow && this.Editor.InitialTier != null && !string.IsNullOrEmpty(this.Editor.InitialTier) && this.Editor.InitialTier != this._NewTier)
                                {
                                    MessageBox.Show("Process Steps has changed from " + this.Editor.InitialTier + " to  " + this._NewTier, "Tier Change");
                                }
                            }
                        }

                        MainWindow.Current.Close();
                    }
                };

                scw.Show();
                scw.Activate();
            }
            catch (Exception ex)
            {

                AppLogger.Logger.Error(ex, "Workflow:An error occurred at Save.{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// Prompts like Save but without its hub-record check. The tier change runs first when the
        /// sync or always option is checked.
        /// </summary>
        public void Savedefault(bool IgnorePrompt = false)
        {
            EventId eventId = new EventId("Savedefault".GetHashCode(), "Savedefault");
            Guid correlationId = Guid.NewGuid();
            AppLogger.Logger.Debug("Workflow: Savedefault initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);

            configuration = new Configuration();

            if (configuration.rbWhenSync.IsChecked == true || configuration.rbAlways.IsChecked == true)
            {
                ComplexityTierChange();
            }
            // Same rule as in Save for clearing _NewWorkFlow, but here it does not depend on
            // HasChanges or the save options.
            if (_CanSaveTier || _NewWorkFlow || (this.ComplexityIndex == _LoadedComplexity) || _OldTier == "")
            {
                _NewWorkFlow = false;
            }

            try
            {
                Controls.ConfirmationMessageBox msg = new Controls.ConfirmationMessageBox();
                msg.ShowInTaskbar = false;
                msg.Owner = Application.Current.MainWindow;
                msg.ShowDialog();

                if ((msg.strConfirmationValue != null) && (msg.strConfirmationValue != string.Empty))
                {
                    // Saving to Hub only
                    if (msg.strConfirmationValue == "SavetoHub")
                    {
                        // Passing false means this hub save never closes the main window.
                        SavetoHubFunctionality(false);
                    }

                    // Saving locally only
                    else if (msg.strConfirmationValue == "SaveLocally")
                    {
                        // Here HasChanges is cleared before the local save runs, unlike the
                        // SaveLocally branch in Save.
                        HasChanges = false;
                        SaveLocally(false, true, msg.strConfirmationValue);//save locally from here
                    }
                }
            }
            catch (Exception ex)
            {

                AppLogger.Logger.Error(ex, "Workflow:An error occurred at Savedefault. {@eventId} {@correlationId}", eventId, correlationId);

                MessageBox.Show(Application.Current.MainWindow, $"Failed to save:\r\n\r\n{ex.Message}", "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
                App.Report(ex);
            }
        }

        /// <summary>
        /// Records the differences between the current steps and the second-to-last VersionTracking
        /// entry, which is parsed again with Parse. All differences go into StepChanges under one
        /// timestamp.
        /// </summary>
        private void CreateStepChanges()
        {
            EventId eventId = new EventId("CreateStepChanges".GetHashCode(), "CreateStepChanges");
            Guid correlationId = Guid.NewGuid();
             
            try
            {
                AppLogger.Logger.Information("Workflow: CreateStepChanges initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);

                DateTime now = DateTime.Now;
                // An entry for this moment is created even when nothing differs or fewer than two
                // versions exist, so it can stay an empty list. Two calls in the same clock tick
                // share one list.
                if (!StepChanges.ContainsKey(now))
                {
                    StepChanges[now] = new List<StepChange>();
                }

                // With versions v1, v2 and v3 tracked, the current tree is compared with v2.
                if (VersionTracking.Count > 1)
                {
                    Workflow prev = Parse(VersionTracking[VersionTracking.Count - 2].UnparsedWorkflow, false);

                    // Find added or changed steps
                    foreach (WorkflowStep step in All)
                    {
                        // Steps are matched by key only, and text is compared ignoring case.
                        // Example: if the old version had 1 and 1.1 and the new one has 1, recased
                        // only, plus 2, then 2 is added, 1.1 is removed, and nothing is reported
                        // for 1.
                        WorkflowStep prevStep = prev.All.FirstOrDefault(s => s.Key == step.Key);

                        if (prevStep == null)
                        {
                            StepChange change = new StepChange
                            {
                                ChangeType = StepChangeType.StepAdded,
                                StepKey = step.Key,
                                OriginalStep = "",
                                Result = $"Step Added: {step.Text}"
                            };

                            StepChanges[now].Add(change);
                        }
                        else if (!prevStep.Text.Equals(step.Text, StringComparison.InvariantCultureIgnoreCase))
                        {
                            StepChange change = new StepChange
                            {
                                ChangeType = StepChangeType.StepChanged,
                                StepKey = step.Key,
                                OriginalStep = prevStep.Text,
                                Result = $"Step Changed: {step.Text}"
                            };

                            StepChanges[now].Add(change);
                        }


                    }

                    // Find removed steps
                    foreach (WorkflowStep step in prev.All)
                    {
                        if (All.FirstOrDefault(s => s.Key == step.Key) == null)
                        {
                            StepChange change = new StepChange
                            {
                                ChangeType = StepChangeType.StepRemoved,
                                StepKey = step.Key,
                                OriginalStep = step.Text,
                                Result = $"Step Removed: {step.Text}"
                            };

                            StepChanges[now].Add(change);
                        }
                    }
                }

               
            }
            catch (Exception ex)
            {
                // Failures are only logged; changes already added for this timestamp stay in
                // StepChanges.
                AppLogger.Logger.Error(ex, "Workflow:An error occurred at line no 3178: CreateStepChanges");
            }
           
        }

    }
}
