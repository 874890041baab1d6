/*
 * Builds the pipe-delimited text form of a workflow, and keeps the flattened step list, selection,
 * important notes and version string that this text draws on. GenerateFileContent may return a
 * cached string that is young enough; otherwise it calls Refresh, which rebuilds the depth-first
 * list _All, updates each step and re-applies the selection. It then writes header lines, notes,
 * and optionally embedded versions, steps, function steps, appendices, attachments and step
 * changes. GenerateVersion advances a per-day save counter, forms the version string and stores
 * freshly generated content as a new VersionTracking entry. Reference hyperlinks in the document
 * are collected and rebound through GetAllReferenceListeners and BindAllReferences, and most
 * methods log and swallow their errors.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace NordeRia.Library
{
	public partial class Workflow : INotifyPropertyChanged
	{
		/// <summary>
		/// Float factor for each service release: 1 for Pre2021, so a value stays as it is, and
		/// 1.11 for Post2020, so 100 becomes 111.
		/// </summary>
		public Dictionary<ServiceReleases, float> ServiceReleaseComplexityModifiers = new Dictionary<ServiceReleases, float>
		{
			{ ServiceReleases.Pre2021, 1f },
			{ ServiceReleases.Post2020, 1.11f }
		};

		public string _NewTier = string.Empty;
		public string _OldTier = string.Empty;
		/// <summary>
		/// Backing document; the constructor sets a very large page width on it and hooks its
		/// Loaded event.
		/// </summary>
		private FlowDocument _Document = new FlowDocument();
		private string _LocalFilePath = string.Empty;
		public string PreviousTempFile = string.Empty;
		private List<string> _AutoSavedFiles = new List<string>();
		private string _AutoSaveFileName = string.Empty;
		private bool _RunBackgroundWorker = true;
		List<string> _EmailIds = new List<string>();

        List<UndoHistory> _UndoStack = new List<UndoHistory>();

		/// <summary>
		/// New workflows start on Post2020, the release with the 1.11 factor above.
		/// </summary>
		ServiceReleases _ServiceRelease = ServiceReleases.Post2020;

        /// <summary>
        /// Time of the last full build; GenerateFileContent compares it to the requested cache age,
        /// and it starts at MinValue.
        /// </summary>
        DateTime _LastCache = DateTime.MinValue;
		/// <summary>
		/// Returns the saved-file text, one record per line with fields split by "|". The flags
		/// choose which sections are written and whether appendices use the Name and SubName header
		/// form. On any failure an empty string is returned.
		/// </summary>
		public string GenerateFileContent(int CachedAgeMilliseconds = 0, bool includeVersions = false, bool includeSteps = true, bool includeFunctions = true, bool includeAppendices = true, bool useAppendixReferences = true, bool includeAttachments = true, bool useAttachmentReferences = true, bool includeStepChanges = true)
		{
            Microsoft.Extensions.Logging.EventId eventId = new Microsoft.Extensions.Logging.EventId("GenerateFileContent".GetHashCode(), "GenerateFileContent");
            Guid correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("Workflow: GenerateFileContent initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);

                // The cache is used only when a positive age is asked for and a cached string
                // exists. For example, with an age of 500 and a build 300 ms ago, the cached text
                // is returned; the default of 0 always rebuilds.
                if (CachedAgeMilliseconds > 0 && !String.IsNullOrEmpty(_CachedDocument))
                {
                    DateTime now = DateTime.Now;
                    TimeSpan diff = now.Subtract(_LastCache);
                    if (diff.TotalMilliseconds <= CachedAgeMilliseconds)
                    {
                        App.Output("Grabbed Cache");
                        return _CachedDocument;
                    }
                }

                // The flattened list is rebuilt before the step loop reads _All, so the step order
                // and keys match the current tree.
                Refresh();

                StringBuilder sb = new StringBuilder();
                // Header line: Name|HubId|FilePath|editor version text, with the last field left
                // empty when no editor is attached.
                sb.AppendLine(string.Format("{0}|{1}|{2}|{3}", Name, HubId, FilePath, Editor != null ? Editor.VersionTxt.Text : string.Empty));
                // Version reads "-" until a version has been generated.
                sb.AppendLine(Version);
                sb.AppendLine(string.Format("DESCRIPTION|{0}", Description));
                sb.AppendLine(string.Format("SERVICERELEASE|{0}", ServiceRelease));
                sb.AppendLine(string.Format("PRODUCTIONSCHEDULE|{0}", ProductionSchedule));
                sb.AppendLine(string.Format("VOLUME|{0}|{1}", Volume, VolumeFreq));
                foreach (ImportantNote Note in ImportantNotes)
                    sb.AppendLine(string.Format("IMPORTANT_NOTE|{0}|{1}|{2}", Note.Creator, Note.Note.Replace("\n", "").Replace("\r", ""), Note.Timestamp.ToString()));
                if (includeVersions)
                    foreach (VersionTracking vt in VersionTracking)
                    {
                        // Each embedded version wraps its whole stored content between a
                        // BEGIN_VERSION line and an END_VERSION line that repeat its version and
                        // date.
                        sb.AppendLine(string.Format("BEGIN_VERSION|{0}|{1}|{2}", vt.Version, vt.CreationDate, vt.CaptureVersion));
                        sb.AppendLine(vt.UnparsedWorkflow);
                        sb.AppendLine(string.Format("END_VERSION|{0}|{1}", vt.Version, vt.CreationDate));
                    }
                if (includeSteps)
                    foreach (WorkflowStep step in _All)
                    {
                        StringBuilder Line = new StringBuilder();
                        // Each inline of the step's paragraph adds text by its kind; inlines that
                        // are not a Run, Hyperlink or Span add nothing.
                        foreach (var run in step.Paragraph.Inlines)
                        {
                            if (run is Run)
                            {
                                Run r = run as Run;
                                // A run tagged with a keyword name is written by that keyword,
                                // which is told whether the run is the first or last inline of the
                                // paragraph.
                                if (KeyWord.KeyWords.Any(kw => kw.Name.Equals(r.Tag)))
                                    Line.Append(KeyWord.KeyWords.FirstOrDefault(kw => kw.Name.Equals(r.Tag)).ToPlainText(r, step.Paragraph.Inlines.FirstInline == run, step.Paragraph.Inlines.LastInline == run).RemoveInvalidTokens());
                                else if (r.Tag != null && r.Tag.ToString() == "Encode")
                                {
                                    string decoded = r.Text;
                                    foreach (string token in Editor.ReplaceTokens)
                                    {
                                        decoded = decoded.Replace(token, "\\u" + ((int)token.FirstOrDefault()).ToString("X4"));
                                    }
                                    Line.Append(decoded.RemoveInvalidTokens());
                                }
                                // The grey rest of a pending autocomplete suggestion is not saved.
                                else if (!"Suggestion".Equals(r.Tag)) {
                                    Line.Append(r.Text.RemoveInvalidTokens());
                                }
                            }
                            else if (run is Hyperlink)
                            {
                                // Hyperlink runs with no Tag go through KeyWord.PlainText; tagged
                                // runs go through the first keyword whose name equals the tag.
                                Hyperlink h = run as Hyperlink;
                                foreach (var h_run in h.Inlines)
                                    if (h_run is Run)
                                    {
                                        if (((Run)h_run).Tag == null)
                                            Line.Append(KeyWord.PlainText.ToPlainText((Run)h_run, h.Inlines.FirstInline == (Run)h_run, h.Inlines.LastInline == (Run)h_run));
                                        else
                                            Line.Append(KeyWord.KeyWords.FirstOrDefault(kw => kw.Name.Equals(((Run)h_run).Tag)).ToPlainText((Run)h_run, h.Inlines.FirstInline == (Run)h_run, h.Inlines.LastInline == (Run)h_run));
                                    }
                                    else if (h_run is Span)
                                    {
                                        // For runs in a span nested inside the hyperlink, the
                                        // first and last checks are made against the hyperlink's
                                        // own inline list.
                                        foreach (Run h_link in (h_run as Span).Inlines.OfType<Run>())
                                            if (h_link.Tag == null)
                                                Line.Append(KeyWord.PlainText.ToPlainText(h_link, h.Inlines.FirstInline == h_link, h.Inlines.LastInline == h_link));
                                            else
                                                Line.Append(KeyWord.KeyWords.FirstOrDefault(kw => kw.Name.Equals(h_link.Tag)).ToPlainText(h_link, h.Inlines.FirstInline == h_link, h.Inlines.LastInline == h_link));
                                    }
                            }
                            else if (run is Span)
                            {
                                Span s = run as Span;
                                foreach (Run r in s.Inlines.OfType<Run>())
                                {
                                    if (r != null)
                                    {
                                        // Keywords without a name are skipped so that Equals is
                                        // never called on a null name; a run with no matching
                                        // keyword adds its raw text.
                                        KeyWord kw = KeyWord.KeyWords.FirstOrDefault(key => key.Name != null && key.Name.Equals(r.Tag));
                                        if (kw != null)
                                            Line.Append(kw.ToPlainText(r, s.Inlines.FirstInline == r, s.Inlines.LastInline == r).Replace("{}", "").Replace("}}", "}").Replace("<>", "").Replace(">>", ">"));
                                        else
                                            Line.Append(r.Text);
                                    }
                                }
                            }
                        }

                        // A step with a review is written as key|text|review text|color, with line
                        // breaks removed from the review; other steps are written as key|text.
                        if (step.ReviewControl != null && step.ReviewControl.WorkflowStepReview != null)
                        {
                            WorkflowStepReview review = step.ReviewControl.WorkflowStepReview;
                            sb.AppendLine(string.Format("{0}|{1}|{2}|{3}", step.Key, Line.ToString(), review.Text.Replace("\r", "").Replace("\n", ""), review.Color));
                        }
                        else sb.AppendLine(string.Format("{0}|{1}", step.Key, Line.ToString()));
                    }
                // Function steps are written as FUNCTION|function name|key|text. The format puts
                // argument {2} first to give that field order.
                if (includeFunctions)
                    foreach (Function function in Functions)
                        foreach (WorkflowStep step in function._All)
                        {
                            StringBuilder Line = new StringBuilder();
                            foreach (Inline _run in step.Paragraph.Inlines)
                            {
                                // Exact type checks are used here, so each inline goes to one
                                // branch only, and a Hyperlink is handled before the general Span
                                // branch.
                                if (_run.GetType().Equals(typeof(Run)))
                                {
                                    Run run = (Run)_run;
                                    if (KeyWord.KeyWords.Any(kw => kw.Name.Equals(run.Tag)))
                                        Line.Append(KeyWord.KeyWords.FirstOrDefault(kw => kw.Name.Equals(run.Tag)).ToPlainText(run, step.Paragraph.Inlines.FirstInline == run, step.Paragraph.Inlines.LastInline == run));
                                    // As in the step loop, token characters typed as text are
                                    // escaped and a pending suggestion is not saved.
                                    else if ("Encode".Equals(run.Tag))
                                        Line.Append(Editor.ReplaceTokens.Aggregate(run.Text, (text, token) => text.Replace(token, "\\u" + ((int)token.FirstOrDefault()).ToString("X4"))));
                                    else if (!"Suggestion".Equals(run.Tag))
                                        Line.Append(run.Text);
                                }
                                else if (_run.GetType().Equals(typeof(Hyperlink)))
                                {
                                    Hyperlink hyperlink = (Hyperlink)_run;
                                    // A hyperlink whose own Tag names a keyword is written whole
                                    // by that keyword's hyperlink overload.
                                    if (KeyWord.KeyWords.Any(kw => kw.Name.Equals(hyperlink.Tag)))
                                        Line.Append(KeyWord.KeyWords.FirstOrDefault(kw => kw.Name.Equals(hyperlink.Tag)).ToPlainText(hyperlink));
                                    else
                                    {
                                        // Otherwise, only the direct Run children of the hyperlink
                                        // are written; a keyword tag picks the keyword, and an
                                        // untagged run adds its raw text.
                                        foreach (Inline _hlink in hyperlink.Inlines)
                                            if (_hlink.GetType().Equals(typeof(Run)))
                                            {
                                                Run link = (Run)_hlink;
                                                if (KeyWord.KeyWords.Any(kw => kw.Name.Equals(link.Tag)))
                                                    Line.Append(KeyWord.KeyWords.FirstOrDefault(kw => kw.Name.Equals(link.Tag)).ToPlainText(link, hyperlink.Inlines.FirstInline == link, hyperlink.Inlines.LastInline == link));
                                                else
                                                    Line.Append(link.Text);
                                            }
                                    }
                                }
                                else if (_run is Span)
                                {
                                    // Other spans give their runs, as in the step loop; a line
                                    // break or any other inline is left out, as the step loop
                                    // leaves it out.
                                    foreach (Run r in ((Span)_run).Inlines.OfType<Run>())
                                    {
                                        KeyWord kw = KeyWord.KeyWords.FirstOrDefault(key => key.Name != null && key.Name.Equals(r.Tag));
                                        Line.Append(kw != null ? kw.ToPlainText(r, ((Span)_run).Inlines.FirstInline == r, ((Span)_run).Inlines.LastInline == r) : r.Text);
                                    }
                                }
                            }

                            // The step key and text come after the function name, so the parser
                            // must read FUNCTION lines in this field order.
                            sb.AppendLine(string.Format("FUNCTION|{2}|{0}|{1}", step.Key, Line.ToString(), function.Name));
                        }

                // Each appendix is written as a header line, its document text, then an end line.
                if (includeAppendices)
                {
                    List<VersionTracking> vtReversed = this.VersionTracking.AsEnumerable().Reverse().ToList();
                    foreach (Appendix appendix in Appendices)
                    {
                        // Without references, the header and end lines carry only the SubName.
                        if (!useAppendixReferences)
                        {
                            sb.AppendLine(string.Format("BEGIN_APPENDIX|{0}", appendix.SubName));
                            sb.AppendLine(appendix.Document);
                            sb.AppendLine(string.Format("END_APPENDIX|{0}", appendix.SubName));
                            continue;
                        }
                        string firstFoundVersion = string.Empty;
                        foreach (VersionTracking vt in vtReversed)
                        {
                            foreach (Tuple<string, string> parse in ParseAppendices(vt.UnparsedWorkflow))
                            {
                                string subName = parse.Item1;
                                string document = parse.Item2;
                                if ((!string.IsNullOrWhiteSpace(document) ? document.Replace("\r\n", "") : document) == (!string.IsNullOrWhiteSpace(appendix.Document) ? appendix.Document.Replace("\r\n", "") : appendix.Document) && subName == appendix.SubName)
                                {
                                    firstFoundVersion = vt.Version;
                                    break;
                                }
                            }
                            if (!string.IsNullOrWhiteSpace(firstFoundVersion)) break;
                        }
                        // With references, the header carries Name and SubName, and the end line
                        // carries Name.
                        sb.AppendLine(string.Format("BEGIN_APPENDIX|{0}|{1}", appendix.Name, appendix.SubName));
                        sb.AppendLine(appendix.Document);
                        sb.AppendLine(string.Format("END_APPENDIX|{0}", appendix.Name));

                    }
                }

                // Each attachment is written as BEGIN_ATTACHMENT|FileName, its FileData, then
                // END_ATTACHMENT|FileName.
                if (includeAttachments)
                {
                    List<VersionTracking> vtReversed = this.VersionTracking.AsEnumerable().Reverse().ToList();
                    foreach (Attachment attachment in Attachments)
                    {
                        if (!useAttachmentReferences)
                        {
                            sb.AppendLine(string.Format("BEGIN_ATTACHMENT|{0}", attachment.FileName));
                            sb.AppendLine(attachment.FileData);
                            sb.AppendLine(string.Format("END_ATTACHMENT|{0}", attachment.FileName));
                            continue;
                        }
                        string firstFoundVersion = string.Empty;
                        foreach (VersionTracking vt in vtReversed)
                        {
                            foreach (Tuple<string, string> parse in ParseAttachments(vt.UnparsedWorkflow))
                            {
                                string subName = parse.Item1;
                                string document = parse.Item2;
                                if ((!string.IsNullOrWhiteSpace(document) ? document.Replace("\r\n", "") : document) == (!string.IsNullOrWhiteSpace(attachment.FileData) ? attachment.FileData.Replace("\r\n", "") : attachment.FileData) && subName == attachment.FileName)
                                {
                                    firstFoundVersion = vt.Version;
                                    break;
                                }
                            }
                            if (!string.IsNullOrWhiteSpace(firstFoundVersion)) break;
                        }
                        sb.AppendLine(string.Format("BEGIN_ATTACHMENT|{0}", attachment.FileName));
                        sb.AppendLine(attachment.FileData);
                        sb.AppendLine(string.Format("END_ATTACHMENT|{0}", attachment.FileName));

                    }
                }
                // Each recorded change becomes CHANGE|entry timestamp|change type|step
                // key|result|original step. Line breaks in a non-blank result become spaces so
                // that the record stays on one line.
                if (includeStepChanges)
                {
                    foreach (var entry in StepChanges)
                        foreach (StepChange stepChange in entry.Value)
                        {
                            string line = string.Format("CHANGE|{0}|{1}|{2}|{3}|{4}", entry.Key, stepChange.ChangeType.ToString(), stepChange.StepKey, !string.IsNullOrWhiteSpace(stepChange.Result) ? stepChange.Result.Replace("\n", " ") : stepChange.Result, stepChange.OriginalStep);
                            sb.AppendLine(line);
                        }
                }

                // The result is stored with its build time so that later calls that pass a cache
                // age can reuse it.
                _CachedDocument = sb.ToString();
                _LastCache = DateTime.Now;
                return _CachedDocument;
            } catch (Exception ex)
            {
                // The cached text and its time are left as they were before the failed call.
                AppLogger.Logger.Error(ex, "Workflow:An error occurred at GenerateFileContent. {@eventId} {@correlationId}", eventId, correlationId);
                return string.Empty;
            }
		}

        List<VersionTracking> _VersionTracking = new List<VersionTracking>();

        /// <summary>
        /// A HubId of -1 marks a workflow not yet linked to a hub id, and it is written as -1 in
        /// the header line.
        /// </summary>
        private int _HubId = -1;

        string _TeamId = string.Empty;

        private string _Name = "Untitled";

        /// <summary>
        /// Rebuilds _All as a pre-order, depth-first walk of the step tree using an explicit stack.
        /// Steps are pushed in reverse so that they pop in their original order: top steps A
        /// (children A1, A2) and B give A, A1, A2, B.
        /// </summary>
        void GenerateFlattenedList(bool updateProperties = true)
        {
            Microsoft.Extensions.Logging.EventId eventId = new Microsoft.Extensions.Logging.EventId("GenerateFlattenedList".GetHashCode(), "GenerateFlattenedList");
            Guid correlationId = Guid.NewGuid();
            try
            {
                // A new list is assigned before the walk, so a failure partway through leaves _All
                // holding only the steps reached so far.
                _All = new List<WorkflowStep>();

                var reversedList = new List<WorkflowStep>(WorkflowSteps);
                reversedList.Reverse();

                var stack = new Stack<WorkflowStep>(reversedList);

                while (stack.Count > 0)
                {
                    var current = stack.Pop();
                    _All.Add(current);

                    var reversedWorkflowSteps = new List<WorkflowStep>(current.WorkflowSteps);
                    reversedWorkflowSteps.Reverse();

                    foreach (var childStep in reversedWorkflowSteps)
                    {
                        stack.Push(childStep);
                    }

                    // Each step raises a change of Key as it is reached, so displays bound to Key
                    // read it again.
                    if (updateProperties) current.OnPropertyChanged("Key");
                }
                if (updateProperties)
                {   
                    // These workflow-level notifications are raised once, after the whole list is
                    // built.
                    OnPropertyChanged("ComplexityTier");
                    OnPropertyChanged("ComplexityIndex");
                    OnPropertyChanged("NumberOfSteps");
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Workflow:An error occurred at GenerateFlattenedList.{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        FontDisplaySize _FontDisplaySize = FontDisplaySize.Medium;

        bool _IsLightMode = true;

		List<Function> _Functions = new List<Function>();

        List<Appendix> _Appendices = new List<Appendix>();
        List<Attachment> _Attachments = new List<Attachment>();

        Dictionary<DateTime, List<StepChange>> _StepChanges = new Dictionary<DateTime, List<StepChange>>();

        /// <summary>
        /// Setting null is ignored and keeps the current selection. Otherwise the previous step is
        /// deselected before the new one is flagged, so through this setter only one step holds
        /// IsSelected; setting the same step again leaves it selected.
        /// </summary>
        public WorkflowStep SelectedStep
        {
            set
            {
                if (value == null)
                {
                    return;
                }
                if (_SelectedStep != null)
                {
                    _SelectedStep.IsSelected = false;
                }
                _SelectedStep = value;
                _SelectedStep.IsSelected = true;
            }
            get
            {
                return _SelectedStep;
            }
        }

		/// <summary>
		/// Null is ignored, so the copied step cannot be cleared through this setter.
		/// </summary>
		public WorkflowStep CopiedStep
        {
            set
            {
                if (value == null)
                {
                    return;
                }

                _CopiedStep = value;
            }
            get
            {
                return _CopiedStep;
            }
        }

        bool useCache = true;

		string notifiedOfApproachingTier = "";

		#region Important Notes

		List<ImportantNote> _ImportantNotes = new List<ImportantNote>();

        /// <summary>
        /// Returns a new array sorted newest first on each read; adding or removing notes goes
        /// through the methods below.
        /// </summary>
        public ImportantNote[] ImportantNotes
        {
            get
            {
                return _ImportantNotes.OrderByDescending(t => t.Timestamp).ToArray();
            }
        }

        /// <summary>
        /// Creates the note from the given text and marks the workflow as changed.
        /// </summary>
        public void AddImportantNote(string Note)
		{
			_ImportantNotes.Add(ImportantNote.Create(Note));
			HasChanges = true;
		}

		/// <summary>
		/// The workflow is marked as changed only when the note was actually in the list.
		/// </summary>
		public void RemoveImportantNote(ImportantNote Note)
		{
			if (_ImportantNotes.Contains(Note))
			{
				_ImportantNotes.Remove(Note);
				HasChanges = true;
			}
		}

		#endregion

		#region Version

		private string _Version = "0";

		/// <summary>
		/// The internal "0" marks a workflow that has never been versioned and is shown as "-".
		/// </summary>
		public string Version
        {
			get
            {
                return _Version.Equals("0") ? "-" : _Version;
            }
        }

			private object TrackChangesLocking = new object();

		IEnumerable<string> LastStepsForUndo = new List<string>();
		/// <summary>
		/// A save on the same calendar day as the last one increments the counter; the first save
		/// on a new day resets it to 0. The version becomes yy.MM.dd plus a three-digit counter, so
		/// a third save that day ends in ".002".
		/// </summary>
		void GenerateVersion()
		{
            if (DateTime.Now.Date == lastSavedDate.Date)
                lastSavedCount++;
            else
            {
                lastSavedDate = DateTime.Now;
                lastSavedCount = 0;
            }
            // If this is still shown as the year 0001 ish
            if(lastSavedDate.Date.Year == 1)
            {
                lastSavedDate = DateTime.Now;
            }
            _Version = lastSavedDate.ToString("yy.MM.dd") + "." + lastSavedCount.ToString("000");

            // The content is generated with default options: no embedded versions, and references
            // in use. It is stored with the editor's version text, so an editor must be attached
            // here.
            string content = GenerateFileContent();
            VersionTracking vt = NordeRia.Library.VersionTracking.Create(lastSavedDate, Version, content, Editor.VersionTxt.Text);
            VersionTracking.Add(vt);

            // The versions menu and the Version notification follow the new entry, so both see it.
            MainWindow.Current.RefreshVersionsMenu();
            OnPropertyChanged("Version");
            Thread.Sleep(1000);
        }

		/// <summary>
		/// Rebuilds the version string from the stored date and counter without incrementing the
		/// counter or adding a tracking entry.
		/// </summary>
		private void DisplayVersion()
		{
			
			if (lastSavedDate.Date.Year == 1)
			{
				lastSavedDate = DateTime.Now.Date;
			}
			_Version = lastSavedDate.ToString("yy.MM.dd") + "." + lastSavedCount.ToString("000");
		}

		#endregion

		/// <summary>
		/// Starts with an empty step list; the very wide page width keeps lines from wrapping at
		/// the window width.
		/// </summary>
		public Workflow()
		{
			Microsoft.Extensions.Logging.EventId eventId = new Microsoft.Extensions.Logging.EventId("Workflow".GetHashCode(), "Workflow");
			Guid correlationId = Guid.NewGuid();
			AppLogger.Logger.Information("Workflow loaded successfully.{@eventId} {@correlationId}", eventId, correlationId);
			WorkflowSteps = new List<WorkflowStep>();
			Document.PageWidth = 100000;
            // The starting complexity rating is taken while the step list is still empty.
            currentComplexityRating = ComplexityIndex;
			Document.Loaded += DocumentLoaded;
		}

		/// <summary>
		/// Once the document has loaded, the changes flag is cleared and IsReady is set, so edits
		/// made during loading do not count as unsaved changes.
		/// </summary>
		void DocumentLoaded(object sender, RoutedEventArgs e)
		{
			HasChanges = false;
			IsReady = true;
			if (Editor != null)
				Editor.UpdateLayout();
		}

		/// <summary>
		/// Marks the workflow as changed, then creates the step through WorkflowStep.Create with
		/// this workflow as owner.
		/// </summary>
		public WorkflowStep AddWorkflowStep()
		{
			HasChanges = true;
			return WorkflowStep.Create(this);
		}

		/// <summary>
		/// Parses the last dot-separated part of a key: "2.3.5" gives 5, "7" gives 7, and "2.x"
		/// gives -1.
		/// </summary>
		private int GetStepIndex(string key)
		{
			int index = -1;
			if (int.TryParse(key.Contains(".") ? key.Substring(key.LastIndexOf(".") + 1) : key, out index))
			{
				return index;
			}
			else return -1;
		}

		private void OnRefresh()
		{
			Refreshed?.Invoke(this, new EventArgs());
		}

        /// <summary>
        /// The flattened list of the previously selected step is rebuilt before the selection
        /// moves. The new step is then selected and focused, and the WorkflowStepAdded event is
        /// raised last.
        /// </summary>
        internal void OnAddWorkflowStep(WorkflowStep WorkflowStep)
        {
            WorkflowStep ws = SelectedStep;
            if (ws != null) ws.GenerateFlattenedList();
            SelectedStep = WorkflowStep;
            SelectedStep.Paragraph.Focus();
            if (WorkflowStepAdded != null)
                WorkflowStepAdded(this, new WorkflowStepAddedArgs(WorkflowStep));
        }
        

		/// <summary>
		/// Order matters: the list is flattened first so that All is current, then each step is
		/// updated, the selection is re-applied, and Refreshed is raised last.
		/// </summary>
		internal void Refresh()
		{
            Microsoft.Extensions.Logging.EventId eventId = new Microsoft.Extensions.Logging.EventId("Refresh".GetHashCode(), "Refresh");
            Guid correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("Workflow: Refresh() initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            App.Output("Refreshed");

            try
			{
				GenerateFlattenedList(true);
				AppLogger.Logger.Information("Completed Working on Generated Flattened List {@eventId} {@correlationId}", eventId, correlationId);

				foreach (WorkflowStep step in All)
					step.Update();

				// Assigning the current value runs the setter again, so the selected step is
				// flagged again; a null selection is skipped.
				SelectedStep = SelectedStep;

                OnRefresh();
            }
            catch (Exception ex)
            {
                // Log the exception
                AppLogger.Logger.Error(ex, "Workflow:An error occurred at Refresh().{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

		/// <summary>
		/// Scans only top-level Paragraph blocks and the Hyperlink inlines directly inside them
		/// whose Tag is exactly a ReferenceStepListener. On error, an empty list is returned.
		/// </summary>
		public List<ReferenceStepListener> GetAllReferenceListeners()
        {
            Microsoft.Extensions.Logging.EventId eventId = new Microsoft.Extensions.Logging.EventId("GetAllReferenceListeners".GetHashCode(), "GetAllReferenceListeners");
            Guid correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("Workflow: GetAllReferenceListeners initialized successfully. {@eventId} {@correlationId}", eventId, correlationId);
                List<ReferenceStepListener> referencedListeners = new List<ReferenceStepListener>();
                foreach (Block block in Document.Blocks)
                    if (block.GetType().Equals(typeof(Paragraph)))
                        foreach (Inline inline in ((Paragraph)block).Inlines)
                        {
                            if (inline.GetType().Equals(typeof(Hyperlink))) // include hyperlinks as potential
                                if (((Hyperlink)inline).Tag != null)
                                {
                                    if(((Hyperlink)inline).Tag.GetType().Equals(typeof(ReferenceStepListener)))
                                    {
                                        Hyperlink hyperlink = (Hyperlink)inline;
                                        ReferenceStepListener listener = hyperlink.Tag as ReferenceStepListener;
                                        referencedListeners.Add(listener);
                                    }
                                }
                        }
                return referencedListeners;
            } catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Workflow:An error occurred at GetAllReferenceListeners(). {@eventId} {@correlationId}", eventId, correlationId);
                return new List<ReferenceStepListener>();
            }
        }

        /// <summary>
        /// Binds each listener in turn; an exception stops the remaining bindings and is only
        /// logged.
        /// </summary>
        public void BindAllReferences()
        {
            Microsoft.Extensions.Logging.EventId eventId = new Microsoft.Extensions.Logging.EventId("BindAllReferences".GetHashCode(), "BindAllReferences");
            Guid correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("Workflow: BindAllReferences initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                foreach (ReferenceStepListener listener in GetAllReferenceListeners())
                    listener.BindReferences();
            } catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Workflow:An error occurred at BindAllReferences() {@eventId} {@correlationId}", eventId, correlationId);
            }
        }
    }
}
