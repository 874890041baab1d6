/*
 * Keeps a capped undo history of workflow snapshots and manages auto-save recovery files under the
 * user's local application data folder. TrackUndoableChange pushes a copy of the steps, the name
 * and the caret offset when the step texts have changed, dropping any redo entries first; it works
 * on shared fields such as _UndoStack, _CurrentStackIndex, _HasUndoableChanges and
 * LastStepsForUndo. GenerateAutoSaveName builds a file name that ends in the process id.
 * RecoveryFiles reads that id back to skip files of running processes, caching its scan until
 * RemoveRecoveredFile resets it. Most members log exceptions instead of rethrowing them.
 */
using System.Windows.Documents;
using System.ComponentModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Serilog;
using Microsoft.Win32;
using System.ServiceProcess;
using NordeRia.Library;
using Microsoft.Extensions.Logging;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml.Serialization;
using System.Windows;
using System.Runtime.InteropServices;

namespace NordeRia.Library
{
    public partial class Workflow : INotifyPropertyChanged
    {
        #region Members

        private static bool _AutoSaveRunning = false;
        public static bool _NewWorkFlow = true;

        /// <summary>
        /// Logger built once for the type through a factory that forwards to the Serilog provider.
        /// </summary>
        private static readonly ILogger<Workflow> _logger = LoggerFactory.Create(builder =>
        {
            builder.AddSerilog();
        }).CreateLogger<Workflow>();


        #endregion

        #region Helper Classes

        /// <summary>
        /// One undo entry: the step array, the workflow name, and the caret offset counted in
        /// symbols from the document start.
        /// </summary>
        private class UndoHistory
        {
            public string WorkflowName { get; set; }
            public WorkflowStep[] WorkflowSteps { get; set; }
            public int CaretPosition { get; set; }
        }

        #endregion Helper Classes



        /// <summary>
        /// Records a snapshot only while not opening, with changes pending and both tracking flags
        /// on; every call clears the pending flag. The first snapshot is the state as loaded, so
        /// it is taken while opening and with nothing pending, and the first edit can be undone.
        /// </summary>
        public void TrackUndoableChange(int CacheSeconds = 0, bool forceTrack = false)
        {
            // The event id number comes from the method name's hash, and the correlation id is new
            // on each call, so the log entries of one call can be grouped.
            EventId eventId = new EventId("TrackUndoableChange".GetHashCode(), "TrackUndoableChange");
            Guid correlationId = Guid.NewGuid();
            try
            {
                // The first snapshot is taken once the editor showing the workflow is set, at
                // the end of its load, not while the file is still being read.
                bool firstSnapshot = _UndoStack.Count == 0 && Editor != null;
                // While opening, every call but the first snapshot returns here without clearing
                // the pending flag, so the changes stay pending.
                if (Workflow.IsBeingOpened == true && !firstSnapshot)
                {
                    return;
                }
                // When this test fails, the pending flag is left set as well.
                if ((_HasUndoableChanges || firstSnapshot) && _RunBackgroundWorker == true && _TrackChanges)
                {
                    App.Output("Adding to undo stack: {0}", (_UndoStack.Count()).ToString());
                    // useCache stays off while the snapshot is built and the change is listed, and
                    // is turned back on afterwards.
                    useCache = false;
                    // Snapshots only when the step texts differ from the last recorded ones,
                    // unless forceTrack is set. Only then are the entries after the current index
                    // dropped (Count 5, index 1 removes indices 2 to 4) and, at the cap, the
                    // oldest.
                    if (!Ext.StepsAreSame(LastStepsForUndo, this.All.Select(r => r.Text)) || forceTrack)
                    {
                        if (_UndoStack.Count > _CurrentStackIndex + 1)
                        {
                            _UndoStack.RemoveRange(_CurrentStackIndex + 1, _UndoStack.Count - (_CurrentStackIndex + 1));
                        }
                        if (_UndoStack.Count == UNDO_HISTORY_SIZE)
                        {
                            _UndoStack.RemoveAt(0);
                        }
                        App.Output("Adding to Undo History");
                        // Editor must be set here; the caret offset is the symbol count from the
                        // start of its main text box's document to the caret.
                        _UndoStack.Add(
                                                           new UndoHistory()
                                                           {
                                                               WorkflowSteps = WorkflowSteps.Duplicate(true).ToArray(),
                                                               WorkflowName = this.Name,
                                                               CaretPosition = this.Editor.MainTxt.Document.ContentStart.GetOffsetToPosition(this.Editor.CaretPosition),
                                                           });





                        // Kept for the comparison on the next call, so identical texts add no
                        // entry.
                        LastStepsForUndo = this.All.Select(r => r.Text).ToList();
                        _CurrentStackIndex++;
                        // Clamps the index whatever it held before. If the cap were 10, with ten
                        // entries and index 9, the oldest is dropped and the new one added,
                        // leaving ten; the index rises to 10 and is set back to 9.
                        if (_CurrentStackIndex > _UndoStack.Count - 1)
                        {
                            _CurrentStackIndex = _UndoStack.Count - 1;
                        }

                    }

                    // The selected step is listed once per tracked change; the first snapshot,
                    // the state as loaded, lists none.
                    if (_HasUndoableChanges && SelectedStep != null)
                    {
                        // Passes whenever the text is neither null nor empty; whitespace-only text
                        // passes through the first check.
                        if (!String.IsNullOrEmpty(SelectedStep.Text) ||
                         !String.IsNullOrWhiteSpace(SelectedStep.Text))
                            this.Editor.ConsolidatedChangeList.Add("Updated Step :"
                            + "   " + SelectedStep.Key.Trim()
                                + "       " + SelectedStep.Text.Trim());
                    }

                    useCache = true;




                    // This is the only place the pending flag is cleared.
                    _HasUndoableChanges = false;
                }
            }
            catch (Exception ex)
            {


                // Any failure, such as reading the caret without an editor, is logged and
                // swallowed; the pending flag stays set, so a later call tries again.
                AppLogger.Logger.Error(ex, "Workflow:An error occurred at line no 5227: TrackUndoableChange.{@eventId} {@correlationId}", eventId, correlationId);
            }

        }

        public event WorkflowStepAdded WorkflowStepAdded;
        public event EventHandler Refreshed;

        #region Auto-Save and Recovery Files

        /// <summary>
        /// Sets _AutoSaveFileName from the workflow's file name. For "C:\docs\plan.v2.hpac" in
        /// process 1234 the base becomes "plan." and the result "plan. - &lt;ticks&gt;
        /// (Auto-Saved).1234.hpac-auto".
        /// </summary>
        private void GenerateAutoSaveName(string FileName)
        {
            EventId eventId = new EventId("GenerateAutoSaveName".GetHashCode(), "GenerateAutoSaveName");
            Guid correlationId = Guid.NewGuid();
            try
            {
                // A null or empty file name gives the base "Untitled".
                string name = string.IsNullOrEmpty(FileName) ? "Untitled" : FileName;

                // Both separator kinds are stripped, so either style of path leaves only the last
                // segment.
                if (name.Contains("/"))
                {
                    name = name.Substring(name.LastIndexOf("/") + 1);
                }


                if (name.Contains("\\"))
                {
                    name = name.Substring(name.LastIndexOf("\\") + 1);
                }

                // Keeps everything up to and including the first dot: "plan.v2.hpac" becomes
                // "plan.".
                if (name.Contains("."))
                {
                    name = name.Substring(0, name.IndexOf(".") + 1);
                }

                // Characters that are invalid in a file name or a path are removed, so the result
                // can be used as a name inside the auto-save folder.
                foreach (char c in Path.GetInvalidFileNameChars())
                {
                    name = name.Replace(c.ToString(), string.Empty);
                }

                foreach (char c in Path.GetInvalidPathChars())
                {
                    name = name.Replace(c.ToString(), string.Empty);
                }

                // The process id is placed directly before the extension, where RecoveryFiles
                // parses it back; the tick count keeps names from repeated calls apart.
                _AutoSaveFileName = string.Format("{0} - {1} (Auto-Saved).{2}.hpac-auto",
                    name, DateTime.Now.Ticks, App.ProcessId);
            }
            catch (Exception e)
            {
                // On failure _AutoSaveFileName keeps its previous value.
                AppLogger.Logger.Error(e, "Workflow:An error occurred at AutoSave() {@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// Each read logs, rebuilds the path and creates the folder if it is missing.
        /// </summary>
        private static string _AutoSaveDirectoryPath
        {
            get
            {
                EventId eventId = new EventId("_AutoSaveDirectoryPath".GetHashCode(), "_AutoSaveDirectoryPath");
                Guid correlationId = Guid.NewGuid();
                AppLogger.Logger.Information("Workflow: _AutoSaveDirectoryPath initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                var directory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                // A folder path without a trailing backslash gets "\Capture\" appended, so
                // "...\AppData\Local" becomes "...\AppData\Local\Capture\"; one that already ends
                // in a backslash is used unchanged.
                directory = directory.EndsWith("\\") ? directory : string.Format("{0}\\Capture\\", directory);

                try
                {
                    if (!Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }
                }
                catch (Exception e)
                {
                    AppLogger.Logger.Error(e, "Workflow:An error occurred at _AutoSaveDirectoryPath {@eventId} {@correlationId}", eventId, correlationId);
                    // The message box is queued on the main window's dispatcher, so the getter
                    // returns before the user sees it.
                    MainWindow.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                MessageBox.Show(Application.Current.MainWindow, string.Format("Auto-saving failed:\r\n\r\n{0}", e.Message),
                                    "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
                                App.Report(e);
                            }));


                    // An empty path makes Directory.GetFiles in RecoveryFiles throw, and that
                    // getter's catch then returns an empty array.
                    return string.Empty;
                }
                return directory;
            }
        }

        /// <summary>
        /// Reading this runs the scan when no cached list exists.
        /// </summary>
        public static bool HasRecoveryFiles => RecoveryFiles.Length > 0;

        /// <summary>
        /// A null cache means the next read scans the folder again; an empty array is kept as a
        /// valid result.
        /// </summary>
        public static string[] RecoveryFiles
        {
            get
            {
                EventId eventId = new EventId("RecoveryFiles".GetHashCode(), "RecoveryFiles");
                Guid correlationId = Guid.NewGuid();
                try
                {
                    AppLogger.Logger.Information("Workflow: RecoveryFiles initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                    if (_RecoveryFiles == null)
                    {
                        // Only the top level of the folder is searched.
                        string[] autoSaveFilePaths = Directory.GetFiles(_AutoSaveDirectoryPath, "*.hpac-auto");
                        List<string> validFiles = new List<string>();

                        foreach (string autoSaveFilePath in autoSaveFilePaths)
                        {
                            // The whole lowercased path is used, with every ".hpac-auto" in it
                            // removed.
                            string withoutExt = autoSaveFilePath.ToLower().Replace(".hpac-auto", string.Empty);


                            // Paths that have no dot after position zero are left out of the list.
                            if (withoutExt.IndexOf(".") > 0)
                            {
                                // Takes the text after the last dot: "...(auto-saved).1234" gives
                                // "1234".
                                withoutExt = withoutExt.Substring(withoutExt.LastIndexOf(".") + 1);

                                int processId;
                                // A file is kept when its suffix is not a number or names no
                                // active process, so auto-saves of running instances are left out.
                                if (!int.TryParse(withoutExt, out processId) || !App.IsActiveProcess(processId))
                                {
                                    validFiles.Add(autoSaveFilePath);
                                }
                            }
                        }

                        _RecoveryFiles = validFiles.ToArray();
                    }

                    return _RecoveryFiles;
                }
                catch (Exception e)
                {
                    AppLogger.Logger.Error(e, "Workflow:An error occurred at RecoveryFiles. {@eventId} {@correlationId}", eventId, correlationId);


                    // The cache stays null here, so the next read scans again.
                    return new string[0];
                }
            }
        }

        public static void RemoveRecoveredFile(string FilePath)
        {
            EventId eventId = new EventId("RemoveRecoveredFile".GetHashCode(), "RemoveRecoveredFile");
            Guid correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("Workflow: RemoveRecoveredFile initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                // When the scan finds no recovery files, the given path is not deleted even if it
                // exists.
                if (HasRecoveryFiles)
                {
                    if (File.Exists(FilePath))
                    {
                        File.Delete(FilePath);
                    }

                    // The next read scans again, keeping out the auto-saves of running instances.
                    _RecoveryFiles = null;
                }
            }
            catch (Exception e)
            {
                AppLogger.Logger.Error(e, "Workflow: Exception caught at RemoveRecoveredFile.{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// Deletes every listed file; one failed delete is logged and reported, and the loop goes
        /// on.
        /// </summary>
        public static void DisposeRecoveryFiles()
        {
            EventId eventId = new EventId("DisposeRecoveryFiles".GetHashCode(), "DisposeRecoveryFiles");
            Guid correlationId = Guid.NewGuid();
            if (HasRecoveryFiles)
            {
                foreach (string recoveryFile in RecoveryFiles)
                {
                    try
                    {
                        if (File.Exists(recoveryFile))
                        {
                            File.Delete(recoveryFile);
                        }
                    }
                    catch (Exception e)
                    {
                        AppLogger.Logger.Error(e, "Workflow:An error occurred at DisposeRecoveryFiles. {@eventId} {@correlationId}", eventId, correlationId);
                        App.Report(e);
                    }
                }

                // Set to an empty array rather than null, so later reads return no files without
                // scanning until the cache is cleared again.
                _RecoveryFiles = new string[0];
            }
        }

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the given name; with no handlers attached nothing happens.
        /// </summary>
        private void OnPropertyChanged(string PropertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
            }
        }

        #endregion

    }




    /// <summary>
    /// Event data carrying the step that was added, exposed as a public field.
    /// </summary>
    public class WorkflowStepAddedArgs
    {
        public WorkflowStep WorkflowStep;

        public WorkflowStepAddedArgs(WorkflowStep WorkflowStep)
        {
            this.WorkflowStep = WorkflowStep;
        }
    }
}
