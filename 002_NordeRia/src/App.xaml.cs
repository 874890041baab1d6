/*
 * Runs the WPF application's startup, crash handling and update check for the workflow editor.
 * OnStartup starts logging, removes old boot entries, starts an update check that finishes later,
 * and hooks the exception events so they panic-save the open workflow. It also queues a prompt
 * that offers to restore, discard or compare the newest recovery file once the dispatcher is idle.
 * It then resolves the file the app was opened with, fills in missing settings with defaults and
 * sets up the crash services, whose retry worker OnExit disposes. Unhandled exceptions go through
 * HandleException, which writes a crash bundle zip to a queue folder and shows the user a message;
 * Report writes a text summary to the log and the Windows event log. Static fields hold the
 * process ID, user name, update state and opened file for the whole process.
 */
using NordeRia.Library.Update;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Serilog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NordeRia.Library;
using NordeRia.Library.Hub;
using NordeRia.Library.Persistence;
using NordeRia.Library.Services;
using NordeRia.Controls;
using Workflow = NordeRia.Library.Workflow;

namespace NordeRia
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {

        public FileRecovery _RecoveryClick;
        /// <summary>
        /// Created in OnStartup around CrashBugService.ProcessZipAsync and disposed in OnExit; it
        /// stays null if the crash setup in OnStartup throws before reaching it.
        /// </summary>
        private CrashRetryWorker _retryWorker;
        /// <summary>
        /// Processes crash bundle zips for HandleCrashBundleZipAsync; it stays null until the crash
        /// setup in OnStartup gets past its constructor.
        /// </summary>
        private CrashBugService _bugService;

        /// <summary>
        /// Repository over the crash manifest file named by the Crash:ManifestPath setting; the
        /// same instance is handed to _bugService.
        /// </summary>
        private ManifestRepository _manifest;
        private Workflow _Workflow = null;
        private Workflow _WorkflowInstance;
        /// <summary>
        /// Complexity tier of a restored workflow, taken from its ComplexityIndex right after a
        /// recovery restore succeeds.
        /// </summary>
        public string InitialTier;
        public string productName;
        /// <summary>
        /// Gets a boolean indicating whether an update is available
        /// </summary>
        public bool IsUpdateAvailable { get => _isUpdateAvailable; }
        /// <summary>
        /// Gets the store key of the installer on the update server
        /// </summary>
        public string InstallerKey { get => _installerKey; }
        /// <summary>
        /// Cached user name; once it holds any non-blank text, including the fallback, CurrentUser
        /// returns it without looking again.
        /// </summary>
        private static string _CurrentUser;
        /// <summary>
        /// -1 marks that the process ID hasn't been read yet; ProcessId fills it on first use.
        /// </summary>
        private static int _ProcessId = -1;
        /// <summary>
        /// Static, so the state read through IsUpdateAvailable and InstallerKey is shared by every
        /// App instance; only CheckForUpdate writes it.
        /// </summary>
        private static bool _isUpdateAvailable = false;

        /// <summary>
        /// Holds the fixed installer key only after CheckForUpdate finds a newer version, and is
        /// null otherwise.
        /// </summary>
        private static string _installerKey = null;
        private static System.Threading.Thread _CurrentThread;
        /// <summary>
        /// Reset to DateTime.MinValue when a recovery file is restored.
        /// </summary>
        public DateTime SessionStart = DateTime.MinValue;
        /// <summary>
        /// Gets the ID of the current process
        /// </summary>
        public static int ProcessId
        {
            get
            {
                // The first read asks the OS for the current process and caches its ID; later
                // reads return the cached value without another call.
                if (_ProcessId == -1)
                {
                    _ProcessId = System.Diagnostics.Process.GetCurrentProcess().Id;
                }
                return _ProcessId;
            }
        }
        /// <summary>
        /// Set by the first CurrentDomainUnhandledException, so a second domain-level crash returns
        /// at once instead of running the shutdown path again.
        /// </summary>
        private static bool _Terminating = false;
        /// <summary>
        /// Path of the file the app was started with, or empty when none was given or none of the
        /// path forms tried in OnStartup exists on disk.
        /// </summary>
        private static string _OpenedViaFile = string.Empty;
        /// <summary>
        /// Access rights used with OpenProcess
        /// </summary>
        [Flags]
        public enum ProcessAccessFlags : uint
        {
            /// <summary>All</summary>
            All = 0x001F0FFF,
            /// <summary>Terminate</summary>
            Terminate = 0x00000001,
            /// <summary>CreateThread</summary>
            CreateThread = 0x00000002,
            /// <summary>VMOperation</summary>
            VirtualMemoryOperation = 0x00000008,
            /// <summary>VMRead</summary>
            VirtualMemoryRead = 0x00000010,
            /// <summary>DupHandle</summary>
            DuplicateHandle = 0x00000040,
            /// <summary>CreateProcess</summary>
            CreateProcess = 0x000000080,
            /// <summary>SetQuota</summary>
            SetQuota = 0x00000100,
            /// <summary>SetInformation</summary>
            SetInformation = 0x00000200,
            /// <summary>QueryInformation</summary>
            QueryInformation = 0x00000400,
            /// <summary>QueryLimitedInformation</summary>
            QueryLimitedInformation = 0x00001000,
            /// <summary>Synchronize</summary>
            Synchronize = 0x00100000
        }

        /// <summary>
        /// Fills lpExeName with the full image path of an open process handle; size goes in as the
        /// buffer capacity in characters and comes back as the count written. A flags value of 0
        /// asks for a Win32-style path.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool QueryFullProcessImageName([In] IntPtr hprocess, [In] int dwFlags, [Out] StringBuilder lpExeName, out int size);

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/ms684320(v=vs.85).aspx
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern IntPtr OpenProcess(ProcessAccessFlags dwDesiredAccess, bool bInheritHandle, int dwProcessId);
        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/ms724211(v=vs.85).aspx
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hHandle);
        /// <summary>
        /// Switches every window in the process to software rendering and hooks log-only handlers
        /// for the domain, dispatcher and task exception sources before OnStartup runs. The
        /// null-conditional calls skip logging while AppLogger.Logger is null.
        /// </summary>
        public App()
        {
            
            System.Windows.Media.RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
           
                AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
                {
                    var ex = args.ExceptionObject as Exception;
                    AppLogger.Logger?.Fatal(ex, "Unhandled domain exception");
                };
                DispatcherUnhandledException += App_DispatcherUnhandledException;
                // Marking the task exception observed makes the runtime treat it as handled after
                // it has been logged.
                TaskScheduler.UnobservedTaskException += (sender, args) =>
                {
                    AppLogger.Logger?.Fatal(args.Exception, "Unobserved task exception");
                    args.SetObserved();
                };
            
                }
            /// <summary>
            /// Shows the exception message and marks the exception handled, so the dispatcher keeps
            /// running instead of ending the app. OnStartup subscribes two more handlers to the
            /// same event, and all of them run in subscription order, this one first.
            /// </summary>
            private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
            {
                System.Windows.MessageBox.Show("Error:" + e.Exception.Message);
                e.Handled = true;
            }
        /// <summary>
        /// Gets a boolean indicating whether the given process ID is still running
        /// </summary>
        /// <param name="ProcessId">Process ID to get run-state for</param>
        /// <returns>Boolean indicating whether the process ID is still running</returns>
        public static bool IsActiveProcess(int ProcessId)
        {
            // Returns true only for a process with the same name that runs from the same
            // executable path, compared ignoring case, and owns a main window. The current process
            // is skipped, so passing its own ID gives false. A failure to read any same-named
            // process's path ends the whole search with false, even when that process isn't the
            // one asked about.
            var eventId = new EventId("IsActiveProcess".GetHashCode(), "IsActiveProcess");
            var correlationId = Guid.NewGuid();
            try
            {
                // We need to get current process. 


                Process MyProcess = System.Diagnostics.Process.GetCurrentProcess();
                string MyFolder = GetExecutablePath(MyProcess);

                // Then we get the processes with the same name
                Process[] ps = Process.GetProcessesByName(MyProcess.ProcessName);

                for (int i = 0; i < ps.Count(); i++)
                {
                    // we get the folder of every instance
                    string processFolder = GetExecutablePath(ps[i]);

                    // if the process is not the current proccess
                    // and its running from the same folder OR is running from the same process name no matter where
                    // we then know it is another instance of the same program we're running right now.
                    // We need to be sure it is not the same process
                    if (ps[i].Id.Equals(MyProcess.Id) == false && MyFolder.Equals(processFolder, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // We check if the process owns a main window.
                        // If not, then it is not the program that started it
                        // If its the only one, it is an ending zombie
                        if (ps[i].MainWindowHandle.Equals(IntPtr.Zero) == false)
                        {
                            // A process without a main window is passed over even when its ID
                            // matches, so it counts as not running.
                            if (ps[i].Id == ProcessId)
                            {
                                // We know now that another instance is actually running
                                // even though the file had not finished until it ran the command.
                                return true;
                            }
                        }
                    }
                }

                // Failling all, there is no program running.
                return false;
            }
            catch (Exception ex)
            {
                AppLogger.Logger?.Error(ex, "App xaml: Exception caught IsActiveProcess. Event Id: {eventId}, CorrelationId:{correlationId}", eventId, correlationId);
                return false;
            }
        }
        /// <summary>
        /// OS major version 6 and up reads the path through OpenProcess and
        /// QueryFullProcessImageName with limited query rights; older systems read it from the
        /// process's MainModule.
        /// </summary>
        private static string GetExecutablePath(Process Process)
        {
            // Check if we are getting an API Error in versions of Windows 10,8,7 and Vista.
            bool isAboveXP = Environment.OSVersion.Version.Major >= 6;

            if (isAboveXP == true) return GetExecutablePathAboveVista(Process.Id);

            return Process.MainModule.FileName;
        }
        /// <summary>
        /// Opens the process with QueryLimitedInformation, reads its image path into a
        /// 1024-character buffer and closes the handle in the finally block however the read ends.
        /// If the process can't be opened, or the query returns false or throws, control falls
        /// through to a Win32Exception built from the last Win32 error. Callers therefore get
        /// either a path or an exception, never null.
        /// </summary>
        private static string GetExecutablePathAboveVista(int ProcessId)
        {
            var eventId = new EventId("GetExecutablePathAboveVista".GetHashCode(), "GetExecutablePathAboveVista");
            var correlationId = Guid.NewGuid();
            // Calculate the capacity of the buffer.
            StringBuilder buffer = new StringBuilder(1024);

            // Open the process with Query operations enabled.
            IntPtr hprocess = OpenProcess(ProcessAccessFlags.QueryLimitedInformation, false, ProcessId);

            // call queryFullProcessImageName if and only if the validation succeeded.
            if (hprocess != IntPtr.Zero)
            {
                try
                {
                    // size starts as the buffer capacity, 1024, and the call overwrites it with
                    // the length written.
                    int size = buffer.Capacity;
                    if (QueryFullProcessImageName(hprocess, 0, buffer, out size))
                    {
                        return buffer.ToString();
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Logger?.Error(ex, "App xaml: Exception caught GetExecutablePathAboveVista. Event Id: {eventId}, CorrelationId:{correlationId}", eventId, correlationId);
                }
                finally
                {
                    // Close the handle after we are not needing it anymore
                    CloseHandle(hprocess);
                }
            }

            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        /// <summary>
        /// Gets the current user's username
        /// </summary>
        public static string CurrentUser
        {
            get
            {
                var eventId = new EventId("CurrentUser".GetHashCode(), "CurrentUser");
                var correlationId = Guid.NewGuid();
                // Tries the directory display name first, then the thread principal's name, then
                // falls back to "Unknown User". A failed lookup is logged and the next source is
                // tried.
                if (string.IsNullOrWhiteSpace(_CurrentUser))
                {
                    try
                    {
                        _CurrentUser = UserPrincipal.Current.DisplayName;
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Logger?.Error(ex, "App xaml: Exception caught CurrentUser. Event Id: {eventId}, CorrelationId:{correlationId}", eventId, correlationId);
                    }
                    if (string.IsNullOrWhiteSpace(_CurrentUser))
                    {
                        try
                        {
                            if (System.Threading.Thread.CurrentPrincipal != null)
                            {
                                _CurrentUser = System.Threading.Thread.CurrentPrincipal.Identity.Name;
                            }
                        }
                        catch (Exception ex)
                        {
                            AppLogger.Logger?.Error(ex, "App xaml: Exception caught CurrentUser. Event Id: {eventId}, CorrelationId:{correlationId}", eventId, correlationId);
                        }
                    }

                    if (string.IsNullOrWhiteSpace(_CurrentUser))
                    {
                        _CurrentUser = "Unknown User";
                    }
                    else
                    {
                        // if for some reason we end up with the users "Last, First", it gets fixed here.
                        if (_CurrentUser.Contains(","))
                        {
                            // Swaps a "Last, First" form around the first comma, so "B, A" becomes
                            // "A B".
                            _CurrentUser = string.Format("{0} {1}", _CurrentUser.Substring(_CurrentUser.IndexOf(",") + 1).Trim(), _CurrentUser.Substring(0, _CurrentUser.IndexOf(",")).Trim());
                        }

                        // or if it ends up at WIN-FDAS34E\username, that gets handled too and just gets the username.
                        else if (_CurrentUser.Contains("\\"))
                        {
                            // Keeps only what follows the first backslash, so "HOST\name" becomes
                            // "name". Only one of the two rewrites runs, and a comma takes
                            // precedence over a backslash.
                            _CurrentUser = _CurrentUser.Substring(_CurrentUser.IndexOf("\\") + 1).Trim();
                        }
                    }
                }
                return _CurrentUser;
            }
        }
        public static bool Terminating
        {
            get
            {
                return _Terminating;
            }
        }
        public static System.Threading.Thread CurrentThread
        {
            get
            {
                return _CurrentThread;
            }
        }
        public static string OpenedViaFile
        {
            get
            {
                return _OpenedViaFile;
            }
        }

        /// <summary>
        /// Rebuilds a workflow tree from the flat step list in a recovery file, using the dotted
        /// keys. A step keyed "2.1" goes under the step keyed "2" if that step was already read,
        /// and at the top level otherwise. Steps must come parent before child for the nesting to
        /// survive. Each step gets one plain-text run tagged PlainText holding its stored text.
        /// </summary>
        public Workflow LoadFromRecovery(RecoveryFile recovery)
        {
            var workflow = Workflow.New();
            workflow.Name = recovery.Name;
            // New() starts with one empty step; the recovered steps take its place.
            workflow.WorkflowSteps.Clear();

            var dictionary = new Dictionary<string, WorkflowStep>();

            foreach (var step in recovery.Steps)
            {
                // Key and UngeneratedKey both take the stored key; Parent stays unset for
                // top-level steps.
                var wfStep = new WorkflowStep
                {
                    Key = step.Key,
                    UngeneratedKey = step.Key,
                    Workflow = workflow,
                    Paragraph = new System.Windows.Documents.Paragraph()
                };

                wfStep.Paragraph.Inlines.Add(new System.Windows.Documents.Run(step.Text) { Tag = "PlainText" });

                string parentKey = GetParentKey(step.Key);
                if (!string.IsNullOrEmpty(parentKey) && dictionary.ContainsKey(parentKey))
                {
                    var parentStep = dictionary[parentKey];
                    wfStep.Parent = parentStep;
                    parentStep.WorkflowSteps.Add(wfStep);
                }
                else
                {
                    workflow.WorkflowSteps.Add(wfStep);
                }

                // Recorded after placement, so a step can only become the parent of steps read
                // after it. A repeated key replaces the earlier entry, and later children attach
                // to the later step.
                dictionary[step.Key] = wfStep;
            }

            workflow.Refresh();
            return workflow;
        }
        /// <summary>
        /// Returns the key up to its last dot: "1.2.3" gives "1.2" and "1" gives null. ".5" also
        /// gives null, because a dot at index 0 leaves no parent text. Null or empty keys give
        /// null.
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
        /// Runs startup in a fixed order: base startup, logger, boot-entry cleanup, update check,
        /// panic-save handlers, the deferred recovery prompt, the animation frame-rate cap, crash
        /// handlers, principal policy, opened-file resolution, setting defaults and crash services.
        /// The logger starts first because every later step reports through AppLogger. Any
        /// exception that no inner block catches is logged and passed to HandleException, then the
        /// settings are closed and the exception is reported.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            var eventId = new EventId("OnStartup".GetHashCode(), "OnStartup");
            var correlationId = Guid.NewGuid();
            try
            {
                base.OnStartup(e);
                AppLogger.Initialize();
                AppLogger.Logger?.Information("OnStartup triggered EventId: {eventId}, CorrelationId: {correlationId}", eventId, correlationId);
                try
                {
                    // A cleanup failure only logs a warning, and startup carries on.
                    NordeRia.Library.Update.StartupCleaner.RunAll("NordeRia");
                    AppLogger.Logger?.Information("StartupCleaner executed to remove legacy boot entries.");
                }
                catch (Exception scEx)
                {
                    AppLogger.Logger?.Warning(scEx, "StartupCleaner failed (continuing).");
                }

                // Not awaited. The check runs up to its first await here and finishes later on the
                // UI thread, so startup does not wait for the network.
                CheckForUpdate();

                // Panic-save handlers try to save the editor's workflow. When there is no main
                // window or editor, a null workflow is passed. The main window is read on the UI
                // thread, since the domain and task handlers may run on another one.
                AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
                {
                    var ex = args.ExceptionObject as Exception;
                    // Dispatcher.Invoke runs the lookup on the UI thread and blocks until it
                    // returns. If Application.Current is null, the whole argument is null.
                    PanicSaveUtility.PanicSave(System.Windows.Application.Current?.Dispatcher.Invoke(() => (System.Windows.Application.Current?.MainWindow as MainWindow)?.Editor?.Workflow), ex);
                };

                System.Windows.Application.Current.DispatcherUnhandledException += (sender, args) =>
                {
                    // This event is raised on the UI thread, so the main window is read directly.
                    // Marking the exception handled keeps the app running after the save.
                    PanicSaveUtility.PanicSave((System.Windows.Application.Current?.MainWindow as MainWindow)?.Editor?.Workflow, args.Exception);
                    args.Handled = true;
                };

                TaskScheduler.UnobservedTaskException += (sender, args) =>
                {
                    PanicSaveUtility.PanicSave(System.Windows.Application.Current?.Dispatcher.Invoke(() => (System.Windows.Application.Current?.MainWindow as MainWindow)?.Editor?.Workflow), args.Exception);
                    args.SetObserved();
                };
                // Queued at ContextIdle, so the prompt waits until the dispatcher has finished the
                // higher-priority work queued during startup. The main window, if there is one, is
                // activated and focused before the message box opens.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
                {
                    System.Windows.Application.Current.MainWindow?.Activate();
                    System.Windows.Application.Current.MainWindow?.Focus();
                    var files = PanicSaveUtility.GetRecoveryFiles();
                    if (files.Length > 0)
                    {
                        // The greatest path in string order is taken as the newest, which holds
                        // only while the recovery file names sort by time.
                        string latest = files.OrderByDescending(f => f).First();
                        var result = System.Windows.MessageBox.Show(
                            "Recovery file found:\n" + latest + "\n\nChoose an action:\nYes = Restore\nNo = Discard\nCancel = Compare",
                            "Recovery Available",
                            System.Windows.MessageBoxButton.YesNoCancel,
                            System.Windows.MessageBoxImage.Question);

                        AppLogger.Logger?.Information("Recovery file found." + latest + " EventId: {eventId}, CorrelationId: {correlationId}", eventId, correlationId);
                        if (result == System.Windows.MessageBoxResult.Yes)
                        {
                            try
                            {
                                string content = File.ReadAllText(latest);
                                var recovery = JsonConvert.DeserializeObject<RecoveryFile>(content);
                                var workflow = LoadFromRecovery(recovery);
                                AppLogger.Logger?.Information("Recovering the file. EventId: {eventId}, CorrelationId: {correlationId}", eventId, correlationId);
                                var w = System.Windows.Application.Current?.MainWindow as MainWindow;
                                // Without an editor nothing is restored and the file stays, to be
                                // offered again on the next start. An unreadable or malformed file
                                // throws into the catch below and also stays.
                                if (w?.Editor != null && workflow != null)
                                {
                                    // IsLoading and Workflow.IsBeingOpened stay set while the
                                    // recovered workflow is assigned and each step is updated.
                                    // IsBeingOpened is cleared before the editor refresh and
                                    // IsLoading after it.
                                    w.Editor.IsLoading = true;

                                    Workflow.IsBeingOpened = true;
                                    w.Editor.Workflow = workflow;

                                    foreach (var wStep in w.Editor.Workflow.All) wStep.Update();
                                    Workflow.IsBeingOpened = false;
                                    w.Editor.Refresh(true, true);

                                    Workflow wf = w.Editor.Workflow;
                                    // The restored workflow's tier becomes this session's starting
                                    // tier, and HasChanges is cleared so the restored state counts
                                    // as unchanged.
                                    InitialTier = wf.GetComplexityTier(wf.ComplexityIndex);
                                    wf.HasChanges = false;
                                    SessionStart = DateTime.MinValue;

                                    w.Editor.IsLoading = false;
                                    UseCaseTracker.Track("User opened workflow...");
                                    AppLogger.Logger?.Information("User opened workflow...{@eventId} {@correlationId}", eventId, correlationId);
                                    w.IsSynchroniseIndicator = true;
                                    w.StartAutoRefresh();
                                    // Once restored, the file is not offered again.
                                    File.Delete(latest);
                                }
                            }
                            catch (Exception ex)
                            {
                                System.Windows.MessageBox.Show("Failed to restore workflow:\n" + ex.Message, "Recovery Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                            }
                        }
                        else if (result == System.Windows.MessageBoxResult.No)
                        {
                            AppLogger.Logger?.Information("Discard the recovery. EventId: {eventId}, CorrelationId: {correlationId}", eventId, correlationId);
                            try
                            {
                                // A failed delete is only logged; the file stays and is offered
                                // again on the next start.
                                File.Delete(latest);
                            }
                            catch (Exception ex)
                            {
                                AppLogger.Logger?.Error(ex, "Failed to discard the recovery file.EventId: {eventId}, CorrelationId: {correlationId}", eventId, correlationId);
                            }
                        }
                        else if (result == System.Windows.MessageBoxResult.Cancel)
                        {
                            try
                            {
                                string content = File.ReadAllText(latest);
                                var recovery = JsonConvert.DeserializeObject<RecoveryFile>(content);
                                var workflow = LoadFromRecovery(recovery);
                                AppLogger.Logger?.Information("Compare the rcovery file.EventId: {eventId}, CorrelationId: {correlationId}", eventId, correlationId);
                                // Both workflows are rendered with the same GenerateFileContent
                                // arguments, so the compare window gets them in one format.
                                // Without an editor the current side is null.
                                string recoveredWorkFlow = workflow.GenerateFileContent(0, false, true, true, true, true, true, true, true);
                                string MainWindowWorkFlow = (System.Windows.Application.Current?.MainWindow as MainWindow)?.Editor?.Workflow.GenerateFileContent(0, false, true, true, true, true, true, true, true);
                                CompareView compareView = new CompareView(recoveredWorkFlow, MainWindowWorkFlow);
                                // Open compare windows stay in _CompareViewWindows until their
                                // Closed event removes them.
                                _CompareViewWindows.Add(compareView);
                                compareView.Closed += CompareViewClosed;
                                compareView.Show();
                            }
                            catch (Exception ex)
                            {
                                AppLogger.Logger?.Error(ex, "Failed to compare workflows.EventId: {eventId}, CorrelationId: {correlationId}", eventId, correlationId);
                                System.Windows.MessageBox.Show("Failed to compare workflows:\n" + ex.Message, "Compare Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                            }

                        }
                        AppLogger.Logger?.Information("Recovery file end- EventId: {eventId}, CorrelationId: {correlationId}", eventId, correlationId);
                    }
                }), DispatcherPriority.ContextIdle);
                // Lowers the default frame rate of every WPF Timeline to 2 per second; animations
                // that set their own DesiredFrameRate keep it.
                System.Windows.Media.Animation.Timeline.DesiredFrameRateProperty.OverrideMetadata(
                typeof(System.Windows.Media.Animation.Timeline),
                new System.Windows.FrameworkPropertyMetadata { DefaultValue = 2 }
                );
                // These handlers run after the logging and panic-save handlers subscribed earlier
                // on the same events, since handlers fire in subscription order.
                AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException;
                System.Windows.Application.Current.DispatcherUnhandledException += AppDispatcherUnhandledException;

                // Thread principals are then bound to the Windows identity, which CurrentUser
                // reads as its second source.
                AppDomain.CurrentDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);
                try
                {
                    var settings = new NameValueCollection();

                    // A network deployment can carry an activation URI; when it has no query
                    // string, the URI itself is taken as the opened file.
                    if (ClickOnceHelper.ApplicationDeployment.IsNetworkDeployed)
                    {
                        var cd = ClickOnceHelper.ApplicationDeployment.CurrentDeployment;

                        if (cd.ActivationUri != null)
                        {
                            string strClickOnceQueryParameters = cd.ActivationUri.Query;

                            if (string.IsNullOrEmpty(strClickOnceQueryParameters))
                            {
                                _OpenedViaFile = cd.ActivationUri.ToString();
                            }
                            else
                            {
                                NameValueCollection queryString = HttpUtility.ParseQueryString(strClickOnceQueryParameters);
                            }
                        }
                    }

                    // e.g. Daily/HPAC_Complete_0.10.0.0/NordeRia.exe "'/path/to/opened_file.Hpac'"
                    _OpenedViaFile = string.IsNullOrWhiteSpace(_OpenedViaFile) && e.Args != null && e.Args.Length > 0 ? e.Args[0] : _OpenedViaFile;
                    // Any non-empty candidate marks the session as not a new workflow, even if
                    // none of the path forms below exists and the path ends up empty.
                    if (!string.IsNullOrEmpty(_OpenedViaFile))
                    {
                        Workflow._NewWorkFlow = false;
                        _OpenedViaFile = _OpenedViaFile.Replace("file:///", string.Empty)
                                .Replace("file://", string.Empty);
                        if (!File.Exists(_OpenedViaFile))
                        {

                            _OpenedViaFile = HttpUtility.UrlDecode(_OpenedViaFile);
                            if (!File.Exists(_OpenedViaFile))
                            {
                                _OpenedViaFile = _OpenedViaFile.Replace("/", "\\");
                                if (!File.Exists(_OpenedViaFile))
                                {
                                    _OpenedViaFile = string.Format("//{0}", _OpenedViaFile);
                                    if (!File.Exists(_OpenedViaFile))
                                    {
                                        _OpenedViaFile = string.Empty;
                                    }

                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Logger?.Error(ex, "App xaml: Exception caught OnStartup. Event Id: {eventId}, CorrelationId:{correlationId}", eventId, correlationId);
                }

                // Each key below that is missing gets a default, "false" for most and empty for
                // txtEnableAutoSave. Existing values are kept.
                AppSettings.CheckSettingsVersion();
                if (!AppSettings.HasSetting("Cut"))
                    AppSettings.SetSetting("Cut", "false", false);
                if (!AppSettings.HasSetting("Copy"))
                    AppSettings.SetSetting("Copy", "false", false);
                if (!AppSettings.HasSetting("Paste"))
                    AppSettings.SetSetting("Paste", "false", false);
                if (!AppSettings.HasSetting("Always"))
                    AppSettings.SetSetting("Always", "false", false);
                if (!AppSettings.HasSetting("ComplexitySave"))
                    AppSettings.SetSetting("ComplexitySave", "false", false);
                if (!AppSettings.HasSetting("ComplexityClose"))
                    AppSettings.SetSetting("ComplexityClose", "false", false);
                if (!AppSettings.HasSetting("ComplexityClose"))
                    AppSettings.SetSetting("ComplexityClose", "false", false);
                if (!AppSettings.HasSetting("ComplexitySynch"))
                    AppSettings.SetSetting("ComplexitySynch", "false", false);
                if (!AppSettings.HasSetting("CaptureHPAC"))
                    AppSettings.SetSetting("CaptureHPAC", "false", false);
                if (!AppSettings.HasSetting("OpenAsMaximize"))
                    AppSettings.SetSetting("OpenAsMaximize", "false", false);
                if (!AppSettings.HasSetting("AutoSave"))
                    AppSettings.SetSetting("AutoSave", "false", false);
                if (!AppSettings.HasSetting("txtEnableAutoSave"))
                    AppSettings.SetSetting("txtEnableAutoSave", string.Empty, false);
                if (!AppSettings.HasSetting("AutoSaveStep"))
                    AppSettings.SetSetting("AutoSaveStep", "false", false);
                // The default verb list is stored only when the setting is missing;
                // PopulateActionVerbs runs in both branches, after the default is stored where
                // needed.
                if (!AppSettings.HasSetting("ActionVerbs"))
                {
                    var defaults = "press,type,verify,store,scroll,continue,click,execute,report,navigate";
                    AppSettings.SetSetting("ActionVerbs", defaults, false);
                    GlobalActionVerbs.PopulateActionVerbs();
                }
                else
                {
                    GlobalActionVerbs.PopulateActionVerbs();
                }
                try
                {
                    var http = new AzureDevOpsClient();
                    // When Crash:ManifestPath isn't configured, the path falls back to a file
                    // under %LOCALAPPDATA%, passed to ManifestRepository with the variable still
                    // unexpanded.
                    var manifestPath = System.Configuration.ConfigurationManager.AppSettings["Crash:ManifestPath"]
                                       ?? @"%LOCALAPPDATA%\NordeRia\CrashManifest.json";
                    _manifest = new ManifestRepository(manifestPath);
                    _bugService = new CrashBugService(http, _manifest);
                    // The retry worker gets the bug service's ProcessZipAsync as the callback it
                    // runs for queued bundles.
                    _retryWorker = new CrashRetryWorker(_bugService.ProcessZipAsync);
                    AppLogger.Logger?.Information("Crash-to-AzDO wire-up started (Manifest: {manifestPath}).", manifestPath);
                }
                catch (Exception crashSetupEx)
                {
                    // A setup failure can leave _bugService and _retryWorker null; startup
                    // continues without them.
                    AppLogger.Logger?.Error(crashSetupEx, "Failed to initialize Crash-to-AzDO services.");
                }

            }
            catch (Exception ex)
            {
                AppLogger.Logger?.Error(ex, "App xaml: Exception caught OnStartup. Event Id: {eventId}, CorrelationId:{correlationId}", eventId, correlationId);
                HandleException(ex);
                AppSettings.Close();
                Report(ex);
            }
        }

        /// <summary>
        /// Downloads a release manifest from the update store, compares its latestVersion with the
        /// ProdVersionNumber setting and records the result in the static update fields. An empty
        /// manifest returns without touching the fields, and an exception clears them. Because the
        /// method is async void, callers don't wait for it, and only its own catch sees its errors.
        /// </summary>
        private async void CheckForUpdate()
        {
            try
            {
                var bucket = "capture.updates";
                var manifestKey = System.Configuration.ConfigurationManager.AppSettings["AutoUpdate:ReleaseManifestKey"]
                                  ?? "Capture/manifest/manifest.json";
                var currentVersionStr = System.Configuration.ConfigurationManager.AppSettings["ProdVersionNumber"];

                var manifestJson = await AutoUpdater.DownloadManifestAsync(bucket, manifestKey);

                if (string.IsNullOrWhiteSpace(manifestJson)) { return; }

                var jObj = JObject.Parse(manifestJson);
                var latestVersionStr = jObj["latestVersion"]?.ToString();
                var packageTok = jObj["package"];

                var installerKey = @"Capture/update/CaptureInstaller.exe";
                latestVersionStr = NormalizePackageVersion(latestVersionStr, currentVersionStr);
                // An update counts only when both strings parse and the manifest version is
                // strictly greater. A missing ProdVersionNumber fails to parse, which means no
                // update.
                if (System.Version.TryParse(latestVersionStr, out var latestVersion) && System.Version.TryParse(currentVersionStr, out var currentVersion) &&
                    latestVersion > currentVersion && !string.IsNullOrEmpty(installerKey))
                {
                    _isUpdateAvailable = true;
                    _installerKey = installerKey;
                    // The editor's update button shows and blinks; its click installs the update.
                    (System.Windows.Application.Current?.MainWindow as MainWindow)?.Editor?.StartUpdateBlink();
                }
                else
                {
                    _isUpdateAvailable = false;
                    _installerKey = null;
                }

            }
            catch (Exception ex)
            {
                AppLogger.Logger?.Error(ex, "Error checking for update.");
                _isUpdateAvailable = false;
                _installerKey = null;
            }
        }
        /// <summary>
        /// Removes a closed compare window from _CompareViewWindows. The type check is exact, so
        /// only senders whose type is CompareView itself are removed.
        /// </summary>
        private void CompareViewClosed(object sender, EventArgs e)
        {
            var eventId = new EventId("CompareViewClosed".GetHashCode(), "CompareViewClosed");
            var correlationId = Guid.NewGuid();
            AppLogger.Logger?.Information("MainWindow: CompareViewClosed initialized successfully.{@eventId} {@correlationId}",
                    eventId, correlationId);
            if (sender.GetType().Equals(typeof(CompareView)))
            {
                _CompareViewWindows.Remove((CompareView)sender);
            }
        }
        /// <summary>
        /// Compare windows opened from the recovery prompt, each removed by CompareViewClosed when
        /// it closes.
        /// </summary>
        private List<CompareView> _CompareViewWindows = new List<CompareView>();

        /// <summary>
        /// Allows a user to report an exception.
        /// </summary>
        /// <param name="Exception">Exception being reported</param>
        public static void Report(Exception Exception)
        {
            Report(null, Exception);
        }

        /// <summary>
        /// Allows a user to report a message.
        /// </summary>
        /// <param name="Message">Message being reported</param>
        public static void Report(string Message)
        {
            Report(Message, null);
        }

        /// <summary>
        /// Builds a report from the user name, the app version, the message, and the exception's
        /// message, stack trace and inner message inside triple backticks. It logs the report and
        /// writes it to the Windows event log named Capture as an Information entry with event ID
        /// 101 and category 1. Nothing happens when both the message and the exception are missing,
        /// and failures inside are logged and swallowed.
        /// </summary>
        private static void Report(string Message, Exception Exception)
        {
            if (Exception == null && string.IsNullOrEmpty(Message)) return;
            var eventId = new EventId("Report".GetHashCode(), "Report");
            var correlationId = Guid.NewGuid();
            try
            {
                var currentUser = CurrentUser;
                StringBuilder ReportMessage = new StringBuilder();
                var appVersion = string.Empty;
                if (Version != null)
                {
                    try
                    {
                        appVersion = string.Format("v {0}", Version);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Logger?.Error(ex, "App xaml: Exception caught Report. Event Id: {eventId}, CorrelationId:{correlationId}", eventId, correlationId);
                    }
                }

                if (!string.IsNullOrEmpty(currentUser))
                {
                    ReportMessage.AppendLine(string.Format("*{0} ran into an issue*", currentUser));
                }

                if (!string.IsNullOrEmpty(appVersion))
                {
                    ReportMessage.AppendLine(string.Format("`{0}`", appVersion));
                }
                else if (Debugger.IsAttached)
                {
                    ReportMessage.AppendLine("`Debug Mode`");
                }

                if (!string.IsNullOrEmpty(Message))
                {
                    ReportMessage.AppendLine(Message);
                }

                if (Exception != null)
                {
                    ReportMessage.AppendLine("```");
                    // Each exception property is read in its own try, so one failing read doesn't
                    // drop the rest.
                    try
                    {
                        ReportMessage.AppendLine(Exception.Message);
                    }
                    catch { }
                    try
                    {
                        ReportMessage.AppendLine(Exception.StackTrace);
                    }
                    catch { }
                    try
                    {
                        if (Exception.InnerException != null)
                        {
                            ReportMessage.AppendLine("Inner Exception:");
                            ReportMessage.AppendLine(Exception.InnerException.Message);
                        }
                    }
                    catch { }
                    ReportMessage.AppendLine("```");
                }
                try
                {
                    AppLogger.Logger?.Error("App xaml: Exception caught in Report.'" + ReportMessage.ToString() + "'. Event Id: {eventId}, CorrelationId:{correlationid}", eventId, correlationId);
                    // The entry is written at Information level even when it carries an exception.
                    using (EventLog eventLog = new EventLog("Capture"))
                    {
                        eventLog.Source = "Application";
                        eventLog.WriteEntry(ReportMessage.ToString(), EventLogEntryType.Information, 101, 1);
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Logger?.Error(ex, "App xaml: Exception caught in Report. Event Id: {eventId}, CorrelationId:{correlationId}", eventId, correlationId);
                }
                if (!Debugger.IsAttached)
                {
                    ReportMessage.AppendLine("<!subteam^SUBTEAM_ID|devs>");
                }
            }
            catch (Exception ex)
            {

                AppLogger.Logger?.Error(ex, "App xaml: Exception caught in Report. Event Id: {eventId}, CorrelationId:{correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// Event triggered when the current domain's app model encounters an unhandled exception
        /// </summary>
        /// <param name="sender">Object that triggered the event</param>
        /// <param name="e">Event arguments</param>
        private void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only the first domain-level crash runs this path; later ones return at once because
            // _Terminating stays set.
            if (_Terminating)
            {
                return;
            }

            _Terminating = true;
            var eventId = new EventId("Report".GetHashCode(), "Report");
            var correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger?.Error(e.ToString(), "App xaml: Exception caught in CurrentDomainUnhandledException. Event Id: {eventId}, CorrelationId:{correlationid}", eventId, correlationId);
                // The cast throws if the thrown object isn't an Exception; that throw is caught
                // and logged, and handling continues below.
                UseCaseTracker.Report((Exception)e.ExceptionObject);
            }
            catch (Exception ex)
            {
                AppLogger.Logger?.Error(ex.ToString(), "App xaml: Exception caught in CurrentDomainUnhandledException. Event Id: {eventId}, CorrelationId:{correlationid}", eventId, correlationId);
            }
            try
            {
                // The crash bundle and user message are handled before the settings are closed and
                // the app shuts down with exit code 0.
                HandleException(e.ExceptionObject as Exception);
                AppSettings.Close();
                Shutdown(0);
            }
            catch (Exception ex)
            {
                AppLogger.Logger?.Error(ex.ToString(), "App xaml: Exception caught in CurrentDomainUnhandledException. Event Id: {eventId}, CorrelationId:{correlationid}", eventId, correlationId);
            }
        }

        /// <summary>
        /// Event triggered when the application dispatcher encounters an unhandled exception
        /// </summary>
        /// <param name="sender">Object that triggered the event</param>
        /// <param name="e">Event arguments</param>
        private void AppDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            var eventId = new EventId("AppDispatcherUnhandledException".GetHashCode(), "AppDispatcherUnhandledException");
            var correlationId = Guid.NewGuid();
            try
            {
                // Logs the exception, flushes and closes Serilog's static logger and waits one
                // second before passing the exception to HandleException. Marking it handled keeps
                // the app running after the message is shown.
                AppLogger.Logger?.Information("DispatcherUnhandledException triggered EventId: {eventId}, CorrelationId: {correlationId}", eventId, correlationId);
                AppLogger.Logger?.Error(e.Exception, "DispatcherUnhandledException caught an error. EventId: {eventId}, CorrelationId: {correlationId}", eventId, correlationId);
                Serilog.Log.CloseAndFlush();
                System.Threading.Thread.Sleep(1000);
            }
            catch { }
            HandleException(e.Exception);
            e.Handled = true;
        }

        /// <summary>
        /// Handles exceptions in the given application and ensures all relevant data is saved
        /// </summary>
        /// <param name="ex">Exception being handled</param>
        public static void HandleException(Exception ex)
        {
            // Logs the exception on a worker task and then collects a crash bundle from the main
            // window's workflow and a Configuration built on the UI thread. The bundle is written
            // as a zip to the crash queue folder, and a modal message chosen by exception type is
            // shown last.
            var eventId = new EventId("HandleException".GetHashCode(), "HandleException");
            var correlationId = Guid.NewGuid();
            try
            {
                // The log flush runs on a thread-pool task that isn't awaited; the one-second
                // sleep below is the only wait for it.
                Task.Run(() =>
                {
                    AppLogger.Logger?.Information("HandleException test log{@eventId} {@correlationId}", eventId, correlationId);
                    AppLogger.Logger?.Fatal(ex, "App xaml: Critical exception caught in HandleException. Event Id: {eventId}, CorrelationId:{correlationid}", eventId, correlationId);
                    Serilog.Log.CloseAndFlush(); // ensures file is flushed
                });

                System.Threading.Thread.Sleep(1000);
                try
                {
                    // Dispatcher.Invoke runs inline when already on the UI thread and marshals
                    // otherwise, so the crash can be reported from any thread.
                    var w = System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Application.Current.MainWindow) as MainWindow;
                    // With no main window the workflow is null, and the bundle is collected
                    // without it. The main window, the settings window and its switches are
                    // read on the UI thread, whichever thread reports the crash.
                    var workFlow = w?.Editor.Workflow;
                    var cfg = System.Windows.Application.Current.Dispatcher.Invoke(() => new Configuration());

                    var collector = new CrashCollector();
                    var bundle = System.Windows.Application.Current.Dispatcher.Invoke(() => collector.Collect(ex,workFlow, cfg));

                    // The bundle is named CaptureCrash_ followed by the UTC time as
                    // yyyyMMdd_HHmmss. Two crashes within one second map to the same file name.
                    // It goes to the queue folder that CrashRetryWorker files bundles from.
                    var outZip = Path.Combine(Environment.ExpandEnvironmentVariables(System.Configuration.ConfigurationManager.AppSettings["Crash:QueueFolder"] ?? @"%LOCALAPPDATA%\NordeRia\CrashQueue"),
                                              $"CaptureCrash_{DateTime.UtcNow:yyyyMMdd_HHmmss}.zip");

                    // A failure anywhere in collecting or writing the bundle is logged, and the
                    // user message is still shown.
                    collector.WriteBundle(bundle, outZip);
                }
                catch (Exception ex1)
                {
                    AppLogger.Logger?.Error(ex1.ToString(), "App xaml: Exception caught in HandleException. Event Id: {eventId}, CorrelationId:{correlationid}", eventId, correlationId);
                }
            }
            catch (Exception inlineEx)
            {
                System.Windows.MessageBox.Show("Logging failed: " + inlineEx.Message, "Logging Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
            // Logging starts again after the flushes above, and the returned log path goes into
            // the generic message.
            var logPath = AppLogger.Initialize();
            // I/O, network and access errors show their own text, so an IOException with message
            // "disk full" shows "An I/O error occurred: disk full". Any other type, or a null
            // exception, gets the generic text with the log path and correlation ID.
            string userMessage =
            ex is IOException ? "An I/O error occurred: " + ex.Message :
            ex is WebException ? "A network error occurred: " + ex.Message :
            ex is UnauthorizedAccessException ? "Unauthorized access: " + ex.Message :
            "Something went wrong.– details saved to logs- '" + logPath + "'. Please contact the product team." + "\nCorrelation ID:" + correlationId.ToString();
            AppLogger.Logger?.Fatal(ex, userMessage, eventId, correlationId);
            // ShowDialog blocks until the user closes the box.
            new CustomMessageBox(userMessage).ShowDialog();
        }

        /// <summary>
        /// Outputs debug logs to the console
        /// </summary>
        /// <param name="Output">Log to be output</param>
        /// <param name="Arguments">Replacement arguments in the log</param>
        public static void Output(string Output, params string[] Arguments)
        {
            // Writes only while a debugger is attached. With no arguments the text is written as
            // is, so braces in it are not read as format placeholders.
            if (Debugger.IsAttached)
            {
                Console.WriteLine(Arguments == null || Arguments.Length == 0 ? Output : string.Format(Output, Arguments));
            }
        }

        /// <summary>
        /// Gets the current version of the application in 'x.x.x.x' format
        /// </summary>
        public static string Version
        {
            get
            {
                // Under a debugger this returns "Debug Mode" instead of a number. Otherwise the
                // deployment version is used when a deployment exists, and the assembly version is
                // the fallback, including after any exception.
                if (Debugger.IsAttached)
                {
                    return "Debug Mode";
                }
                var eventId = new EventId("Version".GetHashCode(), "Version");
                var correlationId = Guid.NewGuid();
                try
                {
                    if (ClickOnceHelper.ApplicationDeployment.CurrentDeployment != null)
                    {
                        return ClickOnceHelper.ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString();
                    }
                    return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                }
                catch (Exception ex)
                {
                    AppLogger.Logger?.Error(ex.Message.ToString(), "App xaml: Exception occured at Version. Event Id: {eventId}, CorrelationId:{correlationid}", eventId, correlationId);
                    return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                }
            }
        }

        /// <summary>
        /// Cleans up resources and ensures the application is exited correctly
        /// </summary>
        /// <param name="e">Event arguments</param>
        protected override void OnExit(ExitEventArgs e)
        {
            // Null-conditional because crash setup may have failed; the worker is disposed before
            // AppLogger shuts down.
            _retryWorker?.Dispose();
            AppLogger.Shutdown();
            base.OnExit(e);
        }

        /// <summary>
        /// Sends one bundle zip to the bug service and logs the outcome. Errors, including a null
        /// _bugService after failed setup, are logged and not rethrown.
        /// </summary>
        public async Task HandleCrashBundleZipAsync(string zipPath)
        {
            try
            {
                await _bugService.ProcessZipAsync(zipPath);
                AppLogger.Logger?.Information("Processed crash bundle: {zip}", zipPath);

            }
            catch (Exception ex)
            {
                AppLogger.Logger?.Error(ex, "Failed to process crash bundle: {zip}", zipPath);
            }
        }
        internal static string NormalizePackageVersion(string version, string reference)
        {
            if (System.Version.TryParse(version, out _) && System.Version.TryParse(reference, out _))
            {
                var verParts = version.Split('.');
                var refParts = reference.Split('.');

                // If packaging added a trailing 4th zero (e.g., 27.0.0.0 vs 27.0.0)
                if (verParts.Length == 4 && refParts.Length == 3 && verParts[3] == "0")
                {
                    return string.Join(".", verParts.Take(3)); // normalize to 27.0.0
                }
            }
            return version;
        }
    }
}
