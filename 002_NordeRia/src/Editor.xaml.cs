/*
 * Hosts a workflow in a rich text editor: MainTxt shows the workflow's document, KeyTxt shows one
 * key run per step, and ReviewContainer holds each step's review control. Assigning the Workflow
 * property drives the whole load. It closes the previous workflow, attaches the new document and
 * its events, applies saved display settings, rebuilds steps and keys, sizes the page, binds
 * references and only then starts undo tracking. Workflow events for added steps and refreshes
 * call back into the key, review and complexity-blink updates. Two dispatcher timers run beside
 * this: a three-second width fit for unwrapped text and a 200 ms one-shot page sizing.
 */
using NordeRia.Library;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Tools = NordeRia.Library.Tools;

namespace NordeRia 
{
    public partial class Editor : UserControl
    {
        #region Variables

        public DateTime SessionStart = DateTime.MinValue;

        private SearchManager _SearchManager = new SearchManager();
        private bool _WordWrapping = false;
        private DispatcherTimer _timer;
        private Workflow _Workflow;
        private int seconds = 0;
        private StringBuilder literalBuffer = new StringBuilder();
        private string input = "";
        private string quotedText = "";
        private bool isInsideQuotes = false;
        public static string[] ReplaceTokens = new string[] { "|", "<", ">", "‘", "’", "“", "”", "[", "]", "{", "}", "«", "»" };
        private char typedChar;
        public string[] ActionWords = new string[] { "press", "type", "verify", "store", "scroll", "continue", "click", "execute", "report", "navigate" };
        public bool OpeningWorkflow = false;
        public bool AutocompleteEnabled = false;
        public int AutoCompletionMode = 0;
        public bool CompleteMatchAutoComplete = false;
        public string SuggestionAutoComplete = "";
        public string CurrentWordAutoComplete = "";
        public string ActualWordAutoComplete = "";
        private string ParentKey_Verify = "";
        private bool IsScrollToActive = false;
        private int conditionFlag = 0;
        private int valueFlag = 0;
        private int ContinueFlag = 0;
        private int ReportFlag = 0;
        private int ErrorMsgFlag = 0;
        private List<WorkflowStep> selectedSteps_copy;
        public List<string> ConsolidatedChangeList = new List<string>();
        private int SubVerifyCount = 0;

        private List<System.Windows.Documents.Inline> _ClipboardPartialSelection = null;
        private WorkflowStep _ClipboardStepNoChildren;
        private List<WorkflowStep> _ClipboardSteps;
        /// <summary>
        /// The combo box is positioned by SelectedIndex in the Workflow setter, so the order of
        /// this list decides which item matches a ServiceRelease value, not the Key numbers 1 and
        /// 2.
        /// </summary>
        private List<KeyValuePair<int, string>> _ServiceReleaseItems = new List<KeyValuePair<int, string>> { new KeyValuePair<int, string>(1, "2020 and Prior"), new KeyValuePair<int, string>(2, "2021") };
        private string _ClipboardRTF = string.Empty;
        private Guid _ClipboardId = Guid.Empty;
        private bool addingStep = false;
        private bool tabbing = false;

        public string InitialTier = string.Empty;
        public string productName;

        // Throttle resize logic
        private DispatcherTimer _resizeTimer = new DispatcherTimer() { Interval = new TimeSpan(0, 0, 0, 0, 200), IsEnabled = false };

        // Update the editor's width on a timer
        private DispatcherTimer EditorWidthResizeTimer = new DispatcherTimer();

        Configuration configuration;
        /// <summary>
        /// Holds the last value passed to ToggleComplexityBlinking, which compares against it so
        /// the animation starts or stops only when the state changes.
        /// </summary>
        private bool _IsBlinking = false;
        /// <summary>
        /// ToggleComplexityBlinking and SetComplexityBlinkingSpeed share this one animation object,
        /// so a speed change alters the same timeline that blinking started.
        /// </summary>
        DoubleAnimation _BlinkingAnimation = new DoubleAnimation();
        private bool movingToStep = false;
        private Rect startingRectangle;
        private Rect endingRectangle;
        private double startingTop;
        private double height;
        /// <summary>
        /// True while a workflow loads or the caret jumps to a newly added step, so page sizing
        /// waits until those sequences finish.
        /// </summary>
        private bool _BlockPageSizing = false;
        private bool _Pasting = false;
        private BackgroundWorker _WordWrapUpdater;
        private BackgroundWorker _PageWidthCalculator;
        private bool isWrapping;
        private bool _isHandlingSelectionChanged;
        private DispatcherTimer _wrapTimer;
        private double? lastScrollOffset = null; // Track last scroll position
        private bool autoScrolled = false;      // Detect automatic scrolling
        private bool isScrolling = false;       // Detect active scrolling
        private List<Tuple<string, Paragraph>> loadedParagraphs = new List<Tuple<string, Paragraph>>();
        private List<Tuple<string, Run>> loadedKeys = new List<Tuple<string, Run>>();
        private Span liveLiteralSpan;
        private bool isInsideSquareBrackets = false;
        private Span livesquareSpan;
        private StringBuilder squareBracketBuffer = new StringBuilder();
        private Storyboard _updateBlinkStoryboard;
        private List<WorkflowStep> renderedSteps = new List<WorkflowStep>();
        /// <summary>
        /// Marks spacer runs in the key column; RefreshKeys ignores inlines carrying this tag when
        /// deciding whether the column is up to date.
        /// </summary>
        private string _LineSpacerTag = "Key Line Spacer";
        private DateTime _WordWrapUpdateTime = DateTime.MinValue;
        private DateTime _PageWidthUpdateTime = DateTime.MinValue;

        // Conditional update page size
        private DateTime _lastPageSizeUpdate = DateTime.MinValue;
        private readonly TimeSpan _pageSizeUpdateThreshold = TimeSpan.FromMilliseconds(500);

        private DateTime _lastSelectionChange = DateTime.MinValue;
        private readonly TimeSpan _selectionChangeThreshold = TimeSpan.FromMilliseconds(500);

        private DateTime _LastKeyboardInput = DateTime.MinValue;

        private DateTime _lastBackspaceTime = DateTime.MinValue;

        private string[] _LoadingTips = new string[]
        {
            "Press Ctrl+Shift+F on workflows, functions, or appendices to search for text.",
            "Drag and drop steps by Ctrl+Clicking (or Ctrl+Shift+Clicking if columns are off) then dragging a step",
            "Select steps and hit Ctrl+E to copy steps into a well-formatted structure for emails!",
            "Ctrl+Up / Ctr+Down moves a step up or down",
            "Remove attachments, or recovered files by Ctrl+Clicking on the menu item",
            "Synchronize your workflows to Hub",
            "When complexity tiers get close to changing, it begins to flash rapidly",
            "Add important notes by hitting 📌",
            "To review, add step-level side notes, turn on the Review mode in the main menu",
            "All these tips and more are available in the Capture Help file",
            "You can resize the step numbers column. Double-click it to restore.",
            "Print directly from Capture to save paper.",
            "Right-click on the workflow's name in the window title bar to add more workflow details.",
            "You can track all the changes of a given workflow by viewing its history, or comparing it via another file."
        };

        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public Editor()
        {
            // Define a unique EventId for logging
            var eventId = new EventId("Editor".GetHashCode(), "Editor");
            // The same correlation id goes on every log line of this construction, so its start,
            // any error and its end can be matched in the log.
            var correlationId = Guid.NewGuid();

            AppLogger.Logger.Information(
                "Editor loaded successfully.{@eventId} {@correlationId}", eventId, correlationId);

            // InitializeComponent must run first, because it creates MainTxt, VersionTxt and the
            // other named elements that the following lines use.
            InitializeComponent();
            MainTxt.CommandBindings.Add(
                new CommandBinding(EditingCommands.Backspace, BackspaceCommandHandler, CanExecuteBackspace));
            // PreviewKeyUp marks the keys handled, and KeyUp shares its event args, so the key-up
            // shortcuts are joined for handled keys too.
            MainTxt.AddHandler(KeyUpEvent, new KeyEventHandler(MainTxtKeyUp), true);

            // The product name is read from the executing assembly's AssemblyTitle attribute.
            var assembly = Assembly.GetExecutingAssembly();
            var titleAttr = assembly.GetCustomAttribute<AssemblyTitleAttribute>();
            productName = titleAttr.Title;

            // Any exception in this block skips its remaining steps, is logged, and is passed to
            // App.Report except in the designer. The resize timer hookup after the block still
            // runs.
            try
            {
                // The width timer ticks every three seconds for the life of the control, and its
                // handler returns early while IsLoading is true.
                EditorWidthResizeTimer.Interval = new System.TimeSpan(0, 0, 0, 3, 0);
                EditorWidthResizeTimer.Tick += EditorWidthTimerTick;
                EditorWidthResizeTimer.Start();

                // The version label is taken from the ProdVersionNumber app setting.
                VersionTxt.Text = System.Configuration.ConfigurationManager.AppSettings["ProdVersionNumber"].ToString();

                // Assigning the property runs the full load sequence in the Workflow setter on a
                // fresh workflow, so the editor starts with a document.
                Workflow = Workflow.New();
                // The first step is updated, and HasChanges is then cleared again so this start-up
                // work does not count as an unsaved edit.
                Workflow.All.FirstOrDefault().Update();
                Workflow.HasChanges = false;

                this.LoadingScreen.Opacity = 1;
                this.IsLoading = false;

                // Autocomplete is switched only when the setting exists. "true" in any letter case
                // turns it on and any other value turns it off; with no setting,
                // ToggleAutoComplete is not called at all.
                if (AppSettings.HasSetting("AutoComplete"))
                {
                    string autocompleteEnabled = AppSettings.GetSetting("AutoComplete");
                    if (!string.IsNullOrEmpty(autocompleteEnabled) && autocompleteEnabled.Equals("true", StringComparison.InvariantCultureIgnoreCase))
                        ToggleAutoComplete(true);
                    else
                        ToggleAutoComplete(false);
                }

                ServiceReleaseComboBox.ItemsSource = _ServiceReleaseItems;

                MainTxt.PreviewTextInput += MainTxt_PreviewTextInput;
                MainTxt.PreviewKeyDown += MainTxt_PreviewKeyDown;

            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "An error occurred atConstructor.{@eventId} {@correlationId}", eventId, correlationId);

                if (!DesignerProperties.GetIsInDesignMode(this))
                    App.Report(ex);
            }

            // Each enable of _resizeTimer yields one page sizing 200 ms later, because the tick
            // handler disables the timer again.
            _resizeTimer.Tick += _resizeTimer_Tick;
            AppLogger.Logger.Information("Editor initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
        }
        #endregion

        /// <summary>
        /// Allows the backspace command to run
        /// </summary>
        private void CanExecuteBackspace(object sender, CanExecuteRoutedEventArgs e)
        {
            // Backspace is always allowed. Marking the query handled stops it from routing
            // further, so no other binding decides this.
            e.CanExecute = true;
            e.Handled = true;
        }

        /// <summary>
        /// Handles the backspace command
        /// </summary>
        private void BackspaceCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            // The deletion itself is left to HandleSafeBackspace, and marking the command handled
            // ends its routing afterwards.
            HandleSafeBackspace(MainTxt);
            e.Handled = true;
        }

        /// <summary>
        /// Method to execute _resizeTimer_Tick
        /// </summary>/// 
        private void _resizeTimer_Tick(object sender, EventArgs e)
        {
            // Disabling the timer first makes this DispatcherTimer a one-shot, so a single page
            // sizing follows each enable.
            _resizeTimer.IsEnabled = false;
            UndeferredPageSize();
        }
        /// <summary>
        /// Property to check if is complexity blinking
        /// </summary>
        public bool IsComplexityBlinking
        {
            get
            {
                // Reports the last value given to ToggleComplexityBlinking, not whether an
                // animation is currently running.
                return _IsBlinking;
            }
        }
        /// <summary>
        /// Method set complexity blinking
        /// </summary>
        public void ToggleComplexityBlinking(bool Toggle)
        {
            // Define a unique EventId for logging
            var eventId = new EventId("ToggleComplexityBlinking".GetHashCode(), "ToggleComplexityBlinking");
            var correlationId = Guid.NewGuid();

            AppLogger.Logger.Information(
                 "ToggleComplexityBlinking initiated.{@eventId} {@correlationId}", eventId, correlationId);
            // Only a change of state acts. Turning on while already blinking, or off while already
            // still, does nothing except store Toggle.
            if (Toggle && !_IsBlinking)
            {
                ComplexityTierDisplay.Opacity = 1;
                // Opacity fades from 1 to 0 over Duration and back again because AutoReverse is
                // set, so one full blink takes twice Duration, 2000 ms here. WPF ignores By when
                // From and To are both set.
                _BlinkingAnimation.From = 1;
                _BlinkingAnimation.To = 0;
                _BlinkingAnimation.By = 1;
                _BlinkingAnimation.IsAdditive = false;
                _BlinkingAnimation.IsCumulative = false;
                _BlinkingAnimation.Duration = TimeSpan.FromMilliseconds(1000);
                _BlinkingAnimation.AutoReverse = true;
                Timeline.SetDesiredFrameRate(_BlinkingAnimation, 20);
                _BlinkingAnimation.RepeatBehavior = RepeatBehavior.Forever;
                ComplexityTierDisplay.BeginAnimation(Image.OpacityProperty, _BlinkingAnimation);
            }
            else if(!Toggle && _IsBlinking)
            {

                // Setting the base opacity to 1 and removing the animation with null leaves the
                // tier image fully visible instead of frozen mid-fade.
                ComplexityTierDisplay.Opacity = 1;
                ComplexityTierDisplay.BeginAnimation(Image.OpacityProperty, null);
            }
            _IsBlinking = Toggle;
        }

        /// <summary>
        /// Method set complexity blinking speed
        /// </summary>
        public void SetComplexityBlinkingSpeed(int Milliseconds)
        {
            // Define a unique EventId for logging
            var eventId = new EventId("SetComplexityBlinkingSpeed".GetHashCode(), "SetComplexityBlinkingSpeed");
            var correlationId = Guid.NewGuid();

            AppLogger.Logger.Information(
                 "SetComplexityBlinkingSpeed initiated..{@eventId} {@correlationId}", eventId, correlationId);
            // Durations of 50 ms or less are ignored and the current speed stays. Calling
            // BeginAnimation again restarts the shared animation so the new Duration takes effect.
            if (Milliseconds > 50)
            {
                AppLogger.Logger.Information(
                 "Blinking Animation duration is >50..{@eventId} {@correlationId}", eventId, correlationId);

                _BlinkingAnimation.Duration = TimeSpan.FromMilliseconds(Milliseconds);
                ComplexityTierDisplay.BeginAnimation(Image.OpacityProperty, _BlinkingAnimation);
            }
        }

        /// <summary>
        /// Blinks the complexity tier while the complexity index is within five of the next tier,
        /// faster the closer it is: 200 ms a fade at one away, 1000 ms at five.
        /// </summary>
        private void UpdateComplexityBlinking()
        {
            int index = _Workflow.ComplexityIndex;
            string tier = _Workflow.GetComplexityTier(index);
            // Distances 1 to 5 are tried in order, and the first one whose tier differs is kept;
            // FirstOrDefault gives 0 when none does. For example, index 18 with a tier change at
            // 21 gives 3, so blinking turns on with 600 ms fades. With no change up to 23 it gives
            // 0 and blinking stops.
            int toNextTier = Enumerable.Range(1, 5).FirstOrDefault(distance => _Workflow.GetComplexityTier(index + distance) != tier);
            ToggleComplexityBlinking(toNextTier > 0);
            // Speed is set only when it differs, because SetComplexityBlinkingSpeed restarts the
            // animation. toNextTier * 200 is at least 200, which is above that method's 50 ms
            // floor.
            if (toNextTier > 0 && _BlinkingAnimation.Duration != TimeSpan.FromMilliseconds(toNextTier * 200))
                SetComplexityBlinkingSpeed(toNextTier * 200);
        }

        /// <summary>
        /// Moves to a newly added step and refreshes the side panels
        /// </summary>
        private void WorkflowStepAdded(object sender, WorkflowStepAddedArgs e)
        {
            // Define a unique EventId for logging
            var eventId = new EventId("WorkflowStepAdded".GetHashCode(), "WorkflowStepAdded");
            var correlationId = Guid.NewGuid();

            try
            {
                AppLogger.Logger.Information("WorkflowStepAdded initiated");

                // A new step's paragraph is not yet in the document; rebuilding it puts the
                // paragraph in its place and the caret in it.
                if (!MainTxt.Document.Blocks.Contains(_Workflow.SelectedStep.Paragraph))
                    Refresh(true, true, new List<WorkflowStep> { _Workflow.SelectedStep });
                // Page sizing is blocked while the caret moves to the new step's paragraph, and
                // the page is sized once below.
                _BlockPageSizing = true;
                // movingToStep is true only while the caret moves to the new step.
                movingToStep = true;
                Ext.MoveTo(MainTxt, _Workflow.SelectedStep.Paragraph);
                _BlockPageSizing = false;
                movingToStep = false;
                // The rebuild is forced, so the key column is refilled without the sequence
                // comparison.
                RefreshKeys(true);
                RefreshReview();
                // A new step can bring the complexity index near a tier change, so blinking is
                // recomputed.
                UpdateComplexityBlinking();
                if (!_BlockPageSizing)
                    DeferredUpdatePageSize();
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown to the code that raised the event.
                AppLogger.Logger.Error(ex, "Exception in WorkflowStepAdded.{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// Updates the editor's width to fit its content when words are not wrapped
        /// </summary>
        private void EditorWidthTimerTick(object sender, EventArgs e)
        {
            // Define a unique EventId for logging
            var eventId = new EventId("EditorWidthTimerTick".GetHashCode(), "EditorWidthTimerTick");
            var correlationId = Guid.NewGuid();

            try
            {
                AppLogger.Logger.Information("EditorWidthTimerTick initiated.{@eventId} {@correlationId}", eventId, correlationId);

                // Ticks are skipped while a workflow loads; the first tick after IsLoading clears
                // does the work.
                if (IsLoading)
                    return;

                // When the app was opened with a file, wrapping is turned on and then off once,
                // which leaves the NoWrap setting saved. Setting IsScrollToActive keeps this from
                // running on later ticks.
                if (!string.IsNullOrEmpty(App.OpenedViaFile) && !IsScrollToActive)
                {
                    AppSettings.SetSetting("TextWrapping", "Wrap", true);
                    ToggleTextWrapping(true);
                    IsScrollToActive = true;
                    AppSettings.SetSetting("TextWrapping", "NoWrap", true);
                    ToggleTextWrapping(false);
                }

                if (!_WordWrapping)
                {
                    // Without wrapping, the editor is as wide as the formatted text plus 100
                    // units; for example, text 640 wide gives 740. The width is assigned only when
                    // it changes, which avoids a needless layout pass.
                    double width = Ext.GetFormattedText(MainTxt.Document).WidthIncludingTrailingWhitespace + 100;
                    if (MainTxt.Width != width)
                        MainTxt.Width = width;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Exception at EditorWidthTimerTick.{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// Gets or sets the workflow (it's bindings should never break, please)
        /// </summary>
        public Workflow Workflow
        {
            get { return _Workflow; }
            set
            {// Define a unique EventId for logging
                var eventId = new EventId("Workflow".GetHashCode(), "Workflow");
                var correlationId = Guid.NewGuid();

                try
                {
                    // These flags hold for the whole load. IsLoading pauses the width timer's
                    // work, and _BlockPageSizing keeps page sizing off until the document is
                    // complete.
                    IsLoading = true;
                    OpeningWorkflow = true;
                    _BlockPageSizing = true;

                    // The previous workflow is closed first. Any exception while closing is
                    // logged, and loading continues with the new one.
                    if (_Workflow != null)
                    {
                        try
                        {
                            AppLogger.Logger.Information("Changing out workflows, let's close out the last one.{@eventId} {@correlationId}", eventId, correlationId);

                            _Workflow.Close();
                        }
                        catch (InvalidOperationException ex)
                        {
                            AppLogger.Logger.Error(ex, "Invalid operation while closing the previous workflow.{@eventId} {@correlationId}", eventId, correlationId);
                        }
                        catch (NullReferenceException ex)
                        {
                            AppLogger.Logger.Error(ex, "Null reference encountered while closing the previous workflow.{@eventId} {@correlationId}", eventId, correlationId);
                        }
                        catch (Exception ex)
                        {
                            AppLogger.Logger.Error(ex, "Unexpected error while closing the previous workflow.{@eventId} {@correlationId}", eventId, correlationId);
                        }
                    }
                    // A null value is replaced by a new workflow through a nested assignment,
                    // which performs the full load; this call then returns.
                    if (value == null)
                    {
                        AppLogger.Logger.Information("New workflow initiated.{@eventId} {@correlationId}", eventId, correlationId);
                        this.Workflow = Workflow.New();
                        return;
                    }

                    _Workflow = value;
                    // The editor shows the workflow's own FlowDocument, so edits in MainTxt change
                    // that document.
                    this.MainTxt.Document = _Workflow.Document;
                    this.MainTxt.IsDocumentEnabled = true;
                    // The ServiceRelease value is used as a position in _ServiceReleaseItems: 0
                    // selects the first item and 1 the second.
                    this.ServiceReleaseComboBox.SelectedIndex = (int)_Workflow.ServiceRelease;

                    // Undo and redo issued on the document go through CommandPreviewExecuted, and
                    // CommandBindingCanExecute decides whether they are available.
                    CommandBinding UndoMonitor = new CommandBinding(ApplicationCommands.Undo, CommandPreviewExecuted, CommandBindingCanExecute);
                    Workflow.Document.CommandBindings.Add(UndoMonitor);

                    CommandBinding RedoMonitor = new CommandBinding(ApplicationCommands.Redo, CommandPreviewExecuted, CommandBindingCanExecute);
                    Workflow.Document.CommandBindings.Add(RedoMonitor);

                    // From here on, added steps and workflow refreshes call back into this editor.
                    _Workflow.WorkflowStepAdded += WorkflowStepAdded;
                    _Workflow.Refreshed += WorkflowRefreshed;

                    RefreshKeys();
                    RefreshReview();
                    this.DataContext = _Workflow;
                    this.MainTxt.Focus();
                    // WorkflowChanged is raised only when it has subscribers.
                    if (WorkflowChanged != null)
                    {
                        WorkflowChanged(this, new EventArgs());
                    }
                    try
                    {
                        // "Dark" in any letter case calls ToggleLightDarkMode(false). Any other
                        // value, a missing setting or a read error calls it with true.
                        if (AppSettings.HasSetting("ColorMode"))
                        {
                            string LightDarkToggle = AppSettings.GetSetting("ColorMode");
                            if (!string.IsNullOrEmpty(LightDarkToggle) && LightDarkToggle.Equals("Dark", StringComparison.InvariantCultureIgnoreCase))
                                ToggleLightDarkMode(false);
                            else
                                ToggleLightDarkMode(true);
                        }
                        else ToggleLightDarkMode(true);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Logger.Error(ex, "An error occurred Workflow property.{@eventId} {@correlationId}", eventId, correlationId);

                        ToggleLightDarkMode(true);
                    }
                    try
                    {
                        if (AppSettings.HasSetting("FontSize"))
                        {
                            string FontSizeValue = AppSettings.GetSetting("FontSize");
                            FontDisplaySize FontDisplay;
                            // Enum.TryParse also accepts numeric text, so a saved "7" parses to an
                            // undefined size, reaches the default case and throws. The catch below
                            // then falls back to Medium, as empty, unparsable and missing settings
                            // do. A valid size goes to SetFontSize and then to its matching
                            // handler, called with null event args.
                            if (!string.IsNullOrEmpty(FontSizeValue) && Enum.TryParse(FontSizeValue, out FontDisplay))
                            {
                                SetFontSize(FontDisplay);
                                switch (FontDisplay)
                                {
                                    case FontDisplaySize.Small:
                                        FontSizeSmall(this, null);
                                        break;

                                    case FontDisplaySize.Medium:
                                        FontSizeMedium(this, null);
                                        break;

                                    case FontDisplaySize.Large:
                                        FontSizeLarge(this, null);
                                        break;

                                    case FontDisplaySize.XLarge:
                                        FontSizeXLarge(this, null);
                                        break;

                                    default:
                                        throw new Exception("Unhandled FontSized, #EE404");
                                }
                            }
                            else FontSizeMedium(this, null);
                        }
                        else
                            FontSizeMedium(this, null);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Logger.Error(ex, "An error occurred at Workflow property. {@eventId} {@correlationId}", eventId, correlationId);

                        FontSizeMedium(this, null);
                    }
                    try
                    {
                        // Wrapping is on only for a saved "Wrap" in any letter case. Any other
                        // value, or a missing or unreadable setting, leaves it off.
                        if (AppSettings.HasSetting("TextWrapping"))
                        {
                            string TextWrapping = AppSettings.GetSetting("TextWrapping");
                            if (!string.IsNullOrEmpty(TextWrapping) && TextWrapping.Equals("Wrap", StringComparison.InvariantCultureIgnoreCase))
                                ToggleTextWrapping(true);
                            else
                                ToggleTextWrapping(false);
                        }
                        else ToggleTextWrapping(false);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Logger.Error(ex, "An error occurred at  Workflow property.{@eventId} {@correlationId}", eventId, correlationId);

                        ToggleTextWrapping(false);
                    }
                    try
                    {
                        // Columns default the other way: they are on when the setting is missing
                        // or unreadable, and off for any saved value other than "Enabled".
                        if (AppSettings.HasSetting("ColumnsEnabled"))
                        {
                            string ColumnsEnabled = AppSettings.GetSetting("ColumnsEnabled");
                            if (!string.IsNullOrEmpty(ColumnsEnabled) && ColumnsEnabled.Equals("Enabled", StringComparison.InvariantCultureIgnoreCase))
                                ToggleColumns(true);
                            else
                                ToggleColumns(false);
                        }
                        else ToggleColumns(true);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Logger.Error(ex, "An error occurred at Workflow property.{@eventId} {@correlationId}", eventId, correlationId);

                        ToggleColumns(true);
                    }
                    // The toggles above refresh only when their state changes, so the steps and
                    // their keys are put into the document here, before the page is sized and
                    // references are bound.
                    _Workflow.Refresh();
                    Refresh(true, true, null);

                    _Workflow.Editor = this;
                    _Workflow._LoadedComplexity = _Workflow.ComplexityIndex;
                    // Only the bottom padding changes, to 150; the left, top and right sides keep
                    // their values.
                    this.MainTxt.Document.PagePadding = new Thickness(this.MainTxt.Document.PagePadding.Left, this.MainTxt.Document.PagePadding.Top, this.MainTxt.Document.PagePadding.Right, 150);
                    // The page is sized now, after the padding change, rather than through the 200
                    // ms timer.
                    this.UndeferredPageSize();
                    _Workflow.TrackChanges(true);
                    ProductionflowDescriptionTxt.Text = this.Workflow.ProductionSchedule;
                    this.WorkflowDescriptionTxt.Text = _Workflow.Description;
                    this.WorkflowVolumeTxt.Text = _Workflow.Volume;
                    this.CmbVolumeFreq.Text = _Workflow.VolumeFreq;

                    // The window title is refreshed only when a main window instance is set.
                    if (MainWindow.Current is not null)
                        MainWindow.Current.RefreshTitle();
                    _BlockPageSizing = false;

                    UseCaseTracker.Begin(_Workflow);
                    _Workflow.IsBound = true;
                    _Workflow.BindAllReferences();
                    // Undo tracking starts here, after all load-time changes: the state as
                    // loaded is the first snapshot, so opening leaves nothing to undo and the
                    // first edit can be undone.
                    _Workflow.TrackUndoableChange(0);
                    this.OpeningWorkflow = false;

                    NordeRia.Library.Workflow.Current = _Workflow;
                    // The caret colour follows the workflow's mode: dark grey in light mode, white
                    // in dark mode.
                    MainTxt.CaretBrush = Workflow.IsLightMode ? Tools.ToSolidColorBrush("#333333") : Tools.ToSolidColorBrush("#FFFFFF");
                    // HasChanges is cleared near the end, so everything done during the load
                    // leaves the workflow marked unchanged. Clearing IsLoading then lets the width
                    // timer resume its work.
                    _Workflow.HasChanges = false;
                    IsLoading = false;
                }
                catch (Exception ex)
                {
                    AppLogger.Logger.Error(ex, "An error occurred at Workflow property.{@eventId} {@correlationId}", eventId, correlationId);
                }
            }
        }

        /// <summary>
        /// Refreshed the workflow
        /// </summary>
        private void WorkflowRefreshed(object sender, EventArgs e)
        {
            // Define a unique EventId for logging
            var eventId = new EventId("WorkflowRefreshed".GetHashCode(), "WorkflowRefreshed");
            var correlationId = Guid.NewGuid();

            try
            {
                AppLogger.Logger.Information("WorkflowRefreshed Initiated..{@eventId} {@correlationId}", eventId, correlationId);

                // After any workflow refresh, the review panel is rebuilt, the current step is
                // updated and blinking is recomputed for the new complexity index.
                RefreshReview();
                UpdateCurrentStep();
                UpdateComplexityBlinking();

            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Exception at WorkflowRefreshed .{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// Rebuilds the key column from the steps' key runs, when forced or when the column no
        /// longer holds the steps' keys in order
        /// </summary>
        internal void RefreshKeys(bool Force = false)
        {
            var eventId = new EventId("RefreshKeys".GetHashCode(), "RefreshKeys");
            var correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("RefreshKeys initiated.{@eventId} {@correlationId}", eventId, correlationId);
                // Key runs are collected in step order, and steps without one are skipped. Run
                // does not override Equals, so the comparison below matches Run objects by
                // reference. For example, steps A, B, C against a column of A, spacer, B, C match
                // and nothing changes, while a column of A, C is rebuilt.
                List<Run> keyRuns = _Workflow.All.Where(step => step.KeyRun != null).Select(step => step.KeyRun).ToList();
                // Spacer runs belong to wrapping and are left out of the comparison.
                if (!Force && KeyTxt.Inlines.Where(inline => !_LineSpacerTag.Equals(inline.Tag)).SequenceEqual(keyRuns))
                    return;
                // Setting Text to empty clears every inline, spacers included, before the runs are
                // added back in order.
                KeyTxt.Text = string.Empty;
                foreach (Run keyRun in keyRuns)
                    KeyTxt.Inlines.Add(keyRun);
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Exception at RefreshKeys.{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// Refreshed the Review panel
        /// </summary>
        internal void RefreshReview()
        {
            // Define a unique EventId for logging
            var eventId = new EventId("RefreshReview".GetHashCode(), "RefreshReview");
            var correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("RefreshReview initiated.{@eventId} {@correlationId}", eventId, correlationId);

                // The panel is emptied and refilled in step order, so its controls follow the
                // workflow's current steps.
                ReviewContainer.Children.Clear();
                FontDisplaySize size = Workflow.FontDisplaySize;
                switch (size)
                {
                    case FontDisplaySize.Small:
                        break;
                    case FontDisplaySize.Medium:
                        break;
                    default:
                        break;
                }
                for (int i = 0; i < _Workflow.All.Count; i++)
                {
                    if (_Workflow.All[i].ReviewControl is not null)
                    {
                        // A WPF element can have only one logical parent, so a review control
                        // still in a StackPanel is removed from it before being added here. Only a
                        // parent whose exact type is StackPanel is detached.
                        if (_Workflow.All[i].ReviewControl.Parent is not null && _Workflow.All[i].ReviewControl.Parent.GetType().Equals(typeof(StackPanel)))
                            ((_Workflow.All[i].ReviewControl.Parent) as StackPanel).Children.Remove(_Workflow.All[i].ReviewControl);
                        ReviewContainer.Children.Add(_Workflow.All[i].ReviewControl);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Exception at RefreshReview.{@eventId} {@correlationId}", eventId, correlationId);
            }
        }
    }
}
