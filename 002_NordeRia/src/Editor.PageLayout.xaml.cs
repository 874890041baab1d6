/*
 * Keeps the editor's rich-text document, the key column (KeyTxt) beside it and each step's review
 * control lined up as workflow steps are loaded, edited and resized. Refresh puts every step's
 * paragraph into the workflow document and its key run into KeyTxt, and records them in
 * loadedParagraphs, loadedKeys and renderedSteps for later layout passes. A size change runs Wrap
 * or Unwrap at once through UndeferredPageSize. A text change goes through DeferredUpdatePageSize,
 * which throttles calls, waits on a BackgroundWorker for typing to pause and then posts the work
 * back to the UI thread through the Dispatcher. Wrap fits the page to the window and pads each key
 * with transparent spacer runs so the keys line up with multi-line paragraphs; Unwrap removes
 * those spacers and widens the page to the measured text. The flags OpeningWorkflow, IsLoading,
 * isScrolling, _Pasting and isWrapping decide when any of this work is skipped.
 */
using NordeRia.Library;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows;
using Microsoft.Win32;
using System.Xml.Serialization;
using Newtonsoft.Json;
using NordeRia.Library;
using System.Drawing;
using Serilog;
using Microsoft.Extensions.Logging;

namespace NordeRia
{
    /// <summary>
    /// Interaction logic for Editor.xaml
    /// </summary>
    /// <remarks>
    /// A user-control form encapsulating a workflow and exposing methods and properties to manipulate the workflow. Loads, displays, and saves an MSWord workflow.
    /// </remarks>
    public partial class Editor : UserControl
    {
        #region Methods
        public void Refresh(bool clearExistingDocument = true, bool takeChunkSize = true, List<WorkflowStep> addedSteps = null)
        {
            var eventId = new EventId("Refresh".GetHashCode(), "Refresh");
            // A fresh correlation id per call ties together every log entry written by this one
            // refresh.
            var correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("Refresh initiated.{@eventId} {@correlationId}", eventId, correlationId);

                // The selected step is captured before anything is cleared, so the caret can be
                // put back on its paragraph at the end.
                var step = Workflow.SelectedStep;
                // When this is true, the document, key text and both tracking lists are emptied
                // and every step is added again below; when false, only steps whose key is not
                // already in loadedParagraphs are appended after the existing content.
                if (clearExistingDocument)
                {
                    Workflow.Document.Blocks.Clear();
                    KeyTxt.Text = string.Empty;
                    loadedParagraphs.Clear();
                    loadedKeys.Clear();
                }
                var allSteps = _Workflow.All.ToList();
                for (int i = 0; i < allSteps.Count; i++)
                {
                    var currentStep = allSteps[i];
                    // Steps are matched by key, so a repeated key is shown only once: keys A, B, A
                    // give paragraphs for A and B only.
                    if (!loadedParagraphs.Any(t => t.Item1 == currentStep.Key))
                    {
                        // A step without a key run still gets its paragraph, and a null run is
                        // still recorded in loadedKeys.
                        if (allSteps[i].KeyRun != null)
                        {
                            KeyTxt.Inlines.Add(allSteps[i].KeyRun);
                        }
                        Workflow.Document.Blocks.Add(allSteps[i].Paragraph);

                        loadedParagraphs.Add(new Tuple<string, Paragraph>(allSteps[i].Key, allSteps[i].Paragraph));
                        loadedKeys.Add(new Tuple<string, Run>(allSteps[i].Key, allSteps[i].KeyRun));
                    }
                }

                // renderedSteps holds every step, duplicates included, and Wrap measures each step
                // in this list.
                renderedSteps = allSteps;
                RefreshReview();

                // MoveTo is tried only when the selected paragraph is already a block of MainTxt's
                // current document, which is checked before the document is reassigned below; any
                // failure is logged and the refresh continues.
                if (_Workflow.SelectedStep != null && _Workflow.SelectedStep.Paragraph != null && MainTxt.Document.Blocks.Any(bl => bl.Equals(_Workflow.SelectedStep.Paragraph)))
                {
                    try
                    {
                        MainTxt.MoveTo(_Workflow.SelectedStep.Paragraph);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Logger.Error(ex, "An error occurred Editor-Refresh(). {@eventId} {@correlationId}", eventId, correlationId);
                    }
                }
                // The caret goes back to the start of the step captured at the top, but only if
                // that paragraph is a block of the new document, compared by reference.
                MainTxt.Document = Workflow.Document;
                if (step != null && MainTxt.Document.Blocks.Any(b => b == step.Paragraph))
                {
                    MainTxt.CaretPosition = step.Paragraph.ContentStart;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the control can be left partly refreshed,
                // for example cleared but not yet refilled.
                AppLogger.Logger.Error(ex, "Except at Refresh.{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// Fires when the main RichTextBox is changed through user input.
        /// </summary>
        private void TextChanged(object sender, TextChangedEventArgs e)
        {
            AppLogger.Logger.Information("TextChanged- Start");
            var eventId = new EventId("TextChanged".GetHashCode(), "TextChanged");
            var correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("TextChanged initiated.{@eventId} {@correlationId}", eventId, correlationId);
                // An edit counts as a change only once the workflow is bound and it is neither
                // loading nor scrolling, so rebuilding the document during a load does not set
                // HasChanges.
                if (Workflow.IsBound && !IsLoading && !isScrolling)
                {
                    AppLogger.Logger.Information("TextChanged Step 1");
                    Workflow.HasChanges = true;
                }
                // Pasting or scrolling stops the layout work here, even though HasChanges may
                // already have been set above.
                if (_Pasting || isScrolling)
                {
                    AppLogger.Logger.Information("TextChanged Step 2");
                    return;
                }
                if (!_BlockPageSizing)
                {
                    AppLogger.Logger.Information("TextChanged Step 3");
                    // With word wrap on, or with no step selected, a throttled and debounced
                    // re-layout is scheduled; with a step selected and wrap off, no re-layout
                    // starts from here.
                    if (_WordWrapping || Workflow.SelectedStep == null)
                    {
                        AppLogger.Logger.Information("TextChanged Step 4");
                        DeferredUpdatePageSize();
                        AppLogger.Logger.Information("TextChanged Step 5");
                    }
                    else
                    {
                        AppLogger.Logger.Information("TextChanged Step 6");
                        switch (Workflow.FontDisplaySize)
                        {
                            case NordeRia.Library.FontDisplaySize.Small:
                                break;
                            case NordeRia.Library.FontDisplaySize.Medium:
                                break;
                            case NordeRia.Library.FontDisplaySize.Large:
                                break;
                        }
                        AppLogger.Logger.Information("TextChanged Step 7");
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Exception in TextChanged..{@eventId} {@correlationId}", eventId, correlationId);
            }
            finally
            {
                // The event is marked handled on every path, including early returns and logged
                // exceptions.
                e.Handled = true;
            }
            AppLogger.Logger.Information("TextChanged- End");
            e.Handled = true;
        }
        /// <summary>
        /// Fires when the main RTB is resized.
        /// </summary>
        /// <remarks>
        /// Updates the main RTB, RE-renders all layout objects, and recalculates word-breaks on all components AFAP.
        /// </remarks>
        private void UpdatePageSize(object sender, SizeChangedEventArgs e)
        {
            // Size changes are not throttled: each SizeChanged event runs the whole wrap or unwrap
            // synchronously on the UI thread.
            UndeferredPageSize();
        }

        /// <summary>
        /// Recalculates and resizes the containing objects from UpdatePageSize.
        /// </summary>
        /// <remarks>
        /// Wraps the text when word wrapping is on, otherwise un-wraps it.
        /// </remarks>
        private void UndeferredPageSize()
        {

            var eventId = new EventId("UndeferredPageSize".GetHashCode(), "UndeferredPageSize");
            var correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("UndeferredPageSize initialized.{@eventId} {@correlationId}", eventId, correlationId);
                // The null checks come before the members they guard, so the order of these
                // conditions matters. Nothing is laid out while a workflow is opening, before it
                // is ready, before MainTxt has a measured width, or when there are no steps.
                if (
                    OpeningWorkflow ||
                    Workflow == null ||
                    !Workflow.IsReady ||
                    MainTxt == null ||
                    MainTxt.ActualWidth <= 0D ||
                    Workflow.All.Count == 0) return;
                if (_WordWrapping)
                {
                    Wrap();
                }
                else
                {
                    Unwrap();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Exception at UndeferredPageSize.{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// UIElement.UpdateLayout is not virtual, so this method hides it: a call through an Editor
        /// reference runs wrap or unwrap, while a call through a UIElement reference still runs
        /// WPF's own layout pass.
        /// </summary>
        public void UpdateLayout()
        {
            UndeferredPageSize();
        }

        /// <summary>
        /// Recalculates and resizes the containing objects after a text change.
        /// </summary>
        /// <remarks>
        /// Runs at most once per threshold period and defers the wrap or un-wrap on a background worker until the text has stopped changing for a short while, so as to not execute on every single change made to the RTB.
        /// </remarks>
        private void DeferredUpdatePageSize()
        {
            var eventId = new EventId("DeferredUpdatePageSize".GetHashCode(), "DeferredUpdatePageSize");
            var correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("DeferredUpdatePageSize initialized.{@eventId} {@correlationId}", eventId, correlationId);
                var currentTime = DateTime.Now;
                // Check if enough time has elapsed since the last update
                if (currentTime - _lastPageSizeUpdate < _pageSizeUpdateThreshold)
                {
                    // A call inside the window schedules nothing and does not extend the debounce,
                    // so its edit is laid out only if a worker started earlier is still waiting.
                    return;
                }

                // Update the timestamp of the last update
                _lastPageSizeUpdate = currentTime;

                // The timestamp is updated before this readiness check, so a call rejected here
                // still starts a new throttle window.
                if (
                    OpeningWorkflow ||
                    !Workflow.IsReady ||
                    MainTxt.ActualWidth <= 0D ||
                    Workflow.All.Count == 0
                    ) return;
                if (_WordWrapping)
                {
                    // The worker is created once and reused. Its DoWork polls every 10 ms until
                    // 350 ms have passed since _WordWrapUpdateTime, then posts Wrap to the UI
                    // thread, because the worker thread cannot touch WPF elements.
                    if (_WordWrapUpdater == null)
                    {
                        _WordWrapUpdater = new BackgroundWorker();
                        _WordWrapUpdater.DoWork += (object o, DoWorkEventArgs s) =>
                        {
                            while (DateTime.Now.Subtract(_WordWrapUpdateTime).TotalMilliseconds < 350)
                            {
                                Thread.Sleep(10);
                            }
                            Dispatcher.BeginInvoke(new Action(Wrap));
                        };
                    }
                    else if (_WordWrapUpdater.IsBusy)
                    {
                        // While the worker is waiting, each accepted call only pushes the quiet
                        // period back: accepted calls at 0 ms and 300 ms make Wrap run about 650
                        // ms after the first.
                        _WordWrapUpdateTime = DateTime.Now;
                        return;
                    }
                    _WordWrapUpdateTime = DateTime.Now;
                    // RunWorkerAsync throws InvalidOperationException on a busy worker, which is
                    // why IsBusy is checked before it.
                    _WordWrapUpdater.RunWorkerAsync();
                }
                else
                {
                    // Without word wrap, the spacer runs are removed and SpanLines is reset to 1
                    // straight away, so the keys collapse to one line per step before the delayed
                    // Unwrap measures the page.
                    var removeInlines = KeyTxt.Inlines.Where(inline => inline.GetType().Equals(typeof(Run)) && inline.Tag?.ToString() == _LineSpacerTag).ToList();
                    for (int i = 0; i < removeInlines.Count; i++)
                    {
                        KeyTxt.Inlines.Remove(removeInlines[i]);
                    }

                    for (int i = 0; i < Workflow.All.Count; i++)
                    {
                        if (Workflow.All[i].ReviewControl != null)
                        {
                            Workflow.All[i].ReviewControl.SpanLines = 1;
                        }
                    }

                    if (_PageWidthCalculator == null)
                    {
                        _PageWidthCalculator = new BackgroundWorker();
                        _PageWidthCalculator.DoWork += (object o, DoWorkEventArgs s) =>
                        {
                            // This waits for 150 ms without calls, polling every 50 ms, so a
                            // single change is unwrapped about 150 to 200 ms later.
                            while (DateTime.Now.Subtract(_PageWidthUpdateTime).TotalMilliseconds < 150)
                            {
                                Thread.Sleep(50);
                            }
                            Dispatcher.BeginInvoke(new Action(Unwrap));
                        };
                    }
                    else if (_PageWidthCalculator.IsBusy)
                    {
                        _PageWidthUpdateTime = DateTime.Now;
                        return;
                    }
                    _PageWidthUpdateTime = DateTime.Now;
                    _PageWidthCalculator.RunWorkerAsync();
                }
                // ScheduleWrap runs only after a worker has been started; a call that finds a
                // worker busy returns earlier and skips it.
                ScheduleWrap();
            }
            catch (Exception ex)
            {

                AppLogger.Logger.Error(ex, "An error occurred at DeferredUpdatePageSize().{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// Un=Wraps the document text.
        /// </summary>
        /// <remarks>
        /// Called from UndeferredPageSize() only when WordWrapping is FALSE.
        /// </remarks>
        private void Unwrap()
        {
            var eventId = new EventId("Unwrap".GetHashCode(), "Unwrap");
            var correlationId = Guid.NewGuid();
            try
            {
                // Besides the opening and readiness checks, unwrapping is also skipped while the
                // view is scrolling.
                if (
                    OpeningWorkflow ||
                    !Workflow.IsReady ||
                    isScrolling)
                {
                    return;
                }

                // Spacer runs are found by a Tag whose string equals _LineSpacerTag; key runs with
                // any other tag stay in place.
                var removeInlines = KeyTxt.Inlines.Where(inline => inline.GetType().Equals(typeof(Run)) && inline.Tag?.ToString() == _LineSpacerTag).ToList();
                for (int i = 0; i < removeInlines.Count; i++)
                {
                    KeyTxt.Inlines.Remove(removeInlines[i]);
                }

                for (int i = 0; i < Workflow.All.Count; i++)
                {
                    if (Workflow.All[i].ReviewControl != null)
                    {
                        Workflow.All[i].ReviewControl.SpanLines = 1;
                    }
                }

                // The whole document is measured as one FormattedText in the document's default
                // font, then each inline's own formatting is applied over its range of characters,
                // so the measured width reflects the fonts actually used.
                var text = MainTxt.Document.GetText(true);
                FormattedText formattedText = new FormattedText(
                    text,
                    System.Globalization.CultureInfo.CurrentCulture,
                    MainTxt.Document.FlowDirection,
                    new Typeface(MainTxt.Document.FontFamily, MainTxt.Document.FontStyle, MainTxt.Document.FontWeight, MainTxt.Document.FontStretch),
                    MainTxt.Document.FontSize,
                    MainTxt.Document.Foreground);

                // totalCharCount is the offset of the current inline in text. It assumes text
                // holds each paragraph's Run and Hyperlink text in order, followed by
                // Environment.NewLine.
                var totalCharCount = 0;
                foreach (Block block in MainTxt.Document.Blocks)
                {
                    if (block.GetType().Equals(typeof(Paragraph)))
                    {
                        var para = (Paragraph)block;
                        foreach (Inline inline in para.Inlines)
                        {
                            // Inline types other than Run and Hyperlink keep a count of -1, so
                            // they are neither formatted nor counted in the offset; inside a
                            // Hyperlink, only its direct Run children are counted.
                            var charCount = -1;
                            if (inline.GetType().Equals(typeof(System.Windows.Documents.Run)))
                            {
                                charCount = ((System.Windows.Documents.Run)inline).Text.Length;
                            }
                            else if (inline.GetType().Equals(typeof(System.Windows.Documents.Hyperlink)))
                            {
                                var hyperLink = (Hyperlink)inline;
                                charCount = 0;
                                foreach (var hyperInline in hyperLink.Inlines)
                                {
                                    if (hyperInline.GetType().Equals(typeof(System.Windows.Documents.Run)))
                                    {
                                        var run = (Run)hyperInline;
                                        charCount += run.Text.Length;
                                    }
                                }
                            }
                            if (charCount > 0)
                            {
                                // The range is clamped to the end of text, because the
                                // FormattedText setters reject ranges that run past it: with text
                                // length 10 and offset 8, a 5-character run is cut to 2.
                                if (text.Length <= totalCharCount + charCount)
                                {
                                    charCount = text.Length - totalCharCount;
                                }
                                formattedText.SetFontFamily(inline.FontFamily, totalCharCount, charCount);
                                formattedText.SetFontStyle(inline.FontStyle, totalCharCount, charCount);
                                formattedText.SetFontWeight(inline.FontWeight, totalCharCount, charCount);
                                formattedText.SetFontSize(inline.FontSize, totalCharCount, charCount);
                                formattedText.SetForegroundBrush(inline.Foreground, totalCharCount, charCount);
                                formattedText.SetFontStretch(inline.FontStretch, totalCharCount, charCount);
                                formattedText.SetTextDecorations(inline.TextDecorations, totalCharCount, charCount);
                                totalCharCount += charCount;
                            }
                        }
                        // Blocks that are not paragraphs, such as lists or tables, add neither
                        // text nor a newline to the offset.
                        totalCharCount += Environment.NewLine.Length;
                    }
                }
                // FormattedText.Width is the width of the longest line. Text 900 wide in a box 600
                // wide gives a page width of 1150; text 400 wide in the same box gives 850.
                this.MainTxt.Document.PageWidth = Math.Max(formattedText.Width, MainTxt.ActualWidth) + 250D;
                // MainTxt is a RichTextBox, so this is WPF's own layout pass, which applies the
                // new page width at once.
                MainTxt.UpdateLayout();
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "An error occurred at Unwrap().{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// Wraps the document text.
        /// </summary>
        private void Wrap()
        {
            var eventId = new EventId("Wrap".GetHashCode(), "Wrap");
            var correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("Wrap initialized.{@eventId} {@correlationId}", eventId, correlationId);

                // isWrapping makes a call return while another wrap is still running, including
                // one that the worker posts in the meantime.
                if (
                    OpeningWorkflow ||
                    !Workflow.IsReady ||
                    isWrapping)
                {
                    return;
                }
                isWrapping = true;
                // The page width follows the main window minus 150, not the editor's own width;
                // UpdateLayout runs so that the character rectangles read below reflect this
                // width.
                MainTxt.Document.PageWidth = MainWindow.Current.ActualWidth - 150D;
                MainTxt.UpdateLayout();


                // Each display size has a fixed line height, and any other value keeps 1.0, so the
                // line count below then becomes roughly the paragraph height in pixels.
                var lineHeight = 1.0D;
                switch (Workflow.FontDisplaySize)
                {
                    case NordeRia.Library.FontDisplaySize.Small:
                        lineHeight = 15.96D;
                        break;
                    case NordeRia.Library.FontDisplaySize.Medium:
                        lineHeight = 18.67D;
                        break;
                    case NordeRia.Library.FontDisplaySize.Large:
                        lineHeight = 23.94D;
                        break;
                    case NordeRia.Library.FontDisplaySize.XLarge:
                        lineHeight = 37.24D;
                        break;
                }
                List<Run> newKeyInlines = new List<Run>();
                for (int i = 0; i < renderedSteps.Count; i++)
                {
                    var step = renderedSteps[i];
                    // The gap between the tops of a paragraph's start and end is its height minus
                    // its last line, so a one-line paragraph gives 0.
                    var startRect = step.Paragraph.ElementStart.GetCharacterRect(LogicalDirection.Forward);
                    var endRect = step.Paragraph.ElementEnd.GetCharacterRect(LogicalDirection.Forward);
                    // An infinite, MinValue or MaxValue top falls back to 0 for the start and to
                    // one line height for the bottom.
                    var kTop = ((startRect.Top == Double.PositiveInfinity) || (startRect.Top == Double.NegativeInfinity) || (startRect.Top == Double.NaN) || (startRect.Top == Double.MinValue) || (startRect.Top == Double.MaxValue)) ? 0D : Math.Round(startRect.Top, 2);
                    var kBottom = ((endRect.Top == Double.PositiveInfinity) || (endRect.Top == Double.NegativeInfinity) || (endRect.Top == Double.NaN) || (endRect.Top == Double.MinValue) || (endRect.Top == Double.MaxValue)) ? lineHeight : Math.Round(endRect.Top, 2) - kTop;
                    var spanLines = 1;
                    // This counts lines in multiples of the line height, allowing 1 pixel either
                    // way. For Medium (18.67) with kBottom 37.34, height 18.67 is not within
                    // 36.34..38.34, so spanLines becomes 2; height 37.34 then matches and the loop
                    // breaks. With kBottom 0, the loop never runs and spanLines stays 1.
                    for (double height = lineHeight; height <= kBottom + 1; height += lineHeight)
                    {
                        if (height >= kBottom - 1 && height <= kBottom + 1) break;
                        spanLines++;
                    }
                    if (step.KeyRun != null)
                    {
                        newKeyInlines.Add(step.KeyRun);

                        // Each extra line gets a transparent copy of the key, with the same text
                        // and font and tagged as a spacer, so KeyTxt gains a blank line of
                        // matching height.
                        for (int f = 1; f < Math.Max(1, spanLines); f++)
                        {
                            Run clone = new Run(step.KeyRun.Text)
                            {
                                FontSize = step.KeyRun.FontSize,
                                FontFamily = step.KeyRun.FontFamily,
                                FontWeight = step.KeyRun.FontWeight,
                                FontStretch = step.KeyRun.FontStretch,
                                Tag = _LineSpacerTag,
                                Foreground = System.Windows.Media.Brushes.Transparent
                            };
                            newKeyInlines.Add(clone);
                        }
                    }
                    // The review control spans the same number of lines as the key, so all three
                    // columns stay aligned.
                    if (step.ReviewControl != null)
                    {
                        step.ReviewControl.SpanLines = Math.Max(1, spanLines);
                    }
                }
                // The key column is rebuilt only when the number of inlines changes; an equal
                // count is treated as an unchanged layout, and only the colours are refreshed.
                if (KeyTxt.Inlines.Count != newKeyInlines.Count)
                {
                    var removeInlines = KeyTxt.Inlines.Where(inline => inline.GetType().Equals(typeof(Run)) && (inline.Tag != null ? inline.Tag.ToString() : "") == _LineSpacerTag).ToList();
                    foreach (var inline in removeInlines)
                    {
                        KeyTxt.Inlines.Remove(inline);
                    }

                    // Clearing Text removes every inline, including the key runs, so each run has
                    // no parent and can be added again in step order together with its spacers.
                    KeyTxt.Text = string.Empty;
                    for (int i = 0; i < newKeyInlines.Count; i++)
                    {
                        KeyTxt.Inlines.Add(newKeyInlines[i]);
                    }
                    // The column widths are reset so the grid measures again: the key, splitter
                    // and review columns size to their content, and the editor takes the rest.
                    KeyColumn.Width = new GridLength(1, GridUnitType.Auto);
                    KeySplitColumn.Width = new GridLength(1, GridUnitType.Auto);
                    EditorColumn.Width = new GridLength(1, GridUnitType.Star);
                    ReviewColumn.Width = new GridLength(1, GridUnitType.Auto);
                }
                else
                {
                    // Inlines tagged with a WorkflowStep are recoloured with that step's selection
                    // brush; spacer runs have a string tag and stay transparent.
                    foreach (var inline in KeyTxt.Inlines)
                    {
                        if (inline.Tag != null && inline.Tag.GetType().Equals(typeof(NordeRia.Library.WorkflowStep)))
                        {
                            var stp = inline.Tag as NordeRia.Library.WorkflowStep;
                            inline.Foreground = stp.GetSelectionBrush();
                        }
                    }
                }
                // The flag is cleared only after the whole pass, so a wrap posted while this one
                // runs is dropped rather than queued.
                isWrapping = false;
                
            }
            catch (Exception ex)
            {
                // A failed wrap clears the flag, so later calls still wrap.
                isWrapping = false;
                AppLogger.Logger.Error(ex, "An error occurred at Wrap().{@eventId} {@correlationId}", eventId, correlationId);
            }
        }
        #endregion
    }
}
