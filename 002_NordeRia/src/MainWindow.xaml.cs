/*
 * Code-behind for the main window. It sends title-bar and menu clicks to the workflow editor and
 * puts a licence check in front of the open, new and save actions; that check reads the key and
 * its dates from the app settings. Opening and saving go through OpenMethod, which chooses by its
 * VELTAVEX mode between a Hub file dialogue, a Hub save and a local open. When Hub sign-in fails,
 * OpenMethod shows an inline sign-in panel and replays the clicked menu item once sign-in
 * succeeds. A single DispatcherTimer field holds the repeating local auto-save timer and, later,
 * the three-second sync-message timer. WorkflowChanged closes the child editor windows, rebinds
 * the title-bar controls to the current workflow and rebuilds the menus.
 */
using NordeRia.Library;
using NordeRia.Library.Hub;
using NordeRia.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using EventId = Microsoft.Extensions.Logging.EventId;
using MessageBox = System.Windows.MessageBox;

namespace NordeRia
{
    /// <summary>
    /// Main UI Window
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The main window of this process.
        /// </summary>
        public static MainWindow Current { get; private set; }

        /// <summary>
        /// Open appendix editor windows; WorkflowChanged closes each one when the workflow changes.
        /// </summary>
        private List<AppendixEditor> _AppendixEditorWindows = new List<AppendixEditor>();
        /// <summary>
        /// Open function editor windows; WorkflowChanged closes these as well.
        /// </summary>
        private List<FunctionEditor> _FunctionEditorWindows = new List<FunctionEditor>();
        /// <summary>
        /// Open compare windows, exposed read-only through CompareViewWindows.
        /// </summary>
        private List<CompareView> _CompareViewWindows = new List<CompareView>();

        /// <summary>
        /// AsReadOnly wraps the list rather than copying it, so callers see windows added or
        /// removed later but cannot change the list themselves; each get returns a new wrapper.
        /// </summary>
        public IEnumerable<AppendixEditor> AppendixEditorWindows => _AppendixEditorWindows.AsReadOnly();
        public IEnumerable<FunctionEditor> FunctionEditorWindows => _FunctionEditorWindows.AsReadOnly();
        public IEnumerable<CompareView> CompareViewWindows => _CompareViewWindows.AsReadOnly();

        /// <summary>
        /// Single-instance child windows; WorkflowChanged closes the change-tracking window and the
        /// file dialogue when these fields are set.
        /// </summary>
        private ChangeTrackingWindow _ChangeTrackingWindow;
        private HelpWindow _HelpWindow;
        private CaptureWindow _CaptureWindow;
        /// <summary>
        /// Set by the Hub open route in OpenMethod from FileDialogue.ShowData.
        /// </summary>
        private FileDialogue _FileDialogue;
        private Configuration _ConfigurationWindow;
        /// <summary>
        /// Created anew on each OpenMethod call; the Hub save paths read its rbWhenSave and
        /// rbAlways buttons to decide whether to run a complexity-tier change.
        /// </summary>
        private Configuration configuration;

        /// <summary>
        /// Shared by the auto-save and sync-message timers: LoadAutoSaveOption,
        /// LoadDefaultAutoSaveOption and SynchToHubPopupValidation each replace the reference with
        /// a new timer.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// Auto-save interval in seconds, set by StartAutoRefresh.
        /// </summary>
        private int seconds;

        /// <summary>
        /// Header of the menu item that last reached OpenMethod's Hub path; it is passed to
        /// HubConnection.Authenticate on both the open attempt and the sign-in attempt.
        /// </summary>
        private string _AuthMenuHeader;
        /// <summary>
        /// The menu item whose job waits for the Hub sign-in.
        /// </summary>
        private MenuItem _SignInRequestedBy;

        // Snip state: the press and current points of the drag, and the surface the outline is drawn on.
        private bool mouseTracking;
        private int origX, origY, lastX, lastY;
        private System.Drawing.Graphics g;

        // Licensing is on in the program as it ships.
        private readonly bool _UseLicensing = true;

        /// <summary>
        /// Win32 MoveWindow, used to place and size the maximised window by the screen's working
        /// area in device pixels.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

        public MainWindow()
        {
            // Set before InitializeComponent, so code that runs while the XAML loads can already
            // reach this window through Current.
            Current = this;
            InitializeComponent();

            // The editor made its first workflow while the window was being read, before its
            // WorkflowChanged was wired, so the bindings, menus and title are set up here.
            WorkflowChanged(Editor, EventArgs.Empty);
            RefreshRecoveredFilesMenu();
            // The review pane shows only when the stored setting is exactly "Yes"; a missing or
            // different value leaves the menu unchecked and the pane collapsed.
            ReviewToggleMenu.IsChecked = AppSettings.GetSetting("ReviewVisible") == "Yes";
            Editor.ReviewContainer.Visibility = ReviewToggleMenu.IsChecked ? Visibility.Visible : Visibility.Collapsed;
            SetAutoCompleteAction();
            // The start-up workflow is auto-saved as an opened one is.
            StartAutoRefresh();

            // Both need the window on screen: the resize works on its handle, and opening a file
            // may prompt over it.
            Loaded += (sender, e) =>
            {
                // Only the exact string "true" maximises the window at start-up; CaptureScaling
                // then fits it to the working area.
                if (AppSettings.GetSetting("OpenAsMaximize") == "true")
                {
                    CaptureScaling();
                }
                // A file passed at start-up opens only with a valid licence; a failed check shows
                // its own message and the licence prompt.
                if (!string.IsNullOrEmpty(App.OpenedViaFile) && ValidateLicenseKey())
                {
                    Editor.Open(App.OpenedViaFile, false);
                }
            };
        }

        /// <summary>
        /// Setting it refreshes the mark beside the workflow name that shows the workflow is
        /// linked to a Hub workflow.
        /// </summary>
        public bool IsSynchroniseIndicator
        {
            get { return _IsSynchroniseIndicator; }
            set
            {
                _IsSynchroniseIndicator = value;
                // The stored flag and the visible mark can differ: with value true but no
                // workflow, or a HubId of 0 or less, the mark stays collapsed.
                SynchroniseIndicator.Visibility = value && Editor.Workflow != null && Editor.Workflow.HubId > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        private bool _IsSynchroniseIndicator;

        /// <summary>
        /// Kept in the settings, so an activation lasts from one run to the next.
        /// </summary>
        public string CurrentLicenseKey
        {
            // A missing setting reads as an empty key.
            get { return AppSettings.GetSetting("LicenseKey") ?? string.Empty; }
            set { AppSettings.SetSetting("LicenseKey", value); }
        }

        public DateTime? LicenseActivated
        {
            get { return GetLicenseDate("LicenseActivated"); }
            // Stored as a tick count; null is stored as an empty setting, which reads back as null
            // because it does not parse as a number.
            set { AppSettings.SetSetting("LicenseActivated", value?.Ticks.ToString() ?? string.Empty); }
        }

        public DateTime? LicenseExpires
        {
            get { return GetLicenseDate("LicenseExpires"); }
            set { AppSettings.SetSetting("LicenseExpires", value?.Ticks.ToString() ?? string.Empty); }
        }

        public bool IsLicensed
        {
            // Only the exact string "true" counts as licensed; anything else, missing included,
            // reads as false.
            get { return AppSettings.GetSetting("IsLicensed") == "true"; }
            set { AppSettings.SetSetting("IsLicensed", value ? "true" : "false"); }
        }

        /// <summary>
        /// The dates are kept as ticks: the key is checked against the exact activation date.
        /// </summary>
        private static DateTime? GetLicenseDate(string key)
        {
            // A missing or unparsable value yields null; "0", for example, gives
            // DateTime.MinValue, and the result's Kind is Unspecified.
            return long.TryParse(AppSettings.GetSetting(key), out long ticks) ? new DateTime(ticks) : (DateTime?)null;
        }

        private void TimerTick(object sender, EventArgs e)
        {
            // The message is shown for one tick; the timer that raised it is stopped, whichever
            // timer _timer holds by now.
            txtsynchComp.Visibility = Visibility.Collapsed;
            ((DispatcherTimer)sender).Stop();
        }

        /// <summary>
        /// Shows the Hub sign-in panel. A menu item that raised it gets its job carried on once
        /// the user is signed in.
        /// </summary>
        private void ShowAuthFrame(object sender, RoutedEventArgs e)
        {
            // e.Source is the element the click started from; a source that is not a MenuItem
            // stores null, so a later sign-in replays nothing.
            _SignInRequestedBy = e.Source as MenuItem;
            AuthFrame.Visibility = Visibility.Visible;
            UsernameTxt.Focus();
        }

        private void SignInBtn_Click(object sender, RoutedEventArgs e)
        {
            // Sends the header saved by the last OpenMethod call, under the "SignIn" action name
            // where OpenMethod uses "Open".
            if (!HubConnection.Authenticate(UsernameTxt.Text, PasswordTxt.Password, "SignIn", _AuthMenuHeader))
            {
                MessageBox.Show(this, "Could not sign in to HUB with that username and password.", "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            AuthFrame.Visibility = Visibility.Collapsed;
            // The requester is cleared before the replay, so a replay that fails again and calls
            // ShowAuthFrame keeps the requester that call stores.
            MenuItem requestedBy = _SignInRequestedBy;
            _SignInRequestedBy = null;
            // The menu item's Click runs its job again, now with a signed-in user.
            requestedBy?.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        }

        private void SignInCancelBtn_Click(object sender, RoutedEventArgs e)
        {
            AuthFrame.Visibility = Visibility.Collapsed;
            // Cancelling drops the pending job; nothing is replayed.
            _SignInRequestedBy = null;
            // A plain open offers "Remind Me Later": the file is then opened without the Hub.
            if (SignInCancelBtn.Content as string == "Remind Me Later")
            {
                Editor.Open(string.Empty, true);
            }
        }

        /// <summary>
        /// Lists the auto-saved files left by closed sessions; a click opens one, Ctrl+click removes it.
        /// </summary>
        public void RefreshRecoveredFilesMenu()
        {
            // The menu is rebuilt from scratch on each call, so recovery files that are gone drop
            // out of it.
            RecoveredFilesMenu.Items.Clear();
            foreach (string path in NordeRia.Library.Workflow.RecoveryFiles)
            {
                // The header shows only the file name; Tag keeps the full path for the click
                // handler.
                MenuItem item = new MenuItem() { Header = Path.GetFileName(path), Tag = path, ToolTip = "Ctrl+Click to remove" };
                item.Click += RecoveryFileMenuItemClick;
                RecoveredFilesMenu.Items.Add(item);
            }
            // An empty list disables the menu instead of showing it empty.
            RecoveredFilesMenu.IsEnabled = RecoveredFilesMenu.Items.Count > 0;
        }

        /// <summary>
        /// Puts the editor's file first in the list of files last opened, kept in the settings
        /// between runs, and lists them; a click opens one.
        /// </summary>
        private void RefreshRecentFilesMenu()
        {
            // The setting is one string of paths joined by '|'; empty pieces are dropped, so an
            // empty or missing setting gives an empty list.
            List<string> recentFiles = (AppSettings.GetSetting("RecentFiles") ?? string.Empty).Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();
            string filePath = Editor.Workflow?.FilePath;
            // Only a path that exists on disk is promoted and saved back; otherwise the stored
            // list is shown unchanged.
            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                // Example: stored "a|b|c" with the editor on b becomes "b|a|c". Remove drops only
                // the first exact match, and Take(10) keeps the ten most recent.
                recentFiles.Remove(filePath);
                recentFiles.Insert(0, filePath);
                recentFiles = recentFiles.Take(10).ToList();
                AppSettings.SetSetting("RecentFiles", string.Join("|", recentFiles));
            }

            RecentFilesMenu.Items.Clear();
            foreach (string path in recentFiles)
            {
                // Tag holds the full path for OpenRecentFile, and the tooltip shows it.
                MenuItem item = new MenuItem() { Header = Path.GetFileName(path), Tag = path, ToolTip = path };
                // Open asks for a valid licence first, and so does this route to it.
                item.Click += (s, e) => { if (ValidateLicenseKey()) OpenRecentFile(s, e); };
                RecentFilesMenu.Items.Add(item);
            }
            RecentFilesMenu.IsEnabled = recentFiles.Count > 0;
        }

        /// <summary>
        /// A click opens the element's own context menu; the sender must be a FrameworkElement with
        /// a ContextMenu set, or this line throws.
        /// </summary>
        private void MenuOpen(object sender, RoutedEventArgs e)
        {
            ((FrameworkElement)sender).ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Chrome buttons sit at half opacity and become fully opaque while the pointer is over
        /// them.
        /// </summary>
        private void ChromeButtonHover(object sender, MouseEventArgs e)
        {
            ((Border)sender).Opacity = 1;
        }

        private void ChromeButtonHoverOut(object sender, MouseEventArgs e)
        {
            ((Border)sender).Opacity = .5;
        }

        private void MinimizeBtnClick(object sender, MouseButtonEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        public void CaptureScaling()
        {
            // The event id's number comes from the name's hash code, which can differ between
            // runs, so only the name stays stable; each call also gets a fresh correlation id. The
            // same pattern repeats in the handlers below.
            var eventId = new EventId("CaptureScaling".GetHashCode(), "CaptureScaling");
            var correlationId = Guid.NewGuid();

            try
            {
                // The state is set to Maximized before the move so that the margin checks below
                // see it; MoveWindow then sets the exact pixel bounds.
                WindowState = WindowState.Maximized;
                Window myMainWindow = Application.Current.MainWindow;
                // The screen is the one holding the window's top-left corner, so a window on a
                // second monitor fills that monitor.
                System.Windows.Forms.Screen myScreen = System.Windows.Forms.Screen.FromPoint(
                    new System.Drawing.Point((int)myMainWindow.Left, (int)myMainWindow.Top));
                IntPtr myHwnd = new System.Windows.Interop.WindowInteropHelper(myMainWindow).Handle;
                // Example: a working area of Left 0, Top 0, Right 1920, Bottom 1040 gives a 1920 x
                // 1040 window; with the taskbar hidden, the height is the screen's full bounds
                // height, such as 1080.
                if (this.IsTaskbarVisible())
                {
                    MoveWindow(myHwnd, myScreen.WorkingArea.Left, myScreen.WorkingArea.Top, myScreen.WorkingArea.Right - myScreen.WorkingArea.Left, myScreen.WorkingArea.Bottom - myScreen.WorkingArea.Top, true);
                }
                else
                {
                    MoveWindow(myHwnd, myScreen.WorkingArea.Left, myScreen.WorkingArea.Top, myScreen.WorkingArea.Right - myScreen.WorkingArea.Left, myScreen.Bounds.Bottom - myScreen.Bounds.Top, true);
                }

                // These are the same margins WindowStateChanged sets; change both together.
                TitleBar.Margin = WindowState == WindowState.Maximized ? new Thickness(6, 6, 6, 0) : new Thickness(4, 0, 4, 0);
                ChromeButtons.Margin = WindowState == WindowState.Maximized ? new Thickness(0, 3, 7, 0) : new Thickness(0, 3, 1, 0);
            }
            catch (Exception ex)
            {
                // Any failure is logged, and the window keeps whatever state it had reached.
                AppLogger.Logger.Error(ex, "MainWindow: Exception caught at CaptureScaling.{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        private void MaximizeBtnClick(object sender, MouseButtonEventArgs e)
        {
            var eventId = new EventId("MaximizeBtnClick".GetHashCode(), "MaximizeBtnClick");
            var correlationId = Guid.NewGuid();

            try
            {
                AppLogger.Logger.Information("MainWindow: MaximizeBtnClick initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);

                // Any state other than Normal, Minimized included, goes back to Normal; only a
                // Normal window is maximised.
                if (WindowState != WindowState.Normal)
                {
                    WindowState = WindowState.Normal;
                }
                else
                {
                    WindowState = WindowState.Maximized;
                    Window myMainWindow = Application.Current.MainWindow;
                    System.Windows.Forms.Screen myScreen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)myMainWindow.Left, (int)myMainWindow.Top));
                    IntPtr myHwnd = new System.Windows.Interop.WindowInteropHelper(myMainWindow).Handle;

                    if (this.IsTaskbarVisible())
                    {
                        MoveWindow(myHwnd, myScreen.WorkingArea.Left, myScreen.WorkingArea.Top, myScreen.WorkingArea.Right - myScreen.WorkingArea.Left, myScreen.WorkingArea.Bottom - myScreen.WorkingArea.Top, true);
                    }
                    else
                    {
                        MoveWindow(myHwnd, myScreen.WorkingArea.Left, myScreen.WorkingArea.Top, myScreen.WorkingArea.Right - myScreen.WorkingArea.Left, myScreen.Bounds.Bottom - myScreen.Bounds.Top, true);
                    }
                    WindowStateChanged(sender, e);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "MainWindow: Exception caught at MaximizeBtnClick.{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        private bool IsTaskbarVisible()
        {
            // The taskbar counts as visible when the primary screen's work area is shorter than
            // its full height: 1080 against 1040 gives 40, so true. A taskbar docked at a side
            // leaves the heights equal and reads as hidden.
            return Math.Abs(SystemParameters.PrimaryScreenHeight - SystemParameters.WorkArea.Height) > 0;
        }

        private void WindowStateChanged(object sender, EventArgs e)
        {
            TitleBar.Margin = WindowState == WindowState.Maximized ? new Thickness(6, 6, 6, 0) : new Thickness(4, 0, 4, 0);
            ChromeButtons.Margin = WindowState == WindowState.Maximized ? new Thickness(0, 3, 7, 0) : new Thickness(0, 3, 1, 0);
        }

        private void CloseBtnClick(object sender, MouseButtonEventArgs e)
        {
            var eventId = new EventId("CloseBtnClick".GetHashCode(), "CloseBtnClick");
            var correlationId = Guid.NewGuid();

            try
            {
                AppLogger.Logger.Information("MainWindow: CloseBtnClick initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                this.Close();
                // Once the window is closed or hidden, Environment.Exit(0) ends the process even if
                // other windows are still open; a cancelled close or a save still under way keeps
                // it running.
                if (!IsVisible)
                    Environment.Exit(0);
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "MainWindow: Exception caught at CloseBtnClick.{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        private void ExportPDFClick(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId("ExportPDFClick".GetHashCode(), "ExportPDFClick");
            var correlationId = Guid.NewGuid();

            AppLogger.Logger.Information("MainWindow: Export to PDF initiated.{@eventId} {@correlationId}", eventId, correlationId);

            // Unlike the text, RTF and Word exports, the PDF export runs inside
            // SafeOperation.Execute.
            SafeOperation.Execute("ImportFromHMW", () =>
            {
                Editor.ExportToPDF();
            });
        }

        private void ExportTextClick(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId("ExportTextClick".GetHashCode(), "ExportTextClick");
            var correlationId = Guid.NewGuid();

            AppLogger.Logger.Information("MainWindow: ExportTextClick initiated.{@eventId} {@correlationId}", eventId, correlationId);
            // Exports and imports run without a licence check, unlike open, new and save.
            Editor.ExportToText();
        }

        private void ExportRTFClick(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId("ExportRTFClick".GetHashCode(), "ExportRTFClick");
            var correlationId = Guid.NewGuid();

            AppLogger.Logger.Information("MainWindow: ExportRTFClick initiated.{@eventId} {@correlationId}", eventId, correlationId);
            Editor.ExportToRTF();
        }

        private void ExportWordClick(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId("ExportWordClick".GetHashCode(), "ExportWordClick");
            var correlationId = Guid.NewGuid();

            AppLogger.Logger.Information("MainWindow: ExportWordClick initiated.{@eventId} {@correlationId}", eventId, correlationId);
            Editor.ExportToWord();
        }

        public bool ValidateLicenseKey()
        {
            var eventId = new EventId("ValidateLicenseKey".GetHashCode(), "ValidateLicenseKey");
            var correlationId = Guid.NewGuid();

            try
            {
                AppLogger.Logger.Information("MainWindow: ValidateLicenseKey triggered.{@eventId} {@correlationId}", eventId, correlationId);

                if (_UseLicensing)
                {
                    string myMachine = Environment.MachineName.ToLower();
                    string myUser = Environment.UserDomainName.ToLower() + @"\" + Environment.UserName.ToLower();

                    bool isLicensed = false;
                    // With no stored activation date, default(DateTime), zero ticks, is passed
                    // instead.
                    bool isKeyValid = LicensingHelper.ValidateKey(CurrentLicenseKey, myMachine, myUser, LicenseActivated ?? new DateTime(), out isLicensed);
                    if (!isKeyValid)
                    {
                        // Topmost is held while the message box is open so it appears above other
                        // windows, then released.
                        this.Topmost = true;
                        MessageBox.Show(Application.Current.MainWindow, "Capture is not currently licensed, or the license has expired. Please request a new key.", "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
                        this.Topmost = false;
                        // A failed check also clears the stored IsLicensed flag before the licence
                        // prompt opens.
                        IsLicensed = false;
                        ShowLicensePopup(true);
                    }
                    return isKeyValid;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "MainWindow: Exception caught at ValidateLicenseKey(){@eventId} {@correlationId}", eventId, correlationId);
                // Any exception counts as unlicensed, so the action it guards does not run.
                return false;
            }
        }

        private void NewClick(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId("NewClick".GetHashCode(), "NewClick");
            var correlationId = Guid.NewGuid();

            AppLogger.Logger.Information("MainWindow: NewClick initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);

            if (!ValidateLicenseKey())
                return;

            Editor.New();
        }

        private void OpenSharedPath(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId("OpenSharedPath".GetHashCode(), "OpenSharedPath");
            var correlationId = Guid.NewGuid();

            try
            {
                AppLogger.Logger.Information("MainWindow: OpenSharedPath initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                // OpenMethod catches its own exceptions and returns false; its result is not used
                // here.
                OpenMethod(sender, e, "RemoteVELTAVEX");
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "MainWindow: Exception caught at OpenSharedPath().{@eventId} {@correlationId}", eventId, correlationId);
                System.Windows.MessageBox.Show("An error occurred while trying to open the shared path: " + ex.Message);
            }
        }

        /// <summary>
        /// VELTAVEX acts as a mode switch: "RemoteVELTAVEX" opens the hub file dialogue, "Save to HUB" saves
        /// to the hub, and any other value, including empty, is opened through Editor.Open.
        /// Returns false when it stops early, the sync dialog is cancelled or an error is caught.
        /// </summary>
        public bool OpenMethod(object sender, RoutedEventArgs e, string VELTAVEX)
        {
            var eventId = new EventId("OpenMethod".GetHashCode(), "OpenMethod");
            var correlationId = Guid.NewGuid();

            try
            {
                AppLogger.Logger.Information("MainWindow: OpenMethod invoked with VELTAVEX: {VELTAVEX}.", VELTAVEX, eventId, correlationId);
                configuration = new Configuration();

                if (!ValidateLicenseKey())
                    return false;

                txtSynch.Visibility = Visibility.Visible;

                // The cancel button's caption records the mode: any value other than the two Hub
                // modes gets "Remind Me Later", which SignInCancelBtn_Click checks by text.
                if (VELTAVEX != "RemoteVELTAVEX" && VELTAVEX != "Save to HUB")
                {
                    SignInCancelBtn.Content = "Remind Me Later";
                }
                else
                {
                    SignInCancelBtn.Content = "Cancel";
                }

                // Hub reachability is checked before any sign-in; when the Hub can't be reached,
                // the code goes straight to the local open below.
                if (NordeRia.Library.Hub.Client.CanReachHub())
                {
                    // e.Source must be a HeaderedItemsControl, such as a MenuItem; any other
                    // source makes the cast throw, and the catch turns that into false.
                    _AuthMenuHeader = ((System.Windows.Controls.HeaderedItemsControl)e.Source).Header.ToString();

                    // Tries the credentials currently in the sign-in panel; on failure the panel
                    // is shown, and the clicked item is replayed after a successful sign-in.
                    if (HubConnection.Authenticate(UsernameTxt.Text, PasswordTxt.Password, "Open", _AuthMenuHeader))
                    {
                        if (VELTAVEX == "Save to HUB")
                        {
                            // The inner if belongs to the outer one: a tier change runs only when
                            // the workflow has changes, the configuration asks for it on save or
                            // always, the workflow isn't new and the editor's initial tier differs
                            // from the workflow's new tier.
                            if (Current.Editor.Workflow.HasChanges && ((configuration.rbWhenSave.IsChecked == true) || (configuration.rbAlways.IsChecked == true)))
                                if (!NordeRia.Library.Workflow._NewWorkFlow && Editor.InitialTier != Editor.Workflow._NewTier)
                                {
                                    Current.Editor.Workflow.ComplexityTierChange();
                                }

                            // A HubId of -1 goes through the sync dialog and returns its result;
                            // any other id saves to the existing Hub workflow.
                            if (Current.Editor.Workflow.HubId == -1) { return SynchronizeClickSaveHub(VELTAVEX); } else { Current.Editor.Workflow.SavetoHubFunctionality(false); }
                        }
                        else if (VELTAVEX != "RemoteVELTAVEX")
                        {
                            // Any other mode value, including the empty one from OpenClick, is
                            // passed to Editor.Open as its path argument.
                            Editor.Open(VELTAVEX, true);
                        }
                        else
                        {
                            // The dialogue is kept in a field so WorkflowChanged can close it.
                            _FileDialogue = FileDialogue.ShowData();
                        }
                    }
                    else
                    {
                        ShowAuthFrame(sender, e);
                        // False tells SaveClick not to report a save.
                        return false;
                    }
                }
                else
                {
                    // Without hub user details, every mode falls back to opening locally with the
                    // given VELTAVEX.
                    Editor.Open(VELTAVEX, true);
                }
                // True is returned once a route has been called; the outcomes of Editor.Open and
                // SavetoHubFunctionality are not checked here.
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "MainWindow: Exception caught at OpenMethod().", eventId, correlationId);
                return false;
            }
        }

        /// <summary>
        /// Starts a new repeating timer that raises AutoSaveTimerTick every Interval seconds; the
        /// settings are checked at each tick.
        /// </summary>
        public void LoadAutoSaveOption(double Interval)
        {
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromSeconds(Interval);
            _timer.Tick += new EventHandler(AutoSaveTimerTick);
            _timer.Start();
        }

        /// <summary>
        /// Same timer setup as LoadAutoSaveOption; StartAutoRefresh calls it when no interval is
        /// stored.
        /// </summary>
        public void LoadDefaultAutoSaveOption(double Interval)
        {
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromSeconds(Interval);
            _timer.Tick += new EventHandler(AutoSaveTimerTick);
            _timer.Start();
        }

        public void LoadLastSavetimeLabelVisibility()
        {
            // Reads the file's last write time from disk, so the label reflects the file, not the
            // editor's state; Workflow.FilePath must be set, or the call throws. The time shows as
            // month/day/year and 12-hour time with AM or PM.
            Current.Editor.txtInactive.Visibility = Visibility.Visible;
            System.DateTime lastModified = System.IO.File.GetLastWriteTime(Current.Editor.Workflow.FilePath);
            Current.Editor.txtInactive.Text = $"Last Saved : {lastModified:MM/dd/yyyy hh:mm tt}  ";
        }

        public void StartAutoRefresh()
        {
            var eventId = new EventId("StartAutoRefresh".GetHashCode(), "StartAutoRefresh");
            var correlationId = Guid.NewGuid();

            try
            {
                AppLogger.Logger.Information("MainWindow: StartAutoRefresh initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                // A null or empty setting gives the 60-second default.
                if (NordeRia.Library.AppSettings.GetSetting("txtEnableAutoSave") == string.Empty || NordeRia.Library.AppSettings.GetSetting("txtEnableAutoSave") == null)
                {
                    seconds = 60;
                    LoadDefaultAutoSaveOption(seconds);
                }
                else
                {
                    // The setting holds minutes: "5" gives 5 * 60 = 300 seconds. A non-numeric
                    // value makes int.Parse throw; the catch logs it and no timer starts.
                    seconds = int.Parse(NordeRia.Library.AppSettings.GetSetting("txtEnableAutoSave")) * 60;
                    LoadAutoSaveOption(seconds);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "MainWindow: Exception caught at StartAutoRefresh().{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        private void OpenClick(object sender, RoutedEventArgs e)
        {
            // An empty mode selects OpenMethod's local-open route.
            OpenMethod(sender, e, string.Empty);
        }

        private void SaveClick(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId(nameof(SaveClick).GetHashCode(), nameof(SaveClick));
            var correlationId = Guid.NewGuid();

            AppLogger.Logger.Information("MainWindow: SaveClick triggered.{@eventId} {@correlationId}", eventId, correlationId);

            SafeOperation.Execute("Save", () =>
            {
                if (!ValidateLicenseKey())
                    return;

                // OpenMethod in "Save to HUB" mode does the save; the status text is set only when
                // it returns true.
                if (!OpenMethod(sender, e, "Save to HUB"))
                    return;
                AppLogger.Logger.Information("Save succeeded. CorrelationId={CorrelationId}", correlationId);
                StatusBarTextBlock.Text = "Saved successfully.";
            });
        }

        private void CleanUpClick(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId("CleanUpClick".GetHashCode(), "CleanUpClick");
            var correlationId = Guid.NewGuid();

            AppLogger.Logger.Information("MainWindow: CleanUpClick triggered.{@eventId} {@correlationId}", eventId, correlationId);

            if (!ValidateLicenseKey())
                return;
            Editor.CleanUp();
            // The recovered-files menu is rebuilt after CleanUp so it lists what
            // Workflow.RecoveryFiles gives now.
            RefreshRecoveredFilesMenu();
        }

        private void SaveAsClick(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId("SaveAsClick".GetHashCode(), "SaveAsClick");
            var correlationId = Guid.NewGuid();

            AppLogger.Logger.Information("MainWindow: SaveAsClick triggered.{@eventId} {@correlationId}", eventId, correlationId);

            if (!ValidateLicenseKey())
                return;
            Editor.SaveAs();
        }

        private void SaveLocalClick(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId("SaveLocalClick".GetHashCode(), "SaveLocalClick");
            var correlationId = Guid.NewGuid();

            AppLogger.Logger.Information("MainWindow: SaveLocalClick triggered.{@eventId} {@correlationId}", eventId, correlationId);

            if (!ValidateLicenseKey())
                return;
            // False and "SaveLocally" mark a user save; the auto-save tick passes true and
            // "AutoSave".
            Editor.SaveLocally(false, "SaveLocally");
        }

        private void AutoSaveTimerTick(object sender, EventArgs e)
        {
            // Both settings are read at every tick, so turning auto-save off takes effect without
            // restarting the timer; the interval changes only when StartAutoRefresh runs again.
            if (NordeRia.Library.AppSettings.GetSetting("AutoSave") == "true")
            {
                if (NordeRia.Library.AppSettings.GetSetting("txtEnableAutoSave") != string.Empty)
                {
                    Editor.SaveLocally(true, "AutoSave");
                }
            }
        }

        public void SynchToHubPopupValidation()
        {
            // Keeps txtsynchComp, which the caller has just shown, on screen for three seconds.
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromSeconds(3);
            _timer.Tick += new EventHandler(TimerTick);
            _timer.Start();
        }

        private void SynchronizeClick(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId("SynchronizeClick".GetHashCode(), "SynchronizeClick");
            var correlationId = Guid.NewGuid();

            AppLogger.Logger.Information("MainWindow: SynchronizeClick initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            // Null, or a value of 0 or less, means the dialog was cancelled, and nothing is
            // synchronised.
            int? synchronizeAs = ClientWorkflowSyncDialog.Show();

            if (synchronizeAs.HasValue && synchronizeAs > 0)
            {
                // The menu command passes "Synchronize to Hub" as the second argument, where the
                // save path passes its mode value.
                Editor.Workflow.SynchronizeAs(synchronizeAs.Value, "Synchronize to Hub");
                Current.txtsynchComp.Visibility = Visibility.Visible;
                SynchToHubPopupValidation();
            }
        }

        private bool SynchronizeClickSaveHub(string VELTAVEX)
        {
            var eventId = new EventId("SynchronizeClickSaveHub".GetHashCode(), "SynchronizeClickSaveHub");
            var correlationId = Guid.NewGuid();

            AppLogger.Logger.Information("MainWindow: SynchronizeClickSaveHub initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);

            int? synchronizeAs = ClientWorkflowSyncDialog.Show();

            if (synchronizeAs.HasValue && synchronizeAs > 0)
            {
                // Here the mode value, "Save to HUB" from OpenMethod, is passed on.
                Editor.Workflow.SynchronizeAs(synchronizeAs.Value, VELTAVEX);

                // After a sync, the tier change depends only on the configuration buttons, not on
                // HasChanges or the tier comparison OpenMethod makes.
                if (configuration.rbWhenSave.IsChecked == true || configuration.rbAlways.IsChecked == true)
                    Current.Editor.Workflow.ComplexityTierChange();
                Current.txtsynchComp.Visibility = Visibility.Visible;
                SynchToHubPopupValidation();
                return true;
            }
            // This false reaches SaveClick through OpenMethod, so a cancelled dialog reports no
            // save.
            return false;
        }

        private void SendForReviewClick(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId("SendForReviewClick".GetHashCode(), "SendForReviewClick");
            var correlationId = Guid.NewGuid();

            try
            {
                AppLogger.Logger.Information("MainWindow: SendForReviewClick initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                // Review needs a Hub-linked workflow with a HubId above 0 and a signed-in team
                // user; otherwise the generic failure message is shown.
                if (Editor != null && Editor.Workflow != null && Editor.Workflow.HubId > 0 && Team.Current != null && Team.Current.User != null)
                {
                    // Fetches the Hub copy by id; a null result means it was not found.
                    var hubWorkflow = NordeRia.Library.Hub.Workflow.GetById(Editor.Workflow.HubId);
                    if (hubWorkflow != null)
                    {
                        WorkflowApprovalRequest.Create(hubWorkflow);
                    }
                    else
                    {
                        AppLogger.Logger.Warning("MainWindow: Failed to find workflow in Hub.{@eventId} {@correlationId}", eventId, correlationId);
                        MessageBox.Show(Application.Current.MainWindow, "Failed to find workflow in Hub", "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    AppLogger.Logger.Warning("MainWindow: Failed to send workflow for approval.{@eventId} {@correlationId}", eventId, correlationId);
                    MessageBox.Show(Application.Current.MainWindow, "Failed to send workflow for approval", "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "MainWindow: Exception caught at SendForReviewClick().{@eventId} {@correlationId}", eventId, correlationId);
                MessageBox.Show(Application.Current.MainWindow, string.Format("An error occurred while sending workflow for approval: \n\n{0}", ex.Message), "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ImportFromHMWClick(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId("ImportFromHMWClick".GetHashCode(), "ImportFromHMWClick");
            var correlationId = Guid.NewGuid();

            AppLogger.Logger.Information("MainWindow: ImportFromHMWClick triggered.{@eventId} {@correlationId}", eventId, correlationId);
            // Imports go straight to the editor; exceptions are not caught here.
            Editor.ImportFromHMW();
        }

        private void ImportFromTXTClick(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId("ImportFromTXTClick".GetHashCode(), "ImportFromTXTClick");
            var correlationId = Guid.NewGuid();

            AppLogger.Logger.Information("MainWindow: ImportFromTXTClick triggered.{@eventId} {@correlationId}", eventId, correlationId);
            Editor.ImportFromTXT();
        }

        private void ImportFromWordClick(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId("ImportFromWordClick".GetHashCode(), "ImportFromWordClick");
            var correlationId = Guid.NewGuid();

            AppLogger.Logger.Information("MainWindow: ImportFromWordClick triggered.{@eventId} {@correlationId}", eventId, correlationId);
            Editor.ImportFromWord();
        }

        private void WorkflowChanged(object sender, EventArgs e)
        {
            // Loops over a ToList copy, so the list may change while windows close without
            // breaking the loop.
            foreach (var window in _AppendixEditorWindows.ToList())
            {
                window.Close();
            }

            foreach (var window in _FunctionEditorWindows.ToList())
            {
                window.Close();
            }

            // Closed only if set; the fields keep their references afterwards.
            if (_ChangeTrackingWindow != null)
            {
                _ChangeTrackingWindow.Close();
            }

            if (_FileDialogue != null)
            {
                _FileDialogue.Close();
            }

            // Points the save button and both name fields at the current workflow so their
            // bindings follow it.
            SaveBtn.DataContext = Editor.Workflow;
            WorkflowNameTxt.DataContext = Editor.Workflow;
            WorkflowNameTxtEdit.DataContext = Editor.Workflow;
            RefreshAppendicesMenu();
            RefreshFunctionsMenu();
            RefreshAttachmentsMenu();
            RefreshVersionsMenu();
            RefreshImportantNotesMenu();
            // Runs after rebinding, so the new workflow's file path is the one promoted in the
            // recent list.
            RefreshRecentFilesMenu();
            RefreshTitle();
        }

        private void AddAppendixMenuClick(object sender, RoutedEventArgs e)
        {
            // AddAppendix adds an appendix to the workflow and returns it for OpenAppendix; the
            // menu is rebuilt afterwards so it includes the new entry.
            OpenAppendix(Editor.Workflow.AddAppendix());

            RefreshAppendicesMenu();
        }
    }
}
