/*
 * Lets the user recover a panic-saved workflow from the newest recovery file, found by sorting the
 * recovery file paths as strings in descending order. The prompt runs inside the constructor,
 * before the window is shown: a Yes/No/Cancel message box chooses restore, discard or compare, and
 * the window's buttons repeat the same three actions. LoadFromRecovery rebuilds the step tree from
 * the dotted keys in the file, with GetParentKey choosing each step's parent. Restore puts that
 * tree into the main window's editor. Compare flattens the editor's workflow and the recovered one
 * with BuildWorkflowRawText and shows both in a modal CompareView.
 */
using NordeRia.Library;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.Media3D;

namespace NordeRia.Controls
{
    public partial class FileRecovery : Window
    {
        public FileRecovery()
        {
            InitializeComponent();

            // Force window to proper size on load
            this.WindowState = WindowState.Normal;
            // Window_Loaded sets Manual again and then fixes the size at 300 by 150.
            this.SizeToContent = SizeToContent.Manual;

            EventId eventId = new EventId("FileRecovery".GetHashCode(), "FileRecovery");
            // One correlation id is shared by the start and end log entries, so they can be
            // matched.
            Guid correlationId = Guid.NewGuid();
            var files = PanicSaveUtility.GetRecoveryFiles();
            // With no recovery files the constructor shows no prompt and writes no log entries.
            if (files.Length > 0)
            {
                AppLogger.Logger.Information("Recovery file found- EventId: {eventId}, CorrelationId: {correlationId}", eventId, correlationId);

                var latest = files.OrderByDescending(f => f).First();
                // Yes restores, No discards the file and Cancel compares.
                var result = MessageBox.Show("Recovery file found:\n" + latest + "\n\nChoose an action:\nYes = Restore\nNo = Discard\nCancel = Compare", "Recovery Available", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        string json = File.ReadAllText(latest);
                        var recovery = JsonConvert.DeserializeObject<RecoveryFile>(json);
                        var workflow = LoadFromRecovery(recovery);

                        var main = Application.Current.MainWindow as MainWindow;
                        // If the main window is not a MainWindow or has no editor, nothing is
                        // applied and no success message appears.
                        if (main?.Editor != null)
                        {
                            // The workflow is assigned before Refresh, so the refresh works on the
                            // recovered tree.
                            main.Editor.Workflow = workflow;
                            main.Editor.Refresh(true, true);
                            MessageBox.Show("Workflow restored successfully!", "Recovery", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Failed to restore workflow:\n" + ex.Message, "Recovery Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else if (result == MessageBoxResult.No)
                {
                    try
                    {
                        // Only the newest file is deleted; older recovery files stay on disk.
                        File.Delete(latest);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Failed to discard recovery file:\n" + ex.Message, "Recovery Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    try
                    {
                        string json = File.ReadAllText(latest);
                        var recovery = JsonConvert.DeserializeObject<RecoveryFile>(json);
                        var recoveredWorkflow = LoadFromRecovery(recovery);
                        // This is null when there is no MainWindow or editor; BuildWorkflowRawText
                        // then returns an empty string, so the comparison still opens.
                        var currentWorkflow = (Application.Current.MainWindow as MainWindow)?.Editor?.Workflow;

                        string currentText = BuildWorkflowRawText(currentWorkflow);
                        string recoveredText = BuildWorkflowRawText(recoveredWorkflow);

                        var compareView = new CompareView(currentText, recoveredText);
                        compareView.ShowDialog();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Failed to compare workflows:\n" + ex.Message, "Compare Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                // Logged whichever choice was made, because the catch blocks show their error
                // boxes without rethrowing.
                AppLogger.Logger.Information("Recovery file end- EventId: {eventId}, CorrelationId: {correlationId}", eventId, correlationId);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.SizeToContent = SizeToContent.Manual;
            this.Width = 300;
            this.Height = 150;
        }

        /// <summary>
        /// Writes one line for the name, one for the version (empty when null), then "key: text"
        /// for each step, nested ones included, with the text trimmed. For example, step "1.2"
        /// holding "  Open file " gives "1.2: Open file".
        /// </summary>
        private string BuildWorkflowRawText(Workflow workflow)
        {
            // The null case covers a missing editor workflow in Compare.
            if (workflow == null)
                return string.Empty;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine(workflow.Name);
            sb.AppendLine(workflow.Version ?? "");

            foreach (var step in workflow.All)
            {
                // The TextRange spans the whole paragraph, so the text of all its inlines is
                // joined into one plain string.
                string text = new System.Windows.Documents.TextRange(
                    step.Paragraph.ContentStart,
                    step.Paragraph.ContentEnd
                ).Text.Trim();
                sb.AppendLine(step.Key + ": " + text);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Steps are placed in file order. A step is nested only when its parent key was already
        /// seen; otherwise it becomes top-level. For example, keys "1", "1.1", "1.1.2", "2" give
        /// "1" holding "1.1", which holds "1.1.2", and "2" at the top level. If "1.1" came before
        /// "1", it would be top-level instead.
        /// </summary>
        public static Workflow LoadFromRecovery(RecoveryFile recovery)
        {
            Workflow workflow = Workflow.New();

            workflow.Name = recovery.Name;
            // New() starts with one empty step; the recovered steps take its place.
            workflow.WorkflowSteps.Clear();

            var lookup = new Dictionary<string, WorkflowStep>();

            foreach (var rStep in recovery.Steps)
            {
                var step = new WorkflowStep
                {
                    Key = rStep.Key,
                    UngeneratedKey = rStep.Key,
                    Workflow = workflow,
                    Paragraph = new System.Windows.Documents.Paragraph()
                };

                // The recovered text becomes one unformatted run, so the step keeps its words but
                // none of its original formatting.
                step.Paragraph.Inlines.Add(new Run(rStep.Text) { Tag = "PlainText" });

                // hierarchy reconstruction
                string parentKey = GetParentKey(rStep.Key);

                if (!string.IsNullOrEmpty(parentKey) && lookup.ContainsKey(parentKey))
                {
                    var parent = lookup[parentKey];
                    step.Parent = parent;
                    parent.WorkflowSteps.Add(step);
                }
                else
                {
                    workflow.WorkflowSteps.Add(step);
                }

                // A repeated key replaces the lookup entry, so later children attach to the most
                // recent step with that key.
                lookup[rStep.Key] = step;
            }

            // Refresh runs once, after every step has been attached.
            workflow.Refresh();

            return workflow;
        }

        /// <summary>
        /// Drops the part after the last dot: "1.2.3" gives "1.2". A key with no dot, like "3", or
        /// one starting with a dot, like ".5", gives null and so has no parent.
        /// </summary>
        private static string GetParentKey(string key)
        {
            if (string.IsNullOrEmpty(key))
                return null;

            int lastDot = key.LastIndexOf('.');

            if (lastDot <= 0)
                return null;

            return key.Substring(0, lastDot);
        }

        /// <summary>
        /// The constructor has already run the recovery prompt by the time Show is called. The
        /// window is shown modelessly and returned to the caller.
        /// </summary>
        public static FileRecovery ShowData()
        {
            EventId eventId = new EventId("ShowData".GetHashCode(), "ShowData");
            Guid correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("FileRecovery: ShowData initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);

            var win = new FileRecovery();
            win.Show();
            return win;
        }

        private void RestoreButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no recovery files, First throws, and the catch below reports it in the
                // error box.
                string latest = PanicSaveUtility.GetRecoveryFiles()
                            .OrderByDescending(f => f)
                            .First();

                string json = File.ReadAllText(latest);
                var recovery = JsonConvert.DeserializeObject<RecoveryFile>(json);

                // Reconstruct workflow
                var workflow = LoadFromRecovery(recovery);

                // Apply into editor
                var main = Application.Current.MainWindow as MainWindow;

                if (main?.Editor != null)
                {
                    main.Editor.Workflow = workflow;
                    main.Editor.Refresh(true, true);

                    MessageBox.Show("Workflow restored successfully!", "Recovery", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to restore workflow:\n" + ex.Message, "Recovery Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DiscardButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Discard deletes the same newest recovery file that Restore and Compare read.
                string latest = PanicSaveUtility.GetRecoveryFiles()
                            .OrderByDescending(f => f)
                            .First();

                File.Delete(latest);
                // The window closes only after the delete succeeds; on failure it stays open
                // behind the error box.
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to discard recovery file:\n" + ex.Message, "Recovery Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CompareButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Get latest recovery file
                string latest = PanicSaveUtility.GetRecoveryFiles()
                                   .OrderByDescending(f => f)
                                   .First();

                string json = File.ReadAllText(latest);
                var recovery = JsonConvert.DeserializeObject<RecoveryFile>(json);

                // Reconstruct recovered workflow (DO NOT load into editor yet)
                var recoveredWorkflow = LoadFromRecovery(recovery);

                // Get CURRENT editor workflow
                var mainWindow = Application.Current.MainWindow as MainWindow;
                var currentWorkflow = mainWindow?.Editor?.Workflow;

                // Convert both to RAW TEXT
                string currentText = BuildWorkflowRawText(currentWorkflow);
                string recoveredText = BuildWorkflowRawText(recoveredWorkflow);


                var compareView = new CompareView(currentText, recoveredText);
                compareView.ShowDialog(); // Modal comparison
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to compare workflows:\n" + ex.Message, "Compare Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
