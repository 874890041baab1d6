/*
 * Backs a view that picks a .docx file, checks that it parses into steps or functions, computes
 * complexity metrics from it and publishes it to the hub under a chosen client and workflow.
 * SelectedFilePath, ValidationOk and IsBusy feed the derived CanCalculate and CanPublishToHub
 * flags. Their setters raise change notifications and call InvalidateRequerySuggested so the
 * commands re-query their enabled state. The usual order is SelectFile, which runs
 * ValidateFileAsync, then CalculateAsync, then OpenPublishDialogAsync, which loads clients and
 * through SelectedClient their workflows, then PublishToHubAsync. Parsing runs on a background
 * thread, while the Workflow object is built through the dispatcher on the UI thread.
 */
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows;
using System.IO;
using System.Linq;
using System.Reflection;

using NordeRia.Library;

using TorleVex.Services;


namespace TorleVex.ViewModels
{
    public class ComplexityViewModel : INotifyPropertyChanged
    {
        #region · Fields          ·

        /// <summary>
        /// Created at the start of each CalculateAsync run, cancelled by Cancel, and disposed and
        /// set back to null in that run's finally block, so it is null whenever no calculation is
        /// running.
        /// </summary>
        CancellationTokenSource _cts;
        private readonly HubService _hubService;
        private string _selectedFilePath;
        private string _validationMessage;
        private bool _validationOk;
        private bool _isBusy;
        private string _errorMessage;
        private string _invalidFileErrorMessage;

        // Publish dialog state
        private bool _isPublishDialogOpen;
        private HubClientInfo _selectedClient;
        private HubWorkflowInfo _selectedHubWorkflow;
        private string _publishComments;

        #endregion

        #region · Constructor    ·

        public ComplexityViewModel()
        {
            try
            {
                // Falls back to a new HubService with default option objects when AppServices.Hub
                // is null. The commands are created after this line, so if it throws, the empty
                // catch below leaves every command property at null.
                _hubService = AppServices.Hub ?? new HubService(new HubApiOptions(), new HubStorageOptions(), AppServices.UserContext);
                SelectFileCommand = new RelayCommand(_ => SelectFile());
                CalculateCommand = new AsyncRelayCommand(async _ => await CalculateAsync());
                // Enabled only while IsBusy is true; this works because the IsBusy setter calls
                // InvalidateRequerySuggested, which makes CommandManager re-query this predicate.
                CancelCommand = new RelayCommand(_ => Cancel(), _ => IsBusy);
                SyncToHubCommand = new AsyncRelayCommand(async _ => await OpenPublishDialogAsync());
                // Gated by CanPublishToHub; PublishToHubAsync repeats that check, so a direct call
                // without the gate still stops with a warning.
                PublishToHubCommand = new AsyncRelayCommand(async _ => await PublishToHubAsync(), _ => CanPublishToHub);
                ClosePublishDialogCommand = new RelayCommand(_ => ClosePublishDialog());
            }
            catch { }
        }

        #endregion

        #region · Properties     ·

        public string SelectedFilePath
        {
            get => _selectedFilePath;
            set
            {
                // The comparison ignores case, so changing "C:\A.DOCX" to "c:\a.docx" raises no
                // notifications and does not re-query the commands.
                if (string.Equals(_selectedFilePath, value, StringComparison.OrdinalIgnoreCase))
                    return;

                _selectedFilePath = value;
                OnPropertyChanged(nameof(SelectedFilePath));
                // File selection changed — Calculate eligibility may have changed.
                OnPropertyChanged(nameof(CanCalculate));
                // CanPublishToHub also reads the path, so it must be re-raised together with
                // CanCalculate.
                OnPropertyChanged(nameof(CanPublishToHub));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public string ValidationMessage
        {
            get => _validationMessage;
            set
            {
                _validationMessage = value;
                OnPropertyChanged(nameof(ValidationMessage));
            }
        }

        /// <summary>
        /// Raises its notifications even when the value does not change, so the flags and commands
        /// are always re-evaluated.
        /// </summary>
        public bool ValidationOk
        {
            get => _validationOk;
            set
            {
                _validationOk = value;
                OnPropertyChanged(nameof(ValidationOk));
                OnPropertyChanged(nameof(CanCalculate));
                OnPropertyChanged(nameof(CanPublishToHub));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(CanCalculate));
                OnPropertyChanged(nameof(CanPublishToHub));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// True only for a validated path ending in .docx in any case. For example, "plan.DOCX"
        /// with ValidationOk true gives true, while "plan.doc", or any path with ValidationOk
        /// false, gives false.
        /// </summary>
        public bool CanCalculate =>
            ValidationOk &&
            !string.IsNullOrEmpty(SelectedFilePath) &&
            SelectedFilePath.EndsWith(".docx", StringComparison.OrdinalIgnoreCase);

        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                _errorMessage = value;
                OnPropertyChanged(nameof(ErrorMessage));
            }
        }

        public string InvalidFileErrorMessage
        {
            get => _invalidFileErrorMessage;
            set 
            { 
                // Object.Equals treats two nulls as equal, so clearing an already cleared message
                // raises nothing.
                if (!Object.Equals(_invalidFileErrorMessage, value))
                {
                    _invalidFileErrorMessage = value;
                    OnPropertyChanged(nameof(InvalidFileErrorMessage));
                }
            }
        }

        /// <summary>
        /// Starts as a non-null instance so that SelectFile and PopulateResultMetrics can clear
        /// Result.Metrics before any calculation has run; CalculateAsync replaces the whole object
        /// at the start of each run.
        /// </summary>
        private TorleVex.Models.ComplexityResult _result = new();
        public TorleVex.Models.ComplexityResult Result
        {
            get => _result;
            set { _result = value; OnPropertyChanged(nameof(Result)); }
        }

        // Publish dialog
        public bool IsPublishDialogOpen
        {
            get => _isPublishDialogOpen;
            set
            {
                _isPublishDialogOpen = value;
                OnPropertyChanged(nameof(IsPublishDialogOpen));
            }
        }

        /// <summary>
        /// Refilled by OpenPublishDialogAsync each time the publish dialog is opened.
        /// </summary>
        public ObservableCollection<HubClientInfo> Clients { get; } = new ObservableCollection<HubClientInfo>();

        public HubClientInfo SelectedClient
        {
            get => _selectedClient;
            set
            {
                // Uses reference identity, so assigning the same client instance again does not
                // reload its workflows.
                if (ReferenceEquals(_selectedClient, value))
                    return;
                _selectedClient = value;
                OnPropertyChanged(nameof(SelectedClient));
                // Load workflows for selected client
                LoadWorkflowsForSelectedClient();
                // Update publish eligibility when client changes
                OnPropertyChanged(nameof(CanPublishToHub));
                // LoadWorkflowsForSelectedClient returns at its first await, so this notification
                // fires before the new workflows arrive. The SelectedHubWorkflow setter raises
                // CanPublishToHub again once the load ends.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public ObservableCollection<HubWorkflowInfo> HubWorkflows { get; } = new ObservableCollection<HubWorkflowInfo>();

        public HubWorkflowInfo SelectedHubWorkflow
        {
            get => _selectedHubWorkflow;
            set
            {
                if (ReferenceEquals(_selectedHubWorkflow, value))
                    return;
                _selectedHubWorkflow = value;
                OnPropertyChanged(nameof(SelectedHubWorkflow));
                OnPropertyChanged(nameof(CanPublishToHub));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public string PublishComments
        {
            get => _publishComments;
            set { _publishComments = value; OnPropertyChanged(nameof(PublishComments)); }
        }

        /// <summary>
        /// True only when calculation is allowed and both a hub client and a hub workflow are
        /// selected.
        /// </summary>
        public bool CanPublishToHub =>
            CanCalculate &&
            SelectedClient != null &&
            SelectedHubWorkflow != null &&
            !string.IsNullOrWhiteSpace(SelectedFilePath) &&
            SelectedFilePath.EndsWith(".docx", StringComparison.OrdinalIgnoreCase);

        #endregion

        #region · Commands       ·

        public ICommand SelectFileCommand { get; private set; }

        public ICommand CalculateCommand { get; private set; }

        public ICommand CancelCommand { get; private set; }

        public ICommand SyncToHubCommand { get; private set; }

        public ICommand PublishToHubCommand { get; private set; }

        public ICommand ClosePublishDialogCommand { get; private set; }

        #endregion

        #region · Methods        ·

        /// <summary>
        /// Rebuilds the metric list in a fixed order: File, index, tier, loaded complexity, steps,
        /// functions, appendices, attachments. Each workflow read is wrapped on its own, so one
        /// throwing getter gives "n/a" or "0" for that row while the other rows are still added. A
        /// null workflow gives empty strings for the text rows and "0" for the count rows.
        /// </summary>
        private void PopulateResultMetrics(Workflow workflow, string fileName)
        {
            Result.Metrics.Clear();
            // This read is not wrapped, so an exception from ComplexityIndex here propagates to
            // CalculateAsync's general catch before any row is added.
            Result.OverallScore = workflow != null ? workflow.ComplexityIndex.ToString() : "";
            Add("File", fileName ?? "");
            try
            {
                Add("Overall complexity index", workflow != null ? workflow.ComplexityIndex.ToString() : "");
            }
            catch
            {
                Add("Overall complexity index", "n/a");
            }
            try
            {
                Add("Complexity tier", workflow != null ? workflow.ComplexityTier.ToString() : "");
            }
            catch
            {
                Add("Complexity tier", "n/a");
            }
            try
            {
                Add("Loaded complexity (from file)", workflow != null ? workflow._LoadedComplexity.ToString() : "");
            }
            catch
            {
                Add("Loaded complexity (from file)", "n/a");
            }
            try
            {
                Add("Number of steps", workflow != null ? workflow.NumberOfSteps.ToString() : "0");
            }
            catch
            {
                Add("Number of steps", "0");
            }

            try
            {
                // When Functions is null, the ?. chain yields null and ?? substitutes "0"; the
                // same pattern covers Appendices and Attachments.
                Add("Functions", workflow?.Functions?.Count.ToString() ?? "0");
            }
            catch
            {
                Add("Functions", "0");
            }
            try
            {
                Add("Appendices", workflow?.Appendices?.Count.ToString() ?? "0");
            }
            catch
            {
                Add("Appendices", "0");
            }
            try
            {
                Add("Attachments", workflow?.Attachments?.Count.ToString() ?? "0");
            }
            catch
            {
                Add("Attachments", "0");
            }
        }

        /// <summary>
        /// Resets metrics, messages and ValidationOk before assigning the new path, so no stale
        /// result or Calculate eligibility survives into the new file's validation.
        /// </summary>
        public async void SelectFile()
        {
            var dlg = new OpenFileDialog
            {
                Title = "Select VELTAVEX .docx file",
                Filter = "Word VELTAVEX (*.docx)|*.docx",
                Multiselect = false
            };

            if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.FileName))
            {
                // Clear result metrics and error messages when user picks a new file
                Result.Metrics.Clear();
                ErrorMessage = null;
                InvalidFileErrorMessage = null;
                ValidationMessage = null;
                // Cleared before the path is assigned, so CanCalculate stays false until
                // ValidateFileAsync succeeds.
                ValidationOk = false;

                SelectedFilePath = dlg.FileName;

                // ensure it's a .docx
                if (!SelectedFilePath.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
                {
                    // The dialog filter can be bypassed by typing a file name, so a non-.docx
                    // choice is rejected here without running validation.
                    InvalidFileErrorMessage = "Please select a .docx file.";
                    ValidationMessage = "Select a .docx file.";
                    ValidationOk = false;
                    CommandManager.InvalidateRequerySuggested();
                    return;
                }
                // Run heavy validation off the UI thread to keep UI responsive
                await ValidateFileAsync(SelectedFilePath);
                // Re-queries commands once the awaited validation has settled ValidationOk.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Has no effect when no calculation is running, because _cts is null then.
        /// </summary>
        public void Cancel() => _cts?.Cancel();

        /// <summary>
        /// Sets ValidationOk true only when the document parses and yields at least one step or at
        /// least one function. Each failure path leaves ValidationOk false and sets
        /// InvalidFileErrorMessage instead.
        /// </summary>
        public async Task ValidateFileAsync(string path)
        {
            ValidationOk = false;
            ValidationMessage = null;
            ErrorMessage = null;
            InvalidFileErrorMessage = null;

            if (string.IsNullOrWhiteSpace(path))
            {
                InvalidFileErrorMessage = "No file selected.";
                return;
            }

            if (!path.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
            {
                InvalidFileErrorMessage = "Please select a .docx file.";
                return;
            }

            try
            {
                // The 20-second token is passed to Task.Run, which only uses it to decide whether
                // to start the delegate; a parse that is already running is not interrupted by it.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                var result = await Task.Run(() =>
                {
                    try
                    {
                        var parse = WorkflowParser.ParseWordToDtos(path);
                        bool hasSteps = parse?.Steps != null && parse.Steps.Count > 0;
                        bool hasFunctions = parse?.Functions != null && parse.Functions.Count > 0;
                        // For example, a document with 0 steps and 2 functions counts as valid,
                        // while one with no steps and no functions does not.
                        return hasSteps || hasFunctions;
                    }
                    catch
                    {
                        // A parse exception becomes false here, so it is reported as an invalid
                        // file rather than as "Failed to read document.".
                        return false;
                    }
                }, cts.Token).ConfigureAwait(false);

                if (!result)
                {
                    InvalidFileErrorMessage = "Invalid VELTAVEX file selected.";
                    ValidationOk = false;
                    return;
                }

                // Setting this enables CanCalculate, provided the path still ends in .docx.
                ValidationOk = true;
                InvalidFileErrorMessage = null;
            }
            catch (OperationCanceledException)
            {
                InvalidFileErrorMessage = "Validation timed out";
            }
            catch 
            {
                // Reached by exceptions other than cancellation that come from Task.Run itself,
                // since parse errors inside the delegate are already turned into false.
                InvalidFileErrorMessage = "Failed to read document.";
            }
        }

        #region Publish to HUB

        /// <summary>
        /// Clears both lists and selections, fetches the clients the hub authorizes, and selects
        /// the first client, which starts loading its workflows. It then opens the dialog with
        /// empty comments. Every early return leaves the dialog closed. The gate checks only
        /// CanCalculate, meaning a validated .docx path.
        /// </summary>
        private async Task OpenPublishDialogAsync()
        {
            if (!CanCalculate)
            {
                MessageBox.Show("Please select a valid .docx VELTAVEX and calculate first.", "Publish", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Clear client's and workflow's list in UI
            Clients.Clear();
            HubWorkflows.Clear();
            // Setting SelectedClient to null runs LoadWorkflowsForSelectedClient, which clears
            // HubWorkflows and sets SelectedHubWorkflow to null.
            SelectedClient = null;
            SelectedHubWorkflow = null;
            try
            {
                var clients = await _hubService.GetAuthorizedClientsAsync();
                if (clients == null || clients.Count == 0)
                {
                    MessageBox.Show("No HUB clients are available for your account.", "HUB Access", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                foreach (var c in clients)
                    Clients.Add(c);

                // Assigning the first client triggers the asynchronous workflow load for that
                // client through the setter.
                SelectedClient = Clients.Count > 0 ? Clients[0] : null;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to retrieve clients from HUB: {ex.Message}", "HUB Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Comments are reset on every open, so text from an earlier publish is not reused.
            PublishComments = string.Empty;

            IsPublishDialogOpen = true;
        }

        private void ClosePublishDialog()
        {
            IsPublishDialogOpen = false;
        }

        /// <summary>
        /// Runs as async void from the SelectedClient setter. It captures the client before
        /// awaiting so it can drop late answers. For example, if A is selected and then B before
        /// A's workflows return, A's response finds SelectedClient is B and adds nothing.
        /// </summary>
        private async void LoadWorkflowsForSelectedClient()
        {
            // Clearing happens synchronously before the await, so the old client's workflows
            // disappear at once.
            HubWorkflows.Clear();
            var client = SelectedClient;
            if (client == null)
            {
                SelectedHubWorkflow = null;
                return;
            }

            try
            {
                var workflows = await _hubService.GetWorkflowsForClientAsync(client.Id);
                // A client chosen meanwhile has started its own load; this answer is stale.
                if (!ReferenceEquals(client, SelectedClient))
                    return;
                // A null workflow list throws here; the catch below then clears the selection if
                // this client is still current.
                foreach (var wf in workflows)
                    HubWorkflows.Add(wf);
                SelectedHubWorkflow = HubWorkflows.Count > 0 ? HubWorkflows[0] : null;
            }
            catch 
            { 
                if (ReferenceEquals(client, SelectedClient))
                    SelectedHubWorkflow = null;
            }
        }

        /// <summary>
        /// Checks eligibility and that the file exists, captures the selections, and parses the
        /// file in the background. It then builds a Workflow on the UI thread, rejects it if it has
        /// no steps, stamps it with the hub workflow id and the hub's next version, and publishes
        /// it with the trimmed comments. Every outcome is reported through a message box.
        /// </summary>
        private async Task PublishToHubAsync()
        {
            if (!CanPublishToHub)
            {
                MessageBox.Show("Please select a client and workflow, and ensure a valid .docx is selected.", "Publish", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Captured up front so that selections changed in the dialog during the awaits below
            // do not change the publish target or the names shown in the result message.
            var client = SelectedClient;
            var hubWorkflow = SelectedHubWorkflow;
            var selectedFile = SelectedFilePath;

            // CanPublishToHub checks only the path text, so a file deleted or moved after
            // selection is caught here.
            if (!File.Exists(selectedFile))
            {
                MessageBox.Show("Select a valid local .docx VELTAVEX file to publish.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // show busy cursor
            Mouse.OverrideCursor = Cursors.Wait;

            // The finally block resets the wait cursor on every path, including the early return
            // when no steps are found.
            try
            {
                // Parse file on background thread to avoid blocking the UI
                WordParseResult parseResult;
                try
                {
                    // Parse errors arrive wrapped as InvalidOperationException with a "Failed to
                    // parse VELTAVEX document" prefix; the first catch below shows that message
                    // unchanged.
                    parseResult = await Task.Run(() =>
                    {
                        try
                        {
                            return WorkflowParser.ParseWordToDtos(selectedFile);
                        }
                        catch (Exception ex)
                        {
                            throw new InvalidOperationException("Failed to parse VELTAVEX document: " + ex.Message, ex);
                        }
                    });

                    // Build Workflow object on the UI thread to avoid cross-thread COM and shell errors
                    NordeRia.Library.Workflow captureWorkflow = null;
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        captureWorkflow = new NordeRia.Library.Workflow();
                        // Named from the file name here, whereas CalculateAsync names the workflow
                        // from the document title.
                        captureWorkflow.Name = Path.GetFileName(selectedFile) ?? captureWorkflow.Name;
                        captureWorkflow.Volume = parseResult.Volume ?? captureWorkflow.Volume;

                        // Use reflection to set backing Version field so Workflow.Version reflects the parse result
                        if (parseResult.Version != null)
                        {
                            // private field name as in Workflow.FileContent.cs
                            typeof(NordeRia.Library.Workflow)
                                .GetField("_Version", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                                ?.SetValue(captureWorkflow, parseResult.Version);

                            // Notify version property change
                            typeof(NordeRia.Library.Workflow)
                                .GetMethod("OnPropertyChanged", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                                ?.Invoke(captureWorkflow, new object[] { "Version" });
                        }

                        // Populate steps
                        foreach (var step in parseResult.Steps)
                        {
                            // Each parsed step's key, content and review text and colour are
                            // handed to Workflow.ParseWorkflowStep together with the workflow
                            // being built.
                            Workflow.ParseWorkflowStep(step.Key, step.Content, step.ReviewText, step.ReviewColor, captureWorkflow);
                        }

                        // Populate functions
                        foreach (var f in parseResult.Functions)
                        {
                            // The function is created against the workflow and then added to its
                            // Functions collection explicitly, after all its own steps are parsed
                            // into it.
                            var function = NordeRia.Library.Function.Create(captureWorkflow);
                            function.Name = f.Key;
                            foreach (var functionStep in f.Value)
                            {
                                Workflow.ParseWorkflowStep(functionStep.Key, functionStep.Content, functionStep.ReviewText, functionStep.ReviewColor, function);
                            }
                            captureWorkflow.Functions.Add(function);
                        }
                    });

                    // A document whose parse produced no workflow steps is not published; no hub
                    // call has been made at this point.
                    if (captureWorkflow == null || captureWorkflow.NumberOfSteps <= 0)
                    {
                        MessageBox.Show("The selected document does not look like a valid VELTAVEX. Publish aborted.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Determine next version from HUB and set workflow version
                    captureWorkflow.HubId = hubWorkflow.Id;
                    // The version from the hub replaces any version taken from the document above,
                    // so the published version always comes from GetNextVersionAsync.
                    var nextVersion = await _hubService.GetNextVersionAsync(hubWorkflow.Id);
                    typeof(NordeRia.Library.Workflow)
                        .GetField("_Version", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                        ?.SetValue(captureWorkflow, nextVersion);

                    typeof(NordeRia.Library.Workflow)
                        .GetMethod("OnPropertyChanged", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                        ?.Invoke(captureWorkflow, new object[] { "Version" });

                    // Null comments become an empty string. A false result is reported as
                    // information with the client, workflow and version, not as a failure, and the
                    // dialog still closes.
                    bool ok = await _hubService.PublishWorkflowAsync(captureWorkflow, PublishComments?.Trim() ?? string.Empty, -1, false, selectedFile);
                    if (!ok)
                    {
                        MessageBox.Show(
                            $"Publish completed, but HUB metadata insertion may not have created a new record (it may already exist).\n" +
                            $"Client: {client.Name}\nWorkflow: {hubWorkflow.Name}\nVersion: {captureWorkflow.Version}",
                            "Publish result",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show(
                            $"Publish succeeded.\nClient: {client.Name}\nWorkflow: {hubWorkflow.Name}\nVersion: {captureWorkflow.Version}",
                            "Publish succeeded",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }

                    // close dialog
                    IsPublishDialogOpen = false;
                }
                catch (InvalidOperationException ex)
                {
                    // Shown without a prefix, because parse failures already carry their own
                    // "Failed to parse" text.
                    MessageBox.Show(ex.Message, "Publish failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                catch (Exception ex)
                {
                    // Any other failure, including hub call errors, is shown with a "Publish
                    // failed:" prefix and leaves the dialog open.
                    MessageBox.Show("Publish failed: " + ex.Message, "Publish failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            finally
            {
                // Reset cursor
                Mouse.OverrideCursor = null;
            }
        }

        #endregion

        /// <summary>
        /// Replaces Result, parses SelectedFilePath in the background and builds a Workflow through
        /// the dispatcher. Files with no steps are rejected; otherwise ValidationOk is set and the
        /// metrics are filled. Cancelling sets a cancellation message, other errors clear
        /// ValidationOk, and the finally block always resets the busy state, the token source and
        /// the cursor.
        /// </summary>
        public async Task CalculateAsync()
        {
            IsBusy = true;
            ErrorMessage = null;
            InvalidFileErrorMessage = null;
            // A fresh Result object makes views bound to Result show an empty metric list while
            // the run is in progress.
            Result = new();
            // Created before the try, so Cancel works as soon as IsBusy has enabled CancelCommand.
            _cts = new CancellationTokenSource();
            // Read now, since a Calculate clicked again meanwhile ends with _cts set to null.
            var token = _cts.Token;

            try
            {
                // Parse file on background thread to avoid blocking the UI
                WordParseResult parseResult;
                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;

                    // WaitAsync lets this await end with OperationCanceledException as soon as
                    // Cancel fires, even though a parse already running keeps going in the
                    // background. The path is read from SelectedFilePath when the background
                    // delegate starts.
                    parseResult = await Task.Run(() =>
                    {
                        try
                        {
                            return WorkflowParser.ParseWordToDtos(SelectedFilePath);
                        }
                        catch (Exception ex)
                        {
                            throw new InvalidOperationException("Failed to parse VELTAVEX document: " + ex.Message, ex);
                        }
                    }, _cts.Token).WaitAsync(_cts.Token);

                    // Build Workflow object on the UI thread to avoid cross-thread COM and shell errors
                    NordeRia.Library.Workflow captureWorkflow = null;
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // Inside the initializer, captureWorkflow is still null, so the ?.
                        // fallbacks yield null; a document without a title or volume therefore
                        // leaves Name or Volume null.
                        captureWorkflow = new()
                        {
                            Name = parseResult.Title ?? captureWorkflow?.Name,
                            Volume = parseResult.Volume ?? captureWorkflow?.Volume
                        };

                        // Use reflection to set backing Version field so Workflow.Version reflects the parse result
                        if (parseResult.Version != null)
                        {
                            // private field name as in Workflow.FileContent.cs
                            typeof(NordeRia.Library.Workflow)
                                .GetField("_Version", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                                ?.SetValue(captureWorkflow, parseResult.Version);

                            // Notify version property change
                            typeof(NordeRia.Library.Workflow)
                                .GetMethod("OnPropertyChanged", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                                ?.Invoke(captureWorkflow, new object[] { "Version" });
                        }

                        // Populate steps
                        foreach (var step in parseResult.Steps)
                        {
                            Workflow.ParseWorkflowStep(step.Key, step.Content, step.ReviewText, step.ReviewColor, captureWorkflow);
                        }

                        // Populate functions
                        foreach (var f in parseResult.Functions)
                        {
                            var function = NordeRia.Library.Function.Create(captureWorkflow);
                            function.Name = f.Key;
                            foreach (var functionStep in f.Value)
                            {
                                Workflow.ParseWorkflowStep(functionStep.Key, functionStep.Content, functionStep.ReviewText, functionStep.ReviewColor, function);
                            }
                            captureWorkflow.Functions.Add(function);
                        }
                    }, System.Windows.Threading.DispatcherPriority.Normal, token);

                    // The dispatcher callback always assigns captureWorkflow unless it throws or
                    // never runs, so this guards against the callback not having run.
                    if (captureWorkflow == null)
                    {
                        InvalidFileErrorMessage = "Invalid VELTAVEX file selected.";
                        return;
                    }

                    // Requires both a positive step count and a non-empty WorkflowSteps collection
                    // before accepting the file.
                    if (captureWorkflow.NumberOfSteps <= 0 || captureWorkflow.WorkflowSteps == null || captureWorkflow.WorkflowSteps.Count == 0)
                    {
                        InvalidFileErrorMessage = "The document has no workflow steps.";
                        return;
                    }

                    // Accept the file as a valid VELTAVEX
                    ValidationOk = true;
                    // Setting ValidationOk true here also restores calculation after an earlier
                    // failed run had cleared it.
                    InvalidFileErrorMessage = null;

                    // Build metrics from Workflow for UI
                    PopulateResultMetrics(captureWorkflow, Path.GetFileName(SelectedFilePath));
                }
                catch (OperationCanceledException)
                {
                    // Cancellation leaves ValidationOk unchanged, so the same file can be
                    // calculated again at once.
                    ErrorMessage = "Calculation cancelled.";
                    return;
                }
                catch (Exception ex)
                {
                    ErrorMessage = ex.Message;
                    InvalidFileErrorMessage = "Failed to read document.";
                    // Clearing ValidationOk disables Calculate and Publish until a file validates
                    // again.
                    ValidationOk = false;
                    return;
                }
            }
            finally
            {
                // Runs on every exit, including the early returns for invalid documents, so the
                // busy flag and wait cursor never stay set.
                IsBusy = false;
                // Disposed and nulled so that a later Cancel does nothing until the next run
                // creates a new source.
                _cts?.Dispose();
                _cts = null;
                Mouse.OverrideCursor = null;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Appends in call order, so the list shows metrics in the order PopulateResultMetrics adds
        /// them.
        /// </summary>
        private void Add(string name, string value) => Result.Metrics.Add(new() { Name = name, Value = value });
        
        #endregion

        #region · INotifyPropertyChanged ·

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every caller here passes nameof explicitly; the CallerMemberName default applies only
        /// when no name is given.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        #endregion
    }
}
