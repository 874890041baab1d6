/*
 * Holds a workflow's header fields, steps, functions, appendices and attachments, and moves them
 * between memory and files, exports and the Hub. Open, the imports and Parse build a Workflow from
 * the line-based text that GenerateFileContent writes: a "Name|HubId" line, a version line, then
 * records whose first '|' field names their kind, with BEGIN_/END_ blocks for versions, appendices
 * and attachments. The header setters and the function, appendix and attachment methods set
 * HasChanges. SaveLocally and SynchronizeAs clear it after a successful write. AutoSave writes a
 * compressed recovery copy while changes are pending, and Close deletes it. The complexity index,
 * the step count scaled by the service release, picks a tier; a tier that differs from the one at
 * load time leads to a notice and to e-mails to the approvers.
 */
using API.Core.Email;
using API.Core.Email.Models;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using NordeRia.Library.Hub;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace NordeRia.Library
{
    public partial class Workflow : INotifyPropertyChanged
    {
        #region Members

        const int UNDO_HISTORY_SIZE = 50;

        /// <summary>
        /// Upper complexity index of each tier but the last: each tier holds twice the (scaled)
        /// steps of the one before it, and anything above the last limit is Custom.
        /// </summary>
        static readonly int[] ComplexityTierLimits = { 25, 50, 100, 200 };
        /// <summary>
        /// Names one tier more than ComplexityTierLimits has limits, so GetComplexityTier's index
        /// can stop at 4, past the last limit, and name "Custom".
        /// </summary>
        static readonly string[] ComplexityTiers = { "Basic", "Simple", "Medium", "Difficult", "Custom" };

        static string[] _RecoveryFiles;

        /// <summary>
        /// The steps as one list. NumberOfSteps counts it, and the PDF and print exports walk it in
        /// order, indenting each step by its Level.
        /// </summary>
        internal List<WorkflowStep> _All = new List<WorkflowStep>();
        WorkflowStep _SelectedStep;
        WorkflowStep _CopiedStep;
        string _CachedDocument = string.Empty;
        int _CurrentStackIndex = -1;
        bool _TrackChanges = true;
        bool _HasUndoableChanges = false;
        bool _HasChanges = false;
        /// <summary>
        /// Set by SetVersion from a version of the form "yy.MM.dd.NNN"; a version that doesn't
        /// match leaves the date as it was.
        /// </summary>
        DateTime lastSavedDate;
        int lastSavedCount;
        Configuration configuration;
        string _Description = string.Empty;
        string _ProductionSchedule = string.Empty;
        string _Volume = string.Empty;
        string _VolumeFreq = string.Empty;
        int currentComplexityRating;
        bool _CanSaveTier = false;
        /// <summary>
        /// The complexity index that ComplexityTierChange and SendEmailFunctionality read as the
        /// tier before editing; a tier is derived from it through GetComplexityTier, as for the
        /// current index.
        /// </summary>
        public int _LoadedComplexity;

        #endregion

        #region Properties

        public static Workflow Current { get; set; }

        public static bool IsBeingOpened { get; set; }

        /// <summary>
        /// Like the other header texts, this goes through SetHeader, so assigning an equal value
        /// neither raises PropertyChanged nor marks the workflow changed.
        /// </summary>
        public string Name
        {
            get { return _Name; }
            set { SetHeader(ref _Name, value, nameof(Name)); }
        }

        public int HubId
        {
            get { return _HubId; }
            // CanSynchronize is derived from HubId, so bindings on it are told as well; unlike the
            // header texts, setting HubId does not set HasChanges.
            set
            {
                _HubId = value;
                OnPropertyChanged(nameof(HubId));
                OnPropertyChanged(nameof(CanSynchronize));
            }
        }

        /// <summary>
        /// Desynchronize sets -1, and a workflow not linked to the Hub keeps an id of 0 or less, so
        /// both give false here.
        /// </summary>
        public bool CanSynchronize => HubId > 0;

        public string FilePath
        {
            // Neither raises PropertyChanged nor sets HasChanges; Open sets it only for .hpac
            // files, and ChooseFilePath sets it from the Save As dialog.
            get { return _LocalFilePath; }
            set { _LocalFilePath = value; }
        }

        public string Description
        {
            get { return _Description; }
            set { SetHeader(ref _Description, value, nameof(Description)); }
        }

        public string ProductionSchedule
        {
            get { return _ProductionSchedule; }
            set { SetHeader(ref _ProductionSchedule, value, nameof(ProductionSchedule)); }
        }

        public string Volume
        {
            get { return _Volume; }
            set { SetHeader(ref _Volume, value, nameof(Volume)); }
        }

        public string VolumeFreq
        {
            get { return _VolumeFreq; }
            set { SetHeader(ref _VolumeFreq, value, nameof(VolumeFreq)); }
        }

        public ServiceReleases ServiceRelease
        {
            get { return _ServiceRelease; }
            set
            {
                // ComplexityIndex scales by the release, so a different release can move the
                // workflow to another tier; both derived values are announced with the release.
                if (_ServiceRelease == value) return;
                _ServiceRelease = value;
                HasChanges = true;
                OnPropertyChanged(nameof(ServiceRelease));
                OnPropertyChanged(nameof(ComplexityIndex));
                OnPropertyChanged(nameof(ComplexityTier));
            }
        }

        /// <summary>
        /// The top-level steps; sub-steps hang from each step's own WorkflowSteps, and
        /// ConvertToFunction removes a step from its parent's list or from this one.
        /// </summary>
        public List<WorkflowStep> WorkflowSteps { get; set; }

        public List<WorkflowStep> All => _All;

        public List<Function> Functions => _Functions;

        public List<Appendix> Appendices => _Appendices;

        public List<Attachment> Attachments => _Attachments;

        public List<VersionTracking> VersionTracking
        {
            get { return _VersionTracking; }
            set { _VersionTracking = value; }
        }

        /// <summary>
        /// CHANGE records that share a timestamp are grouped under one key, in the order Parse
        /// reads them.
        /// </summary>
        public Dictionary<DateTime, List<StepChange>> StepChanges => _StepChanges;

        public FlowDocument Document => _Document;

        public Editor Editor { get; set; }

        /// <summary>
        /// A change also leaves a change for TrackUndoableChange to record, and a change to a
        /// function is a change to the workflow that owns it.
        /// </summary>
        public bool HasChanges
        {
            get { return _HasChanges; }
            set
            {
                // Setting false clears only this flag; _HasUndoableChanges stays as it was.
                _HasChanges = value;
                if (value)
                {
                    _HasUndoableChanges = true;
                    if (this is Function function && function.Owner != null) function.Owner.HasChanges = true;
                }
                OnPropertyChanged(nameof(HasChanges));
            }
        }

        public bool IsReady { get; set; }

        public bool IsBound { get; set; }

        public bool IsLightMode
        {
            get { return _IsLightMode; }
            // Refresh re-colours the steps' keys and keyword runs for the mode.
            set { _IsLightMode = value; OnPropertyChanged(nameof(IsLightMode)); Refresh(); }
        }

        public FontDisplaySize FontDisplaySize
        {
            get { return _FontDisplaySize; }
            set { _FontDisplaySize = value; OnPropertyChanged(nameof(FontDisplaySize)); }
        }

        /// <summary>
        /// Counts the list behind All, not the top-level WorkflowSteps, so sub-steps count toward
        /// the complexity index.
        /// </summary>
        public int NumberOfSteps => _All.Count;

        /// <summary>
        /// The number of steps scaled by the service release: 100 steps give 100 for Pre2021 and
        /// 111 for Post2020.
        /// </summary>
        public int ComplexityIndex => (int)(NumberOfSteps * ServiceReleaseComplexityModifiers[ServiceRelease]);

        public string ComplexityTier => GetComplexityTier(ComplexityIndex);

        void SetHeader(ref string field, string value, string propertyName)
        {
            // Equal strings compare by value, so rewriting the same text is a no-op.
            if (field == value) return;
            field = value;
            HasChanges = true;
            OnPropertyChanged(propertyName);
        }

        #endregion

        #region Complexity

        /// <summary>
        /// Walks the limits until one is not exceeded: 25 gives Basic, 26 gives Simple, 100 gives
        /// Medium, 101 gives Difficult and 201 runs past all four limits to Custom; zero and
        /// negative indices give Basic.
        /// </summary>
        public string GetComplexityTier(int index)
        {
            int tier = 0;
            while (tier < ComplexityTierLimits.Length && index > ComplexityTierLimits[tier])
                tier++;
            return ComplexityTiers[tier];
        }

        /// <summary>
        /// Compares the tier at load time with the current one; a change is counted as that tier
        /// reached and shown to the user before the save goes on.
        /// </summary>
        public void ComplexityTierChange()
        {
            // string.GetHashCode is randomized per process on .NET Core, so the numeric id of
            // these EventIds differs between runs; the name stays the same.
            EventId eventId = new EventId("ComplexityTierChange".GetHashCode(), "ComplexityTierChange");
            Guid correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("Workflow: ComplexityTierChange initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                _OldTier = GetComplexityTier(_LoadedComplexity);
                _NewTier = ComplexityTier;
                // Same tier means the save can go on without a notice.
                _CanSaveTier = _OldTier == _NewTier;
                if (!_CanSaveTier)
                {
                    // The metric is found by name, e.g. "Medium" gives "MediumReached"; a tier
                    // with no matching MetricTypes member makes Enum.Parse throw, the catch only
                    // logs it, and the message box is not shown.
                    MetricsTracker.IncrementMetric(Enum.Parse<MetricTypes>(_NewTier + "Reached"));
                    MessageBox.Show(Application.Current.MainWindow, "Process Steps has changed from " + _OldTier + " to  " + _NewTier, "Tier Change", MessageBoxButton.OK, MessageBoxImage.Information);
                    // The change has been shown, so the save is allowed from here.
                    _CanSaveTier = true;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Workflow:An error occurred at ComplexityTierChange.{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// E-mails the Hub's workflow approvers when the tier differs from the one at load time.
        /// The SMTP settings are the TALTETRA:Smtp:* keys of the program's appSettings.
        /// </summary>
        public void SendEmailFunctionality()
        {
            EventId eventId = new EventId("SendEmailFunctionality".GetHashCode(), "SendEmailFunctionality");
            Guid correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("Workflow: SendEmailFunctionality initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                string oldTier = GetComplexityTier(_LoadedComplexity);
                // No mail is sent when the tier has not moved or nobody is signed in, since the
                // sender's details come from the signed-in user's row.
                if (oldTier == ComplexityTier || HubConnection.User == null)
                    return;

                // Blocks on the Hub query until it answers; the user id goes in as the @p0
                // parameter, not into the SQL text.
                List<Dictionary<string, string>> user = DataStore.PostAsync<List<Dictionary<string, string>>>(new PostBody() { Method = "select", SQL = "SELECT Name, EmailAddress, WorkPhone, Username FROM Users WITH (NOLOCK) WHERE Id=@p0;", SqlParams = new List<string> { HubConnection.User.Id.ToString() } }).GetAwaiter().GetResult();
                List<Dictionary<string, string>> approvers = DataStore.PostAsync<List<Dictionary<string, string>>>(new PostBody() { Method = "select", SQL = "SELECT EmailAddress FROM Users WITH (NOLOCK) WHERE CanApproveWorkflows=1 AND IsWithTALTETRA=1;", SqlParams = new List<string>() }).GetAwaiter().GetResult();
                // Without the sender's row there is no sender to name; an empty approver list gets
                // past this check and just sends nothing in the loop.
                if (user == null || user.Count == 0 || approvers == null)
                    return;
                // Blank addresses are dropped so no send is tried without a recipient.
                _EmailIds = approvers.Select(row => row["EmailAddress"]).Where(address => !string.IsNullOrWhiteSpace(address)).ToList();

                // Builds an in-memory configuration from the five appSettings keys,
                // "TALTETRA:Smtp:Host" through "TALTETRA:Smtp:Password"; a key missing from
                // appSettings goes in as null.
                IConfiguration smtp = new ConfigurationBuilder().AddInMemoryCollection(new[] { "Host", "Port", "Username", "Sender", "Password" }
                    .Select(key => "TALTETRA:Smtp:" + key)
                    .ToDictionary(key => key, key => System.Configuration.ConfigurationManager.AppSettings[key])).Build();
                EmailService emailService = new EmailService(smtp);
                // One message is built from the first user row and sent to each approver.
                ComplexityAlertEmail email = new ComplexityAlertEmail(user[0]["EmailAddress"], user[0]["Name"], "Process Steps has changed from " + oldTier + " to  " + ComplexityTier, user[0]["WorkPhone"], user[0]["Username"], Name);
                // The alert is sent off the UI thread and waited for, because the window closes
                // right after this returns.
                foreach (string emailId in _EmailIds)
                    Task.Run(() => emailService.SendEmail(emailId, email)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Workflow:An error occurred at SendEmailFunctionality.{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        #endregion

        #region Open

        /// <summary>
        /// A new workflow starts with a single empty step keyed "1", so the editor always has a
        /// step to type in.
        /// </summary>
        public static Workflow New()
        {
            Workflow workflow = new Workflow();
            ParseWorkflowStep("1", string.Empty, null, null, workflow);
            return workflow;
        }

        public static Workflow Open()
        {
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Filter = "All Files(*.hpac, *.hmw)|*.hpac;*.hmw|Capture Files(*.hpac)|*.hpac|HMW Files(*.hmw)|*.hmw",
                Title = "Open Capture File"
            };
            // Cancelling the dialog returns null, as a failed Open does.
            return dialog.ShowDialog() == true ? Open(dialog.FileName) : null;
        }

        /// <summary>
        /// Reads a .hpac, .hpac-auto or .hmw file. The function and appendix exports write the text
        /// uncompressed; compressed text is Base64, which has no '|'.
        /// </summary>
        public static Workflow Open(string path)
        {
            EventId eventId = new EventId("Open".GetHashCode(), "Open");
            Guid correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("Workflow: Open initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                // The whole file is read first; the '|' test below decides whether it must be
                // decompressed.
                string text = File.ReadAllText(path);
                Workflow workflow = Parse(text.Contains('|') ? text : text.Decompress(), true);
                // Parse gives null rather than throwing, so this turns it into an exception that
                // the catch below reports to the user.
                if (workflow == null)
                    throw new InvalidDataException("The file is not a Capture workflow.");
                // Only a file of the native type is saved over; other files are saved as a new one.
                if (path.EndsWith(".hpac", StringComparison.OrdinalIgnoreCase))
                    workflow.FilePath = path;
                // A ".hpac-auto" recovery copy ends in "-auto" and a ".hmw" in "hmw", so neither
                // is matched above, and FilePath is not set from the path.
                return workflow;
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Workflow:An error occurred at Open.{@eventId} {@correlationId}", eventId, correlationId);
                MessageBox.Show(Application.Current.MainWindow, $"Failed to open:\r\n\r\n{ex.Message}", "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
        }

        /// <summary>
        /// The reader of GenerateFileContent's text; embedded versions are read only when
        /// includeVersions is set. Returns null when the text can't be read.
        /// </summary>
        public static Workflow Parse(string text, bool includeVersions)
        {
            EventId eventId = new EventId("Parse".GetHashCode(), "Parse");
            Guid correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("Workflow: Parse initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                Workflow workflow = new Workflow();
                List<string> lines = SplitLines(text);
                string[] header = lines[0].Split('|');
                workflow._Name = header[0];
                workflow._HubId = int.Parse(header[1]);
                workflow.SetVersion(lines[1]);

                for (int i = 2; i < lines.Count; i++)
                {
                    string[] parts = lines[i].Split('|');
                    switch (parts[0])
                    {
                        // Blank lines, such as the empty line after a trailing newline, are
                        // skipped.
                        case "":
                            break;
                        case "DESCRIPTION":
                            // The field may itself contain '|', so every field after the tag is
                            // joined back together.
                            workflow._Description = string.Join("|", parts.Skip(1));
                            break;
                        case "SERVICERELEASE":
                            workflow._ServiceRelease = Enum.Parse<ServiceReleases>(parts[1]);
                            break;
                        case "PRODUCTIONSCHEDULE":
                            workflow._ProductionSchedule = string.Join("|", parts.Skip(1));
                            break;
                        case "VOLUME":
                            // A VOLUME record carries two fields: the volume and its frequency.
                            workflow._Volume = parts[1];
                            workflow._VolumeFreq = parts[2];
                            break;
                        case "IMPORTANT_NOTE":
                            // The first field is read first and the last one is parsed as a
                            // DateTime; the fields between are joined back as the text, so
                            // "IMPORTANT_NOTE|a|b|c|d" gives the text "b|c".
                            workflow._ImportantNotes.Add(new ImportantNote(parts[1], string.Join("|", parts.Skip(2).Take(parts.Length - 3)), DateTime.Parse(parts[parts.Length - 1])));
                            break;
                        case "BEGIN_VERSION":
                            // ReadBlock leaves i on the END_VERSION line, so the embedded
                            // version's own lines are never read as records of this workflow, even
                            // when the version is not kept.
                            string version = ReadBlock(lines, ref i, "END_VERSION|");
                            if (includeVersions)
                                workflow._VersionTracking.Add(NordeRia.Library.VersionTracking.Create(DateTime.Parse(parts[2]), parts[1], version, parts[3]));
                            break;
                        case "BEGIN_APPENDIX":
                            // Appendix and attachment blocks are skipped here and read afterwards
                            // from the whole text by ParseAppendices and ParseAttachments.
                            ReadBlock(lines, ref i, "END_APPENDIX|");
                            break;
                        case "BEGIN_ATTACHMENT":
                            ReadBlock(lines, ref i, "END_ATTACHMENT|");
                            break;
                        case "FUNCTION":
                            // The first FUNCTION line that names a function creates it; later
                            // lines with the same name add steps to it.
                            Function function = workflow._Functions.FirstOrDefault(f => f.Name == parts[1]);
                            if (function == null)
                            {
                                function = Function.Create(workflow);
                                function._Name = parts[1];
                                workflow._Functions.Add(function);
                            }
                            // Fields are name, key, then the text with any '|' joined back.
                            ParseWorkflowStep(parts[2], string.Join("|", parts.Skip(3)), null, null, function)?.WorkflowSteps.Clear();
                            break;
                        case "CHANGE":
                            // Record fields: timestamp, change type, step key, result, then the
                            // original step with any '|' joined back.
                            DateTime timestamp = DateTime.Parse(parts[1]);
                            if (!workflow._StepChanges.ContainsKey(timestamp))
                                workflow._StepChanges[timestamp] = new List<StepChange>();
                            workflow._StepChanges[timestamp].Add(new StepChange() { ChangeType = Enum.Parse<StepChangeType>(parts[2]), StepKey = parts[3], Result = parts[4], OriginalStep = string.Join("|", parts.Skip(5)) });
                            break;
                        default:
                            // The file holds every step, VERIFY branches included, so the branches
                            // ParseWorkflowStep adds to a VERIFY step are dropped again.
                            if (parts.Length == 4)
                                ParseWorkflowStep(parts[0], parts[1], parts[2], parts[3], workflow)?.WorkflowSteps.Clear();
                            else
                                ParseWorkflowStep(parts[0], string.Join("|", parts.Skip(1)), null, null, workflow)?.WorkflowSteps.Clear();
                            break;
                    }
                }

                // Runs after the record loop and over the whole text, skipping the blocks inside
                // embedded versions.
                foreach (Tuple<string, string> appendix in ParseAppendices(text))
                    workflow._Appendices.Add(new Appendix() { Owner = workflow, SubName = appendix.Item1, Document = appendix.Item2 });
                foreach (Tuple<string, string> attachment in ParseAttachments(text))
                    workflow._Attachments.Add(new Attachment() { FileName = attachment.Item1, FileData = string.IsNullOrEmpty(attachment.Item2) ? null : attachment.Item2 });

                return workflow;
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Workflow:An error occurred at Parse.{@eventId} {@correlationId}", eventId, correlationId);
                // Any parse error, such as a missing field or an END line that never comes, ends
                // here and gives null to the caller.
                return null;
            }
        }

        /// <summary>
        /// The sub-name and RTF document of each BEGIN_APPENDIX block outside the embedded versions.
        /// </summary>
        public static IEnumerable<Tuple<string, string>> ParseAppendices(string text)
        {
            return ParseBlocks(text, "APPENDIX");
        }

        /// <summary>
        /// The file name and Base64 data of each BEGIN_ATTACHMENT block outside the embedded versions.
        /// </summary>
        public static IEnumerable<Tuple<string, string>> ParseAttachments(string text)
        {
            return ParseBlocks(text, "ATTACHMENT");
        }

        /// <summary>
        /// The block's name is the last field of its BEGIN line, which is the sub-name in both
        /// appendix forms.
        /// </summary>
        static List<Tuple<string, string>> ParseBlocks(string text, string kind)
        {
            List<Tuple<string, string>> blocks = new List<Tuple<string, string>>();
            List<string> lines = SplitLines(text);
            for (int i = 0; i < lines.Count; i++)
            {
                string[] head = lines[i].Split('|');
                // Appendices and attachments inside a BEGIN_VERSION block belong to that version,
                // so the whole block is stepped over.
                if (head[0] == "BEGIN_VERSION")
                    ReadBlock(lines, ref i, "END_VERSION|");
                else if (head[0] == "BEGIN_" + kind)
                    blocks.Add(Tuple.Create(head[head.Length - 1], ReadBlock(lines, ref i, "END_" + kind + "|")));
            }
            return blocks;
        }

        static List<string> SplitLines(string text)
        {
            // CRLF is turned into LF before the split, so files with either line ending give the
            // same lines; a lone CR stays in the line.
            return text.Replace("\r\n", "\n").Split('\n').ToList();
        }

        /// <summary>
        /// Joins the lines after the BEGIN line at index i up to the END line, and leaves i on the
        /// END line. Each block was written with AppendLine, so this gives back the text written.
        /// </summary>
        static string ReadBlock(List<string> lines, ref int i, string end)
        {
            int start = i + 1;
            // When no END line follows, FindIndex gives -1, GetRange gets a negative count and
            // throws; Parse's catch then returns null.
            i = lines.FindIndex(start, line => line.StartsWith(end));
            // The lines are joined with Environment.NewLine, so the text comes back with the
            // platform's line ending even if the file used LF.
            return string.Join(Environment.NewLine, lines.GetRange(start, i - start));
        }

        /// <summary>
        /// "-" is the version written when none has been generated. A version "yy.MM.dd.NNN" also
        /// sets the date and counter that GenerateVersion goes on from.
        /// </summary>
        void SetVersion(string version)
        {
            // A blank or "-" version is stored as "0", which is too short for the date test below.
            _Version = string.IsNullOrWhiteSpace(version) || version == "-" ? "0" : version;
            DateTime date;
            // The eight characters before the separator must parse as yy.MM.dd and everything
            // after the ninth character as the counter, so a tail "007" gives 7; the separator
            // itself is not checked. If the date parses but the counter doesn't, TryParse leaves
            // lastSavedCount at 0 and the date is not taken.
            if (_Version.Length > 9 && DateTime.TryParseExact(_Version.Substring(0, 8), "yy.MM.dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date) && int.TryParse(_Version.Substring(9), out lastSavedCount))
                lastSavedDate = date;
        }

        #endregion

        #region Import

        public static Workflow ImportFromHMW()
        {
            OpenFileDialog dialog = new OpenFileDialog() { Filter = "HMW Files(*.hmw)|*.hmw", Title = "Import from HMW" };
            // Goes through Open, so the .hmw file is decompressed when needed and the workflow
            // gets no FilePath.
            return dialog.ShowDialog() == true ? Open(dialog.FileName) : null;
        }

        /// <summary>
        /// Reads back the text SaveTextFile writes.
        /// </summary>
        public static Workflow ImportFromTXT()
        {
            EventId eventId = new EventId("ImportFromTXT".GetHashCode(), "ImportFromTXT");
            Guid correlationId = Guid.NewGuid();
            OpenFileDialog dialog = new OpenFileDialog() { Filter = "Text Files(*.txt)|*.txt", Title = "Import from Text" };
            if (dialog.ShowDialog() != true)
                return null;
            // The text export is written uncompressed, so it goes to Parse as it is; exceptions
            // from reading the file are not caught here and reach the caller.
            Workflow workflow = Parse(File.ReadAllText(dialog.FileName), true);
            if (workflow == null)
            {
                AppLogger.Logger.Error("Workflow: {0} is not a Capture text export.{@eventId} {@correlationId}", dialog.FileName, eventId, correlationId);
                MessageBox.Show(Application.Current.MainWindow, "The file is not a Capture text export.", "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return workflow;
        }

        /// <summary>
        /// Builds the workflow from a Word document's steps and functions, as TorleVex does, and its appendices.
        /// </summary>
        public static Workflow ImportFromWord()
        {
            EventId eventId = new EventId("ImportFromWord".GetHashCode(), "ImportFromWord");
            Guid correlationId = Guid.NewGuid();
            OpenFileDialog dialog = new OpenFileDialog() { Filter = "Word Documents(*.docx)|*.docx", Title = "Import from Word" };
            if (dialog.ShowDialog() != true)
                return null;
            try
            {
                AppLogger.Logger.Information("Workflow: ImportFromWord initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                WordParseResult parseResult = WorkflowParser.ParseWordToDtos(dialog.FileName);
                Workflow workflow = new Workflow();
                // A document with no title is named after the file, without its extension.
                workflow._Name = string.IsNullOrWhiteSpace(parseResult.Title) ? Path.GetFileNameWithoutExtension(dialog.FileName) : parseResult.Title;
                workflow._Volume = parseResult.Volume ?? string.Empty;
                // A missing version goes in as null, which SetVersion stores as "0".
                workflow.SetVersion(parseResult.Version);
                foreach (StepDto step in parseResult.Steps)
                    ParseWorkflowStep(step.Key, step.Content, step.ReviewText, step.ReviewColor, workflow);
                foreach (KeyValuePair<string, List<StepDto>> f in parseResult.Functions)
                {
                    Function function = Function.Create(workflow);
                    function._Name = f.Key;
                    foreach (StepDto step in f.Value)
                        ParseWorkflowStep(step.Key, step.Content, step.ReviewText, step.ReviewColor, function);
                    workflow._Functions.Add(function);
                }
                // A heading is the appendix's full name, "Appendix A - title" or "Appendix A";
                // its paragraphs become the RTF document, as Parse adds the file's appendices.
                foreach (KeyValuePair<string, List<string>> a in parseResult.Appendices)
                    workflow._Appendices.Add(new Appendix() { Owner = workflow, SubName = a.Key.Contains(" - ") ? a.Key.Substring(a.Key.IndexOf(" - ") + 3) : string.Empty, Document = new System.Windows.Forms.RichTextBox() { Text = string.Join("\n", a.Value) }.Rtf });
                return workflow;
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Workflow:An error occurred at ImportFromWord.{@eventId} {@correlationId}", eventId, correlationId);
                MessageBox.Show(Application.Current.MainWindow, $"Failed to import:\r\n\r\n{ex.Message}", "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
        }

        #endregion

        #region Save

        /// <summary>
        /// Writes the content to a temporary file beside the path, then moves it over the path, so
        /// a failed write never leaves a half-written file.
        /// </summary>
        public void AtomicSave(string path, string content)
        {
            // A .tmp left by an earlier failed write is overwritten by WriteAllText.
            string tempPath = path + ".tmp";
            File.WriteAllText(tempPath, content);
            // Overwrite is on, so the move replaces the existing file in one step.
            File.Move(tempPath, path, true);
        }

        public bool SaveAs()
        {
            // Always asks for a path, even when the workflow has one; cancelling returns false and
            // nothing is written.
            return ChooseFilePath() && SaveLocally(false, false, "SaveAs");
        }

        bool ChooseFilePath()
        {
            // The dialog starts with the workflow's name as the file name.
            SaveFileDialog dialog = new SaveFileDialog() { DefaultExt = ".hpac", Filter = "Capture Files(*.hpac)|*.hpac", FileName = Name, Title = "Save As.." };
            if (dialog.ShowDialog() != true)
                return false;
            // An untitled workflow takes the chosen file's name, as an exported function does.
            if (Name == "Untitled")
                Name = Path.GetFileNameWithoutExtension(dialog.FileName);
            FilePath = dialog.FileName;
            return true;
        }

        /// <summary>
        /// The "AutoSave" caller writes the recovery copy; any other writes the workflow's file,
        /// asking for one first when it has none. saveFlag is set by callers that handle
        /// HasChanges themselves; closewindow closes the main window once saved. Returns false
        /// when no file is chosen or the save fails, which the user has been told.
        /// </summary>
        public bool SaveLocally(bool closewindow, bool saveFlag, string callingFn)
        {
            EventId eventId = new EventId("SaveLocally".GetHashCode(), "SaveLocally");
            Guid correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("Workflow: SaveLocally from {0} initialized successfully.{@eventId} {@correlationId}", callingFn, eventId, correlationId);
                if (callingFn == "AutoSave")
                {
                    // Returns true whether or not AutoSave wrote anything; a recovery copy never
                    // touches FilePath or HasChanges.
                    AutoSave();
                    return true;
                }
                // A workflow with no file gets a Save As dialog first; cancelling ends the save
                // with false.
                if (string.IsNullOrEmpty(FilePath) && !ChooseFilePath())
                    return false;
                // GenerateFileContent gives "" when it fails; the file is then kept as it was.
                string content = GenerateFileContent(0, true);
                if (string.IsNullOrEmpty(content))
                    throw new InvalidDataException("The workflow's content could not be generated.");
                // The file holds the compressed text, which Open tells apart by the lack of '|'.
                AtomicSave(FilePath, content.Compress());
                // Callers that pass saveFlag clear HasChanges themselves.
                if (!saveFlag)
                    HasChanges = false;
                MainWindow.Current.LoadLastSavetimeLabelVisibility();
                // The save prompt may come from the window's own Closing handler, where the
                // window can't be closed again, so it is closed once that handler has returned.
                if (closewindow)
                    MainWindow.Current.Dispatcher.BeginInvoke(new Action(MainWindow.Current.Close));
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Workflow:An error occurred at SaveLocally.{@eventId} {@correlationId}", eventId, correlationId);
                MessageBox.Show(Application.Current.MainWindow, $"Failed to save:\r\n\r\n{ex.Message}", "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Keeps one recovery copy per workflow in the auto-save folder while it has unsaved
        /// changes; RecoveryFiles lists it once this process has ended.
        /// </summary>
        void AutoSave()
        {
            // Skips when a write is already running, when Close has stopped the background work,
            // when there is nothing unsaved, or when no auto-save folder is set.
            if (_AutoSaveRunning || !_RunBackgroundWorker || !HasChanges || string.IsNullOrEmpty(_AutoSaveDirectoryPath))
                return;
            _AutoSaveRunning = true;
            try
            {
                // The name is made once and then reused, so each run overwrites the same recovery
                // copy.
                if (string.IsNullOrEmpty(_AutoSaveFileName))
                    GenerateAutoSaveName(Name);
                string path = Path.Combine(_AutoSaveDirectoryPath, _AutoSaveFileName);
                string content = GenerateFileContent(0, true);
                // An empty content writes nothing; the finally still clears the running flag.
                if (string.IsNullOrEmpty(content))
                    return;
                AtomicSave(path, content.Compress());
                // Listed once only, so Close deletes each copy once.
                if (!_AutoSavedFiles.Contains(path))
                    _AutoSavedFiles.Add(path);
            }
            finally
            {
                _AutoSaveRunning = false;
            }
        }

        /// <summary>
        /// Writes the header, steps and functions as text, which ImportFromTXT reads back.
        /// </summary>
        public void SaveTextFile()
        {
            EventId eventId = new EventId("SaveTextFile".GetHashCode(), "SaveTextFile");
            Guid correlationId = Guid.NewGuid();
            try
            {
                SaveFileDialog dialog = new SaveFileDialog() { DefaultExt = ".txt", Filter = "Text Files(*.txt)|*.txt", FileName = Name, Title = "Export to Text" };
                if (dialog.ShowDialog() == true)
                    File.WriteAllText(dialog.FileName, GenerateFileContent(0, false, true, true, false, true, false, true, false));
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Workflow:An error occurred at SaveTextFile.{@eventId} {@correlationId}", eventId, correlationId);
                MessageBox.Show(Application.Current.MainWindow, $"Failed to export:\r\n\r\n{ex.Message}", "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public void TrackChanges(bool on)
        {
            _TrackChanges = on;
        }

        /// <summary>
        /// Stops auto-saving and undo tracking, deletes this workflow's recovery copy and lets go
        /// of its editor.
        /// </summary>
        public void Close()
        {
            EventId eventId = new EventId("Close".GetHashCode(), "Close");
            Guid correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("Workflow: Close initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            // AutoSave checks this flag first, so no recovery copy is written after Close.
            _RunBackgroundWorker = false;
            foreach (string file in _AutoSavedFiles.Where(File.Exists))
                File.Delete(file);
            _AutoSavedFiles.Clear();
            // Event subscribers and the editor are let go so they are neither kept alive nor
            // called for a closed workflow.
            WorkflowStepAdded = null;
            Refreshed = null;
            Editor = null;
        }

        /// <summary>
        /// Deletes the recovery copies left by sessions that have ended.
        /// </summary>
        public void CleanUp()
        {
            EventId eventId = new EventId("CleanUp".GetHashCode(), "CleanUp");
            Guid correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("Workflow: CleanUp initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            // Unlike Close, this acts on the files of ended sessions, not on this workflow's own
            // copy.
            DisposeRecoveryFiles();
        }

        #endregion

        #region Export

        public void ExportToWord()
        {
            EventId eventId = new EventId("ExportToWord".GetHashCode(), "ExportToWord");
            Guid correlationId = Guid.NewGuid();
            try
            {
                SaveFileDialog dialog = new SaveFileDialog() { DefaultExt = ".docx", Filter = "Word Documents(*.docx)|*.docx", FileName = Name, Title = "Export to Word" };
                if (dialog.ShowDialog() != true)
                    return;
                using (WordprocessingDocument doc = WordprocessingDocument.Create(dialog.FileName, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
                {
                    MainDocumentPart main = doc.AddMainDocumentPart();
                    main.Document = new W.Document(new W.Body());
                    // Steps are written in the MiniHead/Numbered styles on list 1, which is what
                    // WorkflowParser reads back.
                    main.AddNewPart<StyleDefinitionsPart>().Styles = new W.Styles(
                        new W.Style(new W.StyleName() { Val = "MiniHead" }, new W.StyleRunProperties(new W.Bold())) { Type = W.StyleValues.Paragraph, StyleId = "MiniHead" },
                        new W.Style(new W.StyleName() { Val = "Numbered" }) { Type = W.StyleValues.Paragraph, StyleId = "Numbered" });
                    // Nine levels, 0 to 8; each level's text lists all numbers down to it, so
                    // level 2 gets "%1.%2.%3." and shows e.g. "1.2.1.". Left indent grows by 360
                    // twips per level (level 2 gives 1080), with a hanging indent of 360.
                    W.AbstractNum levels = new W.AbstractNum() { AbstractNumberId = 1 };
                    for (int level = 0; level < 9; level++)
                        levels.Append(new W.Level(
                            new W.StartNumberingValue() { Val = 1 },
                            new W.NumberingFormat() { Val = W.NumberFormatValues.Decimal },
                            new W.LevelText() { Val = string.Concat(Enumerable.Range(1, level + 1).Select(l => $"%{l}.")) },
                            new W.PreviousParagraphProperties(new W.Indentation() { Left = (360 * (level + 1)).ToString(), Hanging = "360" })) { LevelIndex = level });
                    // Numbering instance 1 points at abstract numbering 1; the steps' paragraphs
                    // refer to it as list 1.
                    main.AddNewPart<NumberingDefinitionsPart>().Numbering = new W.Numbering(levels, new W.NumberingInstance(new W.AbstractNumId() { Val = 1 }) { NumberID = 1 });

                    W.Paragraph title = new W.Paragraph();
                    // Font sizes in WordprocessingML are in half-points, so "32" is 16 pt.
                    title.Append(Name, new W.RunProperties(new W.Bold(), new W.FontSize() { Val = "32" }));
                    main.Document.Body.Append(title);
                    // The volume line is only written when there is a volume.
                    if (!string.IsNullOrWhiteSpace(Volume))
                        doc.AppendVolumeType($"Volume: {Volume} {VolumeFreq}");
                    if (ImportantNotes.Length > 0)
                        doc.AppendImportantNotes(ImportantNotes);
                    // Word 2013 and later: references become links to the step bookmarks.
                    doc.Append(WorkflowSteps, 15);
                    doc.AppendFunctions(Functions, 15);
                    doc.AppendAppendices(Appendices);
                    // The main part is saved before the using block disposes the package.
                    main.Document.Save();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Workflow:An error occurred at ExportToWord.{@eventId} {@correlationId}", eventId, correlationId);
                MessageBox.Show(Application.Current.MainWindow, $"Failed to export:\r\n\r\n{ex.Message}", "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes the steps and the functions' steps as plain text pages, indented by level and
        /// wrapped to the page width.
        /// </summary>
        public void ExportToPdf()
        {
            // Not wrapped in a try, so font, drawing and save errors reach the caller.
            SaveFileDialog dialog = new SaveFileDialog() { DefaultExt = ".pdf", Filter = "PDF Files(*.pdf)|*.pdf", FileName = Name, Title = "Export to PDF" };
            if (dialog.ShowDialog() != true)
                return;
            // Lets PDFsharp find Arial among the installed Windows fonts.
            GlobalFontSettings.UseWindowsFontsUnderWindows = true;
            const double margin = 50;
            XFont titleFont = new XFont("Arial", 16, XFontStyleEx.Bold);
            XFont font = new XFont("Arial", 10);
            PdfDocument pdf = new PdfDocument();
            pdf.Info.Title = Name;
            PdfPage page = null;
            XGraphics gfx = null;
            double y = 0;

            void WriteLine(string text, XFont lineFont, double indent)
            {
                // Wraps the text at spaces and draws it from margin plus indent, moving y down one
                // line height per drawn line.
                double lineHeight = lineFont.GetHeight();
                StringBuilder line = new StringBuilder();
                foreach (string word in text.Split(' '))
                {
                    // Checked before each word, so the first call, with no graphics yet, opens the
                    // first page, and a line that would cross the bottom margin starts a new page
                    // at the top margin.
                    if (gfx == null || y + lineHeight > page.Height.Point - margin)
                    {
                        // The graphics of the finished page are disposed before the next page gets
                        // its own.
                        gfx?.Dispose();
                        page = pdf.AddPage();
                        gfx = XGraphics.FromPdfPage(page);
                        y = margin;
                    }
                    // The line is drawn and started afresh when adding the next word would pass
                    // the width between margins less the indent; a single word wider than that is
                    // still drawn whole on its own line.
                    if (line.Length > 0 && gfx.MeasureString(line + " " + word, lineFont).Width > page.Width.Point - 2 * margin - indent)
                    {
                        gfx.DrawString(line.ToString(), lineFont, XBrushes.Black, margin + indent, y, XStringFormats.TopLeft);
                        y += lineHeight;
                        line.Clear();
                    }
                    line.Append(line.Length > 0 ? " " + word : word);
                }
                // An empty text splits into one empty word, so this draws a blank line, which is
                // how the gap before each function is made.
                gfx.DrawString(line.ToString(), lineFont, XBrushes.Black, margin + indent, y, XStringFormats.TopLeft);
                y += lineHeight;
            }

            WriteLine(Name, titleFont, 0);
            foreach (WorkflowStep step in All)
                WriteLine($"{step.Key}   {step.Text}", font, (step.Level - 1) * 20);
            foreach (Function function in Functions)
            {
                WriteLine(string.Empty, font, 0);
                WriteLine($"Function: {function.Name}", titleFont, 0);
                foreach (WorkflowStep step in function.All)
                    WriteLine($"{step.Key}   {step.Text}", font, (step.Level - 1) * 20);
            }
            // The title is always written first, so gfx exists here and holds the last page.
            gfx.Dispose();
            pdf.Save(dialog.FileName);
        }

        /// <summary>
        /// A copy of the steps with their keys, for printing; the functions and the appendices
        /// each start on a new page.
        /// </summary>
        public FlowDocument GeneratePrintDocument(bool includeFunctions, bool includeAppendices)
        {
            FlowDocument document = new FlowDocument();
            // The title uses a larger font size than the function and appendix headings.
            document.Blocks.Add(new Paragraph(new Run(Name) { FontSize = 25, FontWeight = FontWeights.Bold }));
            AddPrintSteps(document, All);
            if (includeFunctions)
                foreach (Function function in Functions)
                {
                    // BreakPageBefore starts each function on a new page when printed.
                    document.Blocks.Add(new Paragraph(new Run($"Function: {function.Name}") { FontSize = 20, FontWeight = FontWeights.Bold }) { BreakPageBefore = true });
                    AddPrintSteps(document, function.All);
                }
            if (includeAppendices)
                foreach (Appendix appendix in Appendices)
                {
                    document.Blocks.Add(new Paragraph(new Run(appendix.FullName) { FontSize = 20, FontWeight = FontWeights.Bold }) { BreakPageBefore = true });
                    // An appendix with no document still gets its heading.
                    if (string.IsNullOrEmpty(appendix.Document))
                        continue;
                    Section section = new Section();
                    document.Blocks.Add(section);
                    // The RTF text is turned into bytes and loaded into the empty section through
                    // a TextRange.
                    using (MemoryStream rtf = new MemoryStream(Encoding.ASCII.GetBytes(appendix.Document)))
                        new TextRange(section.ContentStart, section.ContentEnd).Load(rtf, DataFormats.Rtf);
                }
            return document;
        }

        static void AddPrintSteps(FlowDocument document, IEnumerable<WorkflowStep> steps)
        {
            foreach (WorkflowStep step in steps)
            {
                // The step's own paragraph stays in the editor; a block can have one parent only.
                Paragraph paragraph = step.Paragraph.Duplicate();
                Run key = new Run($"{step.Key}   ");
                // An empty step paragraph has no first inline to insert before, so the key is
                // simply added.
                if (paragraph.Inlines.FirstInline == null)
                    paragraph.Inlines.Add(key);
                else
                    paragraph.Inlines.InsertBefore(paragraph.Inlines.FirstInline, key);
                // Indents 20 units per level below the first, as the PDF export does.
                paragraph.Margin = new Thickness((step.Level - 1) * 20, 0, 0, 0);
                document.Blocks.Add(paragraph);
            }
        }

        #endregion

        #region Functions, Appendices and Attachments

        /// <summary>
        /// A new function with one empty step, or one made of the steps of a workflow read from a
        /// file. From the Functions menu a reference to it is typed at the caret.
        /// </summary>
        public Function AddFunction(Workflow Workflow = null, bool InsertReference = true)
        {
            Function function = Function.Create(this);
            // A new function starts with one empty step, like a new workflow.
            if (Workflow == null)
                ParseWorkflowStep("1", string.Empty, null, null, function);
            else
            {
                function._Name = Workflow.Name;
                // The steps of the read workflow, with their sub-steps, are moved under the
                // function; SetOwner points the whole subtree at it.
                foreach (WorkflowStep step in Workflow.WorkflowSteps)
                {
                    SetOwner(step, function);
                    function.WorkflowSteps.Add(step);
                }
                function.Refresh();
            }
            _Functions.Add(function);
            // Counted as a created function whether it is empty or filled from a workflow.
            MetricsTracker.IncrementMetric(MetricTypes.FunctionCreated);
            HasChanges = true;
            // A reference is typed only when asked for and when an editor has a step selected.
            if (InsertReference && Editor != null && SelectedStep != null)
                KeyWord.Reference.Insert(Editor, function.Name, false);
            return function;
        }

        static void SetOwner(WorkflowStep step, Workflow owner)
        {
            // Recurses through WorkflowSteps, so every step below the given one gets the same
            // owner.
            step.Workflow = owner;
            foreach (WorkflowStep child in step.WorkflowSteps)
                SetOwner(child, owner);
        }

        public bool RemoveFunction(Function Function)
        {
            // A function that isn't in the list, or a "No", returns false and changes nothing.
            if (!_Functions.Contains(Function) || MessageBox.Show(Application.Current.MainWindow, $"Remove '{Function.Name}'?", "Capture", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return false;
            _Functions.Remove(Function);
            HasChanges = true;
            return true;
        }

        /// <summary>
        /// Moves the selected step, with its sub-steps, into a new function.
        /// </summary>
        public Function ConvertToFunction()
        {
            WorkflowStep step = SelectedStep;
            // No reference is typed here; with no selected step, the new function keeps its empty
            // step and is returned as it is.
            Function function = AddFunction(null, false);
            if (step == null)
                return function;
            (step.Parent != null ? step.Parent.WorkflowSteps : WorkflowSteps).Remove(step);
            step.Parent = null;
            SetOwner(step, function);
            // Drops the empty step AddFunction gave the function, so the moved step is its only
            // top-level step.
            function.WorkflowSteps.Clear();
            function.WorkflowSteps.Add(step);
            function.Refresh();
            step.IsSelected = false;
            // The moved step now belongs to the function, so the workflow keeps no selection
            // pointing at it.
            _SelectedStep = null;
            // A workflow keeps at least one step to type in.
            if (WorkflowSteps.Count == 0)
                ParseWorkflowStep("1", string.Empty, null, null, this);
            // Both this workflow and its editor are refreshed once the move is done.
            Refresh();
            Editor?.Refresh(true, true);
            return function;
        }

        public Appendix AddAppendix()
        {
            Appendix appendix = new Appendix() { Owner = this };
            _Appendices.Add(appendix);
            // Counted and marked changed even though the new appendix is empty.
            MetricsTracker.IncrementMetric(MetricTypes.AppendixCreated);
            HasChanges = true;
            return appendix;
        }

        /// <summary>
        /// The appendices after the removed one move up a letter.
        /// </summary>
        public bool RemoveAppendix(Appendix Appendix)
        {
            if (!_Appendices.Contains(Appendix) || MessageBox.Show(Application.Current.MainWindow, $"Remove '{Appendix.FullName}'?", "Capture", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return false;
            // Nothing changes when the appendix isn't in the list or the user says No.
            _Appendices.Remove(Appendix);
            _Appendices.ForEach(appendix => appendix.Refresh());
            HasChanges = true;
            return true;
        }

        public void AddAttachment(Attachment Attachment)
        {
            // No duplicate check: the same attachment can be added twice.
            _Attachments.Add(Attachment);
            HasChanges = true;
        }

        public void RemoveAttachment(Attachment Attachment)
        {
            // HasChanges is set only when something was actually removed.
            if (_Attachments.Remove(Attachment))
                HasChanges = true;
        }

        #endregion

        #region Hub

        /// <summary>
        /// Links the workflow to a Hub workflow and saves a new version of it there.
        /// </summary>
        public async void SynchronizeAs(int hubWorkflowId, string comment)
        {
            EventId eventId = new EventId("SynchronizeAs".GetHashCode(), "SynchronizeAs");
            Guid correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("Workflow: SynchronizeAs initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                // HubId is set before anything else, so the link stays even when the upload fails.
                HubId = hubWorkflowId;
                // A new version is made before the upload, so the Hub gets this version.
                GenerateVersion();
                // With no editor this throws, and the catch only logs it; async void means callers
                // can't await or see errors.
                Editor.IsLoading = true;
                // A signed-out user is passed as -1.
                bool synchronized = await Synchronize(comment, HubConnection.User != null ? HubConnection.User.Id : -1);
                Editor.IsLoading = false;
                // Only a successful upload clears HasChanges; a failed one keeps the workflow
                // marked unsaved.
                if (synchronized)
                    HasChanges = false;
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Workflow:An error occurred at SynchronizeAs.{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// Logs the step changes since the last version, uploads the file with its versions and
        /// adds the version's CaptureDocuments row with the comments. Returns false when that
        /// fails, which the user has been told.
        /// </summary>
        public async Task<bool> Synchronize(string comments, int userId)
        {
            EventId eventId = new EventId("Synchronize".GetHashCode(), "Synchronize");
            Guid correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("Workflow: Synchronize {0} by user {1} initialized successfully.{@eventId} {@correlationId}", HubId, userId, eventId, correlationId);
                // Step changes are logged before the upload, so the uploaded file carries them.
                CreateStepChanges();
                await NordeRia.Library.Hub.Workflow.UploadToHub(this, true);
                NordeRia.Library.Hub.Workflow.InsertRecordForHub(this, comments, userId);
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Workflow:An error occurred at Synchronize.{@eventId} {@correlationId}", eventId, correlationId);
                MessageBox.Show(Application.Current.MainWindow, $"Failed to synchronize:\r\n\r\n{ex.Message}", "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
                // The failure is shown to the user and also passed to App.Report.
                App.Report(ex);
                return false;
            }
        }

        public void Desynchronize()
        {
            // -1 makes CanSynchronize false; HasChanges is set so the unlink is saved.
            HubId = -1;
            HasChanges = true;
        }

        #endregion
    }
}
