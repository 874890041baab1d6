/*
 * Applies the Editor's view settings: word wrapping, light or dark colours, a two-column layout
 * with the KeyTxt side panel, font size, the loading overlay and blocking of some editing
 * commands. The colour and font switches follow one sequence. They block page sizing, save and
 * clear word wrapping, pause change tracking and swap an empty FlowDocument into MainTxt. Then
 * they restyle, reattach the workflow document, refresh, restore wrapping and re-run
 * UndeferredPageSize. The user-facing handlers persist their choice through
 * AppSettings.SetSetting. Most methods log with a fresh correlation id and catch and log their own
 * exceptions.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;
using NordeRia.Controls;
using NordeRia.Library;
using System.Windows.Threading;
using System.Linq;
using System.ComponentModel;
using Microsoft.Extensions.Logging;

namespace NordeRia
{
    /// <summary>
    /// Interaction logic for Editor.xaml
    /// </summary>
    public partial class Editor : UserControl
    {
        /// <summary>
        /// Only stores the flag, highlights the button (#99CCFF when on, #CCCCCC when off) and
        /// re-runs page sizing so the new mode takes effect. Called with no argument it turns
        /// wrapping off, and nothing here persists the choice.
        /// </summary>
        private void ToggleTextWrapping(bool Wrap = false)
        {
            EventId eventId = new EventId("ToggleTextWrapping".GetHashCode(), "ToggleTextWrapping");
            // A new correlation id per call, so it groups only this call's log entries.
            Guid correlationId = Guid.NewGuid();
            try
            {

                AppLogger.Logger.Information("ToggleTextWrapping initialized.{@eventId} {@correlationId}", eventId, correlationId);
                _WordWrapping = Wrap;
                WrapWordsBtn.Background = _WordWrapping ? Tools.ToSolidColorBrush("#99CCFF") : Tools.ToSolidColorBrush("#CCCCCC");

                UndeferredPageSize();
            }

            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Exception at ToggleTextWrapping.{@eventId} {@correlationId}", eventId, correlationId);
            }

        }

        /// <summary>
        /// Mouse handler: flips the current mode through the bool overload, then stores and tracks
        /// whatever Workflow.IsLightMode holds afterwards. If the overload fails before it assigns
        /// the new mode, the stored setting still records the unchanged mode.
        /// </summary>
        private void ToggleLightDarkMode(object sender, MouseButtonEventArgs e)
        {
            EventId eventId = new EventId("ToggleLightDarkMode".GetHashCode(), "ToggleLightDarkMode");
            Guid correlationId = Guid.NewGuid();
            try
            {
                ToggleLightDarkMode(!Workflow.IsLightMode);
                AppSettings.SetSetting("ColorMode", Workflow.IsLightMode ? "Light" : "Dark", true);
                UseCaseTracker.Track("User toggled Light/Dark Mode, set to {0}", Workflow.IsLightMode ? "Light" : "Dark");
                AppLogger.Logger.Information("User toggled Light/Dark Mode, set to {0}", Workflow.IsLightMode ? "Light" : "Dark {@eventId} {@correlationId}", eventId, correlationId);
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Exception at ToggleLightDarkMode.{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// Tracks the current layout. ToggleColumns compares against it to skip repeat calls, and
        /// ToggleLightDarkMode reads it to pick backgrounds. Setting it directly does not move any
        /// control, and a later ToggleColumns with the same value then returns early.
        /// </summary>
        public bool ColumnsEnabled { get; set; }
        /// <summary>
        /// Column mode puts MainTxt in grid column 3 with span 1 and shows the splitter, leaving
        /// columns 0 to 2 to the other grid children. Single mode spans MainTxt over columns 0 to 3
        /// and collapses the splitter. Afterwards the flag, button, hit testing and stored setting
        /// are updated, and the workflow, its steps, the editor and the keys are refreshed.
        /// </summary>
        public void ToggleColumns(bool EnableColumns)
        {

            EventId eventId = new EventId("ToggleColumns".GetHashCode(), "ToggleColumns");
            Guid correlationId = Guid.NewGuid();
            try
            {


                AppLogger.Logger.Information("ToggleColumns initialized.{@eventId} {@correlationId}", eventId, correlationId);
                // The log entry above is written even for a no-op call. Because ColumnsEnabled
                // starts false, a first call with false returns here without touching the layout,
                // button or stored setting.
                if (ColumnsEnabled == EnableColumns)
                    return;

                if (EnableColumns)
                {
                    Grid.SetColumn(MainTxt, 3);
                    Grid.SetColumnSpan(MainTxt, 1);
                    GridSplitter.Visibility = Visibility.Visible;

                    // Builds whose product name contains "Test" use #006699 for KeyTxt in both
                    // modes, and for ReviewContainer in light mode only.
                    if (productName.Contains("Test"))
                    {
                        KeyTxt.Background = Workflow.IsLightMode ? Tools.ToSolidColorBrush("#006699") : Tools.ToSolidColorBrush("#006699");
                        ReviewContainer.Background = Workflow.IsLightMode ? Tools.ToSolidColorBrush("#006699") : Tools.ToSolidColorBrush("#222222");
                    }
                    else
                    {
                        KeyTxt.Background = Workflow.IsLightMode ? Tools.ToSolidColorBrush("#CCCCCC") : Tools.ToSolidColorBrush("#222222");
                        ReviewContainer.Background = Workflow.IsLightMode ? Tools.ToSolidColorBrush("#CCCCCC") : Tools.ToSolidColorBrush("#222222");
                    }
                    
                    // A visible column gets full opacity. In single mode it is dimmed to 0.4, and
                    // the hit-test flag below stops it taking mouse input.
                    KeyTxt.Opacity = 1;


                }
                else
                {
                    Grid.SetColumn(MainTxt, 0);
                    Grid.SetColumnSpan(MainTxt, 4);
                    GridSplitter.Visibility = Visibility.Collapsed;

                    if (productName.Contains("Test"))
                    {
                        ReviewContainer.Background = Tools.ToSolidColorBrush("#006699");
                    }
                    else
                    {
                        ReviewContainer.Background = Brushes.Transparent;
                    }

                    // In single mode KeyTxt's background depends only on the product name, not on
                    // light or dark mode.
                    if (productName.Contains("Test"))
                    {
                        KeyTxt.Background = Brushes.White;
                    }
                    else
                    {
                        KeyTxt.Background = Brushes.Black;
                    }
                    
                    KeyTxt.Opacity = .4;

                    
                }

                // The flag is assigned only after the layout calls succeed. If one throws, it
                // keeps its old value and the next call with the same argument tries again.
                ColumnsEnabled = EnableColumns;
                ColumnsBtn.Background = ColumnsEnabled ? Tools.ToSolidColorBrush("#99CCFF") : Tools.ToSolidColorBrush("#CCCCCC");
                KeyTxt.IsHitTestVisible = EnableColumns;
                AppSettings.SetSetting("ColumnsEnabled", EnableColumns ? "Enabled" : "NotEnabled", true);

                // Refresh order: workflow, then every step, then the editor, then the keys. Page
                // sizing runs after the column change, so it sees MainTxt's new width.
                Workflow.Refresh();

                foreach (WorkflowStep Step in Workflow.All)
                {
                    Step.Update();
                }

                Refresh(true, true, null);

                RefreshKeys(false);

                UndeferredPageSize();
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "An error occurred in ToggleColumns method.{@eventId} {@correlationId}", eventId, correlationId);

            }

        }

        /// <summary>
        /// Returns at once if the mode already matches. Otherwise it detaches the document,
        /// recolours the controls and reattaches the document. In the base Workflow case it also
        /// tells the open appendix, function and compare windows to refresh.
        /// </summary>
        public void ToggleLightDarkMode(bool IsLightMode)
        {
            EventId eventId = new EventId("ToggleLightDarkMode".GetHashCode(), "ToggleLightDarkMode");
            Guid correlationId = Guid.NewGuid();

            try
            {


                AppLogger.Logger.Information("ToggleLightDarkMode initialized.{@eventId} {@correlationId}", eventId, correlationId);
                if (Workflow.IsLightMode == IsLightMode)
                    return;


                // Raised for the whole restyle and lowered at the very end, after the final
                // UndeferredPageSize call.
                _BlockPageSizing = true;


                // The user's wrap choice is kept in a local and turned off while the document is
                // detached. It is restored just before UndeferredPageSize, so page sizing runs
                // with the real value.
                bool WordWrapping = _WordWrapping;
                _WordWrapping = false;

                // Change tracking is paused across the document swap and resumed after the other
                // windows have been refreshed.
                Workflow.TrackChanges(false);

                // A FlowDocument can belong to only one RichTextBox. Attaching an empty one and
                // forcing a layout pass releases the workflow document while the brushes change,
                // and it is reattached further down.
                MainTxt.Document = new System.Windows.Documents.FlowDocument();
                KeyTxt.Text = string.Empty;
                MainTxt.UpdateLayout();

                // Must be set before the brushes, because every ternary below reads
                // Workflow.IsLightMode.
                Workflow.IsLightMode = IsLightMode;

                MainTxt.Background = Workflow.IsLightMode ? Tools.ToSolidColorBrush("#FFFFFF") : Tools.ToSolidColorBrush("#333333");
                LoadingScreen.Background = Workflow.IsLightMode ? Tools.ToSolidColorBrush("#CCCCCC") : Tools.ToSolidColorBrush("#333333");
                LoadingTip.Foreground = Workflow.IsLightMode ? Tools.ToSolidColorBrush("#333333") : Tools.ToSolidColorBrush("#CCCCCC");
                DropTxt.Foreground = Workflow.IsLightMode ? Tools.ToSolidColorBrush("#333333") : Tools.ToSolidColorBrush("#CCCCCC");
                BackgroundColorBtn.Background = Workflow.IsLightMode ? Tools.ToSolidColorBrush("#CCCCCC") : Tools.ToSolidColorBrush("#333333");
                BackgroundColorTxt.Foreground = Workflow.IsLightMode ? Tools.ToSolidColorBrush("#000000") : Tools.ToSolidColorBrush("#FFFFFF");

                if (productName.Contains("Test"))
                {
                    KeyTxt.Foreground = Workflow.IsLightMode ? Tools.ToSolidColorBrush("#FFFFFF") : Tools.ToSolidColorBrush("#FFFFFF");
                }
                else
                {
                    KeyTxt.Foreground = Workflow.IsLightMode ? Tools.ToSolidColorBrush("#000000") : Tools.ToSolidColorBrush("#CCCCCC");
                }
                

                // The ReviewContainer and KeyTxt backgrounds depend on the column layout as well
                // as the mode. For example, with columns on in dark mode outside a "Test" build,
                // both get #222222.
                if (ColumnsEnabled)
                {
                    ReviewContainer.Background = Workflow.IsLightMode ? Tools.ToSolidColorBrush("#CCCCCC") : Tools.ToSolidColorBrush("#222222");

                    if (productName.Contains("Test"))
                    {
                        KeyTxt.Background = Workflow.IsLightMode ? Tools.ToSolidColorBrush("#006699") : Tools.ToSolidColorBrush("#006699");
                        ReviewContainer.Background = Workflow.IsLightMode ? Tools.ToSolidColorBrush("#006699") : Tools.ToSolidColorBrush("#222222");
                    }
                    else
                    {
                        KeyTxt.Background = Workflow.IsLightMode ? Tools.ToSolidColorBrush("#CCCCCC") : Tools.ToSolidColorBrush("#222222");
                        ReviewContainer.Background = Workflow.IsLightMode ? Tools.ToSolidColorBrush("#CCCCCC") : Tools.ToSolidColorBrush("#222222");
                    }

                }
                else
                {
                    // With columns off, non-"Test" builds make both panels transparent so
                    // MainTxt's background shows through.
                    ReviewContainer.Background = productName.Contains("Test") ? Tools.ToSolidColorBrush("#006699") : Brushes.Transparent;

                    if (productName.Contains("Test"))
                    {
                        KeyTxt.Background = Tools.ToSolidColorBrush("#006699");
                    }
                    else
                    {
                        KeyTxt.Background = Brushes.Transparent;
                    }
                    
                }

                MainTxt.Document = _Workflow.Document;
                MainTxt.IsDocumentEnabled = true;

                Refresh(true, true, null);

                // The other windows are refreshed only when the workflow's runtime type is exactly
                // Workflow, not a derived type. Appendix and compare windows get
                // RefreshLightDarkMode, and function editors get RefreshUserSettings.
                if (Workflow.GetType().Equals(typeof(Workflow)))
                {
                    foreach (AppendixEditor appendixEditor in MainWindow.Current.AppendixEditorWindows)
                    {
                        appendixEditor.RefreshLightDarkMode();
                    }

                    foreach (FunctionEditor functionEditor in MainWindow.Current.FunctionEditorWindows)
                    {
                        functionEditor.RefreshUserSettings();
                    }

                    foreach (CompareView compareView in MainWindow.Current.CompareViewWindows)
                    {
                        compareView.RefreshLightDarkMode();
                    }

                }

                Workflow.TrackChanges(true);

                _WordWrapping = WordWrapping;

                UndeferredPageSize();

                _BlockPageSizing = false;


                // The caret is set after page sizing, to contrast with the new background: #333333
                // on white, white on #333333.
                MainTxt.CaretBrush = Workflow.IsLightMode ? Tools.ToSolidColorBrush("#333333") : Tools.ToSolidColorBrush("#FFFFFF");


            }

            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "An error occurred in ToggleLightDarkMode .{@eventId} {@correlationId}", eventId, correlationId);
            }

        }

        /// <summary>
        /// Reading it reports whether the overlay is visible. Setting it true while the overlay is
        /// hidden picks a new random tip. Setting it true while visible keeps the current tip, and
        /// setting false only hides the overlay.
        /// </summary>
        public bool IsLoading
        {
            get { return LoadingScreen.Visibility == Visibility.Visible; }
            set
            {
                EventId eventId = new EventId("Workflow".GetHashCode(), "Workflow");
                Guid correlationId = Guid.NewGuid();

                AppLogger.Logger.Information("IsLoading initialized.{@eventId} {@correlationId}", eventId, correlationId);
                try
                {
                    if (value && !IsLoading)
                    {
                        Random rnd = new Random();
                        // Random.Next's upper bound is exclusive, so the index runs from 0 to
                        // Length - 1. With an empty _LoadingTips, Next(0, 0) returns 0 and the
                        // index throws. The catch then logs before the visibility line runs, so
                        // the overlay stays as it was.
                        LoadingTip.Text = _LoadingTips[rnd.Next(0, _LoadingTips.Length)];
                    }
                    LoadingScreen.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                }
                catch (Exception ex)
                {
                    AppLogger.Logger.Error(ex, "Exception at IsLoading.{@eventId} {@correlationId}", eventId, correlationId);
                }
                
            }
        }

        /// <summary>
        /// The font handlers have no try/catch of their own; SetFontSize catches and logs its own
        /// exceptions. Each handler stores the enum name, such as "Small", under "FontSize".
        /// </summary>
        private void FontSizeSmall(object sender, MouseButtonEventArgs e)
        {
            EventId eventId = new EventId("FontSizeSmall".GetHashCode(), "FontSizeSmall");
            Guid correlationId = Guid.NewGuid();

            SetFontSize(FontDisplaySize.Small);
            AppSettings.SetSetting("FontSize", FontDisplaySize.Small.ToString(), true);
            UseCaseTracker.Track("User set FontSize to Small");
            AppLogger.Logger.Information("User set FontSize to Small {@eventId} {@correlationId}", eventId, correlationId);
        }

        private void FontSizeMedium(object sender, MouseButtonEventArgs e)
        {
            EventId eventId = new EventId("FontSizeMedium".GetHashCode(), "FontSizeMedium");
            Guid correlationId = Guid.NewGuid();

            // Only the Medium handler skips re-applying the current size. Small, Large and XLarge
            // rebuild the document even when unchanged.
            if (Workflow.FontDisplaySize == FontDisplaySize.Medium)
                return;

            SetFontSize(FontDisplaySize.Medium);
            AppSettings.SetSetting("FontSize", FontDisplaySize.Medium.ToString(), true);
            UseCaseTracker.Track("User set FontSize to Medium");
            AppLogger.Logger.Information("User set FontSize to Medium {@eventId} {@correlationId}", eventId, correlationId);
        }

        private void FontSizeLarge(object sender, MouseButtonEventArgs e)
        {
            EventId eventId = new EventId("FontSizeLarge".GetHashCode(), "FontSizeLarge");
            Guid correlationId = Guid.NewGuid();

            SetFontSize(FontDisplaySize.Large);
            AppSettings.SetSetting("FontSize", FontDisplaySize.Large.ToString(), true);
            UseCaseTracker.Track("User set FontSize to Large");
            AppLogger.Logger.Information("User set FontSize to Large {@eventId} {@correlationId}", eventId, correlationId);

        }

        private void FontSizeXLarge(object sender, MouseButtonEventArgs e)
        {
            EventId eventId = new EventId("FontSizeXLarge".GetHashCode(), "FontSizeXLarge");
            Guid correlationId = Guid.NewGuid();

                SetFontSize(FontDisplaySize.XLarge);
            AppSettings.SetSetting("FontSize", FontDisplaySize.XLarge.ToString(), true);
            UseCaseTracker.Track("User set FontSize to X-Large");
            AppLogger.Logger.Information("User set FontSize to X-Large {@eventId} {@correlationId}", eventId, correlationId);

        }

        /// <summary>
        /// Uses the same detach, restyle and reattach order as the colour switch. The enum value
        /// cast to int becomes the line height of both the side panel and the document, and the
        /// document's font size.
        /// </summary>
        public void SetFontSize(FontDisplaySize FontSize)
        {
            EventId eventId = new EventId("SetFontSize".GetHashCode(), "SetFontSize");
            Guid correlationId = Guid.NewGuid();
            try
            {

                AppLogger.Logger.Information("SetFontSize initialized.{@eventId} {@correlationId}", eventId, correlationId);
                _BlockPageSizing = true;


                bool WordWrapping = _WordWrapping;
                _WordWrapping = false;

                // Unlike the colour switch, tracking here resumes only after UndeferredPageSize
                // has run.
                Workflow.TrackChanges(false);

                MainTxt.Document = new System.Windows.Documents.FlowDocument();
                MainTxt.UpdateLayout();
                // Set before the buttons are coloured. Exactly one of the four buttons matches and
                // gets #99CCFF.
                Workflow.FontDisplaySize = FontSize;

                FontSizeBtnSmall.Background = (FontSize == FontDisplaySize.Small) ? Tools.ToSolidColorBrush("#99CCFF") : Tools.ToSolidColorBrush("#CCCCCC");
                FontSizeBtnMed.Background = (FontSize == FontDisplaySize.Medium) ? Tools.ToSolidColorBrush("#99CCFF") : Tools.ToSolidColorBrush("#CCCCCC");
                FontSizeBtnLarge.Background = (FontSize == FontDisplaySize.Large) ? Tools.ToSolidColorBrush("#99CCFF") : Tools.ToSolidColorBrush("#CCCCCC");
                FontSizeBtnXLarge.Background = (FontSize == FontDisplaySize.XLarge) ? Tools.ToSolidColorBrush("#99CCFF") : Tools.ToSolidColorBrush("#CCCCCC");

                KeyTxt.LineHeight = (int)FontSize;

                // LineHeight and FontSize are applied after the document is reattached, so they
                // land on the workflow document rather than on the temporary empty one.
                MainTxt.Document = _Workflow.Document;
                MainTxt.Document.LineHeight = (int)FontSize;
                MainTxt.Document.FontSize = (int)FontSize;
                MainTxt.IsDocumentEnabled = true;

                Refresh(true, true, null);

                // Only function editors depend on font size here; appendix and compare windows are
                // not refreshed.
                if (Workflow.GetType().Equals(typeof(Workflow)))
                {
                    foreach (FunctionEditor functionEditor in MainWindow.Current.FunctionEditorWindows)
                    {
                        functionEditor.RefreshUserSettings();
                    }
                }

                // A layout pass over the whole control runs before wrapping is restored and pages
                // are sized, so they measure the new font metrics.
                UpdateLayout();
                _WordWrapping = WordWrapping;

                UndeferredPageSize();

                Workflow.TrackChanges(true);

                _BlockPageSizing = false;

            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Exception at SetFontSize.{@eventId} {@correlationId}", eventId, correlationId);
            }


        }

        /// <summary>
        /// Runs during the preview phase. Marking Cut, Paste, Undo and Redo handled stops them
        /// before the target's own handlers execute, while Copy and other commands pass through.
        /// </summary>
        private void CommandPreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            EventId eventId = new EventId("CommandPreviewExecuted".GetHashCode(), "CommandPreviewExecuted");
            Guid correlationId = Guid.NewGuid();

            AppLogger.Logger.Information("CommandPreviewExecuted initialized successfully." + e.Command.ToString() + "{@eventId} {@correlationId}", eventId, correlationId);

            if (e.Command == ApplicationCommands.Cut || e.Command == ApplicationCommands.Paste || e.Command == ApplicationCommands.Undo || e.Command == ApplicationCommands.Redo)
            {
                e.Handled = true;
            }

            
        }

        /// <summary>
        /// Reports every command routed to this binding as unavailable. Marking it handled stops
        /// the query from reaching other bindings further along the route.
        /// </summary>
        private void CommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            EventId eventId = new EventId("CommandBindingCanExecute".GetHashCode(), "CommandBindingCanExecute");
            Guid correlationId = Guid.NewGuid();

            AppLogger.Logger.Information("CommandBindingCanExecute initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);

            e.CanExecute = false;
            e.Handled = true;
        }

        
    }
}
