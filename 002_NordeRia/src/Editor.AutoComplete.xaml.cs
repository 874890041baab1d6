/*
 * Runs word autocompletion, keyword-token tagging and caret movement for the editor's RichTextBox
 * by splitting and re-tagging the runs of the caret's paragraph. PreviewKeyUp calls
 * ReplaceKeywordTokens first. It then reads the word before the caret and, when it starts an
 * action word, shows the word as a red bold run followed by a grey "Suggestion" run.
 * SuggestionAutoComplete, CurrentWordAutoComplete, ActualWordAutoComplete and
 * CompleteMatchAutoComplete carry that pending state from one key release to the next.
 * PreviewMouseClickDown reads the same state to abandon a pending suggestion. The placeholder
 * methods move the caret between runs tagged "Placeholder" across the paragraphs of Workflow.All,
 * and the remaining methods handle a one-symbol backspace, bolding quoted text and selecting a run
 * through the dispatcher.
 */
using NordeRia.Library;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using Serilog;
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;

namespace NordeRia
{
    /// <summary>Interaction logic for Editor.xaml</summary>
    public partial class Editor
    {
        /// <summary>
        /// Tags the run at the caret "Encode" when the text at the caret holds any entry of
        /// ReplaceTokens. That text is the selection when it has non-blank text; otherwise it runs
        /// from one symbol before the caret to one after, or to the caret itself when nothing
        /// follows. Only a run whose tag is null, blank or the PlainText keyword name is retagged,
        /// so runs with any other tag keep theirs. Any exception is logged and swallowed.
        /// </summary>
        private void ReplaceKeywordTokens()
        {
            // Each method here opens with an EventId named after itself and a fresh Guid, so all
            // log lines written during one call share the same correlation id; string hash codes
            // are not guaranteed to match between runs, so the numeric id is only comparable
            // within one process.
            EventId eventId = new EventId("ReplaceKeywordTokens".GetHashCode(), "ReplaceKeywordTokens");
            Guid correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("ReplaceKeywordTokens initialized.{@eventId} {@correlationId}", eventId, correlationId);
                string caretMatch = "";
                if (MainTxt.Selection != null && !string.IsNullOrWhiteSpace(MainTxt.Selection.Text))
                {
                    caretMatch = MainTxt.Selection.Text;
                }
                else
                {
                    var lastcaretch = CaretPosition.GetPositionAtOffset(-1);
                    var nextcaretch = CaretPosition.GetPositionAtOffset(1) ?? CaretPosition.GetPositionAtOffset(0);
                    var range = new TextRange(lastcaretch, nextcaretch);
                    caretMatch = range.Text;
                }
                ;
                // The test is substring containment, so a two-symbol window around the caret
                // matches a one-character token on either side of it.
                if (ReplaceTokens.Any(t => caretMatch.Contains(t)))
                {

                    // TextPointer.Parent is a Run only when the caret sits inside run text; at an
                    // element edge it is the enclosing element, and nothing is tagged.
                    var parent = CaretPosition.Parent;
                    if (parent is Run rn)
                    {
                        // Text typed beside a keyword lands in its "PlainText" run, which is
                        // marked too.
                        if (rn.Tag == null || string.IsNullOrWhiteSpace(rn.Tag.ToString()) || KeyWord.PlainText.Name.Equals(rn.Tag))
                            rn.Tag = "Encode";
                    }


                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "An error occurred in ReplaceKeywordTokens().{@eventId} {@correlationId}", eventId, correlationId);
            }
        }
        //----
        private void PreviewKeyUp(object sender, KeyEventArgs e)
        {
            EventId eventId = new EventId("PreviewKeyUp".GetHashCode(), "PreviewKeyUp");
            Guid correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("PreviewKeyUp initialized.{@eventId} {@correlationId}", eventId, correlationId);
                // A typed token character marks its run "Encode", so it is saved as text.
                ReplaceKeywordTokens();
                // Only the main-row digit keys and the letter keys count, since both form
                // contiguous ranges in the Key enum; numeric keypad digits are separate enum
                // values and fall outside.
                var isDigit = e.Key >= Key.D0 && e.Key <= Key.D9;
                var isAlpha = e.Key >= Key.A && e.Key <= Key.Z;
                var shiftPressed = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
                var ctrlPressed = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);

                var WordCompleteFound = false;

                // Both settings are read again on every key release, so a change applies from the
                // next key; a value Convert cannot read throws and ends the handler in the catch
                // block.
                AutocompleteEnabled = Convert.ToBoolean(AppSettings.GetSetting("AutoComplete"));
                AutoCompletionMode = Convert.ToInt32(AppSettings.GetSetting("AutoCompletionMode"));

                #region Add Field
                // Autocompletion runs only with the setting on, mode 1, a letter or digit key
                // without Ctrl, and a caret paragraph whose Background is the shared
                // Brushes.Transparent object. Brushes have no == overload, so this compares
                // references, and a paragraph painted with any other brush does not qualify. Every
                // other key release skips straight to being marked handled.
                if (AutocompleteEnabled && AutoCompletionMode == 1 && ((isDigit) || isAlpha) && !ctrlPressed && MainTxt.CaretPosition.Paragraph != null && MainTxt.CaretPosition.Paragraph.Background == Brushes.Transparent)
                {
                    var suggestionFound = false;
                    var lineResult = "";

                    #region Append Last Key Press Till Now on Field
                    // The word is read from the start of the caret's line up to the caret, with
                    // line breaks turned into spaces. After TrimEnd the last space-separated piece
                    // is the word: for line text "click VERi" it is "VERi", and with the caret
                    // just after a space it is the word before that space.
                    var lastTypedWord = new TextRange(MainTxt.CaretPosition.GetLineStartPosition(0), MainTxt.CaretPosition).Text;
                    var splitLastTypedWord = lastTypedWord.TrimEnd().Replace('\n', ' ').Replace('\r', ' ').Split(' ');
                    // The grey rest of a pending suggestion is dropped before the word is read
                    // again; it is shown again below while the word still matches, and a new word
                    // starts with no suggestion.
                    if (SuggestionAutoComplete.Length > 0)
                    {
                        // The grey run is found by its text as the first inline equal to the
                        // uppercased suggestion, for example "IFY"; a different run with that same
                        // text earlier in the paragraph would be removed instead.
                        if (MainTxt.CaretPosition.Paragraph.Inlines.FirstOrDefault(c => c.GetText().Equals(SuggestionAutoComplete.ToUpper())) is Inline suggestionRun)
                            MainTxt.CaretPosition.Paragraph.Inlines.Remove(suggestionRun);
                        if (splitLastTypedWord.Last().Length < 3)
                            SuggestionAutoComplete = string.Empty;
                    }
                    // Once a suggestion is showing and the word has three or more characters, the
                    // released key is checked against the start of the suggestion. The word already
                    // holds the key: with suggestion "ify" and key I, the word is "VERi" and
                    // suggestionFound is set.
                    if (splitLastTypedWord.Last().Length >= 3 && SuggestionAutoComplete.Length > 0)
                    {
                        if (SuggestionAutoComplete.ToUpper().StartsWith(e.Key.ToString()))
                        {
                            CurrentWordAutoComplete = splitLastTypedWord.Last();
                            suggestionFound = true;
                        }
                        else
                            CurrentWordAutoComplete = splitLastTypedWord.Last();
                    }
                    else
                    {
                        CurrentWordAutoComplete = splitLastTypedWord.Last();
                    }

                    if (CurrentWordAutoComplete.Length >= 3 && SuggestionAutoComplete.Length == 0 && CompleteMatchAutoComplete == false)
                    {
                        ActualWordAutoComplete = CurrentWordAutoComplete;
                    }
                    else
                    if (CurrentWordAutoComplete.Length >= 3 && (SuggestionAutoComplete.Length > 0 || CompleteMatchAutoComplete == true))
                    {
                        if (shiftPressed)
                        {
                            ActualWordAutoComplete += e.Key.ToString().ToUpper();
                        }
                        else
                        {
                            ActualWordAutoComplete += e.Key.ToString().ToLower();
                        }
                    }




                    #endregion

                    var inlines = MainTxt.CaretPosition.Paragraph.Inlines;

                    // A word of zero or one character leaves here without marking the event
                    // handled, unlike the other exits.
                    if (CurrentWordAutoComplete.Length <= 1) return;

                    // The search uses the word without its last character.
                    var matchingInlines = inlines.Where(i => CurrentWordAutoComplete.Length > 1 && i.GetText().Contains(CurrentWordAutoComplete.Substring(0, CurrentWordAutoComplete.Length - 1)));
                    Inline fieldRun = null;
                    // The run chosen is the first matching inline that Overlaps reports at the
                    // caret, or whose next inline does. With a suggestion pending, the caret is
                    // first moved to the end of that run, where the rebuild below cuts it.
                    foreach (var field in matchingInlines)
                    {
                        if (field.Overlaps(MainTxt.CaretPosition, MainTxt.CaretPosition) || field.NextInline != null && field.NextInline.Overlaps(MainTxt.CaretPosition, MainTxt.CaretPosition))
                        {
                            fieldRun = field;
                            if (SuggestionAutoComplete.Length == 0)
                                break;
                            MainTxt.CaretPosition = fieldRun.ContentEnd;
                            break;

                        }
                    }

                    var currentCaretRunText = CaretPosition.GetTextInRun(LogicalDirection.Forward);
                    // Completion stops, with the event marked handled, when no run was found, the
                    // run is empty, the word is under three characters, or text follows the caret
                    // in its run without a leading space. A word is therefore only completed at
                    // the end of its run or just before a space; with "fy" right after the caret
                    // nothing changes.
                    if (fieldRun == null || string.IsNullOrEmpty(fieldRun.GetText()) || CurrentWordAutoComplete.Length < 3 || (!string.IsNullOrEmpty(currentCaretRunText) && !currentCaretRunText.StartsWith(" ")))
                    {
                        e.Handled = true;
                        return;
                    }

                    if (CurrentWordAutoComplete.Length >= 3)
                    {
                        WordCompleteFound = false;
                        CompleteMatchAutoComplete = false;
                        // Words under three characters have already returned, so this search
                        // always runs at this point. Although the loop walks ActionWords, only
                        // "verify" is compared, case-insensitively, against the typed word with
                        // zero-width spaces removed. The suggestion is the rest of the action word
                        // past the typed length, in the action word's own case: "ver" against
                        // "Verify" gives "ify". An empty rest means the whole word was typed, so
                        // CompleteMatchAutoComplete is set.
                        foreach (var w in ActionWords)
                        {
                            if (w.ToLower() == "verify")
                            {
                                if (w.ToLower().StartsWith(CurrentWordAutoComplete.Replace("\u200B", "").ToLower()))
                                {
                                    SuggestionAutoComplete = w.Substring(CurrentWordAutoComplete.Replace("\u200B", "").Length);
                                    if (SuggestionAutoComplete.Length == 0)
                                    {
                                        CompleteMatchAutoComplete = true;
                                    }
                                    WordCompleteFound = true;
                                    break;
                                }
                            }
                        }

                        if (!WordCompleteFound)
                        {
                            // If no action word matches, the run that showed the suggestion falls
                            // back to plain text holding the typed word. Other runs, and TextField
                            // runs, are left as they are.
                            if (SuggestionAutoComplete.Length > 0 && fieldRun.Tag != "TextField")
                            {
                                // Proveravamo samo kod search, i action dela. PlainText u character markdown-u ne diramo
                                // Imamo u Editor TextField-ove, PlainText mora imati dodatni check inace pukne editor karaktera 
                                var wordIndex = ((Run)fieldRun).Text.LastIndexOf(CurrentWordAutoComplete);
                                // Trace: after "VER" with "IFY" pending, an X that lands in the
                                // red run makes it "VERx". No action word starts with "verx", so
                                // the run text becomes "verx" and the run is tagged PlainText.
                                if (wordIndex >= 0 && (fieldRun.Tag == null || (fieldRun.Tag != null && fieldRun.Tag.ToString() != "PlainText")))
                                {
                                    // Only runs not yet tagged PlainText are rewritten. This keeps
                                    // typed text that has already been marked from being replaced
                                    // again. Only the typed word in the run is rewritten; the rest
                                    // of its text stays.
                                    fieldRun.Tag = "PlainText";
                                    ((Run)fieldRun).Text = ((Run)fieldRun).Text.Remove(wordIndex, CurrentWordAutoComplete.Length).Insert(wordIndex, ActualWordAutoComplete);
                                    MainTxt.CaretPosition = ((Run)fieldRun).ContentEnd;
                                }
                            }
                            // Clearing the suggestion means the next key finds nothing pending, so
                            // ActualWordAutoComplete is seeded again from the whole word at its
                            // next read of three or more characters.
                            SuggestionAutoComplete = string.Empty;
                            e.Handled = true;
                            return;
                        }

                    }
                    #region If Suggestion Found
                    if (!string.IsNullOrEmpty(SuggestionAutoComplete))
                    {

                        // The run is cut at the last place the typed word appears, dropping the
                        // word and the text after the caret, which are then rebuilt as separate
                        // runs.
                        var replaceRun = (Run)fieldRun;
                        // textInRun is the rest of the caret's run, which the gate above allows
                        // only when it is empty or starts with a space.
                        string? textInRun = MainTxt.CaretPosition.GetTextInRun(LogicalDirection.Forward);
                        // Both branches compute the same text, so suggestionFound does not change
                        // how the run is cut.
                        if (suggestionFound == true)
                        {
                            // The text comes from the inline holding the caret; when that inline
                            // is empty, the previous inline's text is used.
                            var fieldBefore = ((Inline)MainTxt.CaretPosition.Parent).GetText();
                            if (string.IsNullOrEmpty(fieldBefore))
                            {
                                fieldBefore = ((Inline)MainTxt.CaretPosition.Parent).PreviousInline.GetText();
                            }
                            // Trace: for "click ver" with the caret at its end, textInRun is
                            // empty, and the run becomes "click " before "VER" and "IFY" are
                            // added.
                            replaceRun.Text = fieldBefore.Remove(fieldBefore.LastIndexOf(CurrentWordAutoComplete), CurrentWordAutoComplete.Length + textInRun.Length);

                        }
                        else
                        {
                            var fieldBefore = ((Inline)MainTxt.CaretPosition.Parent).GetText();
                            if (string.IsNullOrEmpty(fieldBefore))
                            {
                                fieldBefore = ((Inline)MainTxt.CaretPosition.Parent).PreviousInline.GetText();
                            }

                            replaceRun.Text = fieldBefore.Remove(fieldBefore.LastIndexOf(CurrentWordAutoComplete), CurrentWordAutoComplete.Length + textInRun.Length);
                        }

                        // Text that followed the caret gets its own PlainText run, and the word
                        // runs are inserted between it and the cut run.
                        if (!string.IsNullOrEmpty(textInRun))
                        {
                            Run txt = new Run(textInRun) { Tag = "PlainText" };
                            MainTxt.CaretPosition.Paragraph.Inlines.InsertAfter(fieldRun, txt);
                        }
                        #region PlainText

                        Run atBegin = new Run(CurrentWordAutoComplete.ToUpper())
                        {
                            Foreground = Workflow.IsLightMode ? "#db6868".ToSolidColorBrush() : "#e79595".ToSolidColorBrush(),
                            FontWeight = System.Windows.FontWeights.Bold
                        };
                        Run atEnd = new Run(SuggestionAutoComplete.ToUpper())
                        {
                            Tag = "Suggestion",
                            Foreground = Brushes.LightGray,
                            FontWeight = System.Windows.FontWeights.Bold
                        };
                        // Each insert goes directly after fieldRun, so the final order is the cut
                        // run, the red word, the grey suggestion, then the saved tail. The red
                        // shade follows Workflow.IsLightMode.
                        MainTxt.CaretPosition.Paragraph.Inlines.InsertAfter(fieldRun, atEnd);
                        MainTxt.CaretPosition.Paragraph.Inlines.InsertBefore(atEnd, atBegin);

                        // A cut run left empty, as when the typed word was its whole text, is
                        // removed from the paragraph.
                        if (string.IsNullOrEmpty(fieldRun.GetText()))
                        {
                            MainTxt.CaretPosition.Paragraph.Inlines.Remove(fieldRun);

                        }
                        // The caret ends after the red word and before the grey run, so the next
                        // character is typed right after the word; the next key release then
                        // removes the grey run and reads the word again.
                        MainTxt.CaretPosition = atBegin.ContentEnd;


                        #endregion



                    }

                    #region Action Word Found
                    else if (WordCompleteFound)
                    {
                        // On a full match there is no gray suffix. Only the highlighted word is
                        // inserted, and the pending suggestion is cleared: the word is taken.
                        var replaceRunMatch = (Run)fieldRun;
                        // The run is cut exactly as in the suggestion branch. Typing the whole of
                        // "verify" ends here with a single red "VERIFY" run after the remaining
                        // text.
                        string? textInRun = MainTxt.CaretPosition.GetTextInRun(LogicalDirection.Forward);
                        if (suggestionFound == true)
                        {
                            var fieldBefore = ((Inline)MainTxt.CaretPosition.Parent).GetText();
                            if (string.IsNullOrEmpty(fieldBefore))
                            {
                                fieldBefore = ((Inline)MainTxt.CaretPosition.Parent).PreviousInline.GetText();
                            }
                            replaceRunMatch.Text = fieldBefore.Remove(fieldBefore.LastIndexOf(CurrentWordAutoComplete), CurrentWordAutoComplete.Length + textInRun.Length);

                        }
                        else
                        {
                            var fieldBefore = ((Inline)MainTxt.CaretPosition.Parent).GetText();
                            if (string.IsNullOrEmpty(fieldBefore))
                            {
                                fieldBefore = ((Inline)MainTxt.CaretPosition.Parent).PreviousInline.GetText();
                            }

                            replaceRunMatch.Text = fieldBefore.Remove(fieldBefore.LastIndexOf(CurrentWordAutoComplete), CurrentWordAutoComplete.Length + textInRun.Length);
                        }

                        if (!string.IsNullOrEmpty(textInRun))
                        {
                            Run txt = new Run(textInRun) { Tag = "PlainText" };
                            MainTxt.CaretPosition.Paragraph.Inlines.InsertAfter(fieldRun, txt);
                        }
                        #region PlainText

                        Run atBeginMatch = new Run(CurrentWordAutoComplete.ToUpper())
                        {
                            Foreground = Workflow.IsLightMode ? "#db6868".ToSolidColorBrush() : "#e79595".ToSolidColorBrush(),
                            FontWeight = System.Windows.FontWeights.Bold
                        };

                        // Only one run is inserted, directly after the cut run and so ahead of any
                        // saved tail.
                        MainTxt.CaretPosition.Paragraph.Inlines.InsertAfter(fieldRun, atBeginMatch);

                        if (string.IsNullOrEmpty(fieldRun.GetText()))
                        {
                            MainTxt.CaretPosition.Paragraph.Inlines.Remove(fieldRun);

                        }
                        MainTxt.CaretPosition = atBeginMatch.ContentEnd;
                        // With both flags cleared nothing is pending, and PreviewMouseClickDown
                        // does nothing until a new partial word is suggested.
                        SuggestionAutoComplete = string.Empty;
                        CompleteMatchAutoComplete = false;

                        #endregion
                    }
                    #endregion
                    #endregion
                }
                #endregion
                // Every key release that reaches this line is marked handled, including keys that
                // skipped autocompletion entirely.
                e.Handled = true;
            }
            catch (Exception ex)
            {
                // Errors are logged with this call's ids and not rethrown; e.Handled keeps
                // whatever value was set before the failure.
                AppLogger.Logger.Error(ex, "Exception caught at lPreviewKeyUp.{@eventId} {@correlationId}", eventId, correlationId);
            }




        }


        /// <summary>
        /// Mouse Down Autocomplete Match
        /// </summary>

        /// <param name="e"></param>
        private void PreviewMouseClickDown(object sender, MouseButtonEventArgs e)
        {
            EventId eventId = new EventId("PreviewMouseClickDown".GetHashCode(), "PreviewMouseClickDown");
            Guid correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("PreviewMouseClickDown initialized.{@eventId} {@correlationId}", eventId, correlationId);
                // A mouse press while a suggestion is pending, or after a complete match, abandons
                // it. The grey run is removed, and the red run becomes a PlainText run holding the
                // word as typed, so "VER" followed by "IFY", typed as "ver", leaves a single
                // "ver". All three state fields are then cleared and Workflow.Refresh() is called.
                if (SuggestionAutoComplete.Length > 0 || CompleteMatchAutoComplete == true)
                {
                    // The red run is found as the first run in the caret paragraph whose text
                    // equals the uppercased word; if there is none, the pending state is left
                    // unchanged.
                    var current = MainTxt.CaretPosition.Paragraph.Inlines.FirstOrDefault(c => c.GetText().Equals(CurrentWordAutoComplete.ToUpper())) as Run;
                    if (current == null)
                        return;

                    var suggestionRun = MainTxt.CaretPosition.Paragraph.Inlines.FirstOrDefault(c => c.GetText().Equals(SuggestionAutoComplete.ToUpper())) as Run;
                    MainTxt.CaretPosition.Paragraph.Inlines.Remove(suggestionRun);
                    current.Tag = "PlainText";
                    current.Text = ActualWordAutoComplete;
                    SuggestionAutoComplete = string.Empty;
                    ActualWordAutoComplete = string.Empty;
                    CompleteMatchAutoComplete = false;
                    Workflow.Refresh();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Exception caught at PreviewMouseClickDown.{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        //----
        // Metoda za prelazak na sledeći placeholder
        private void MoveToNextPlaceholder()
        {
            EventId eventId = new EventId("MoveToNextPlaceholder".GetHashCode(), "MoveToNextPlaceholder");
            Guid correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("MoveToNextPlaceholder initialized.{@eventId} {@correlationId}", eventId, correlationId);
                // Placeholders are runs whose Tag reads "Placeholder", visited in Workflow.All
                // order and in inline order within each step's paragraph. Once the placeholder
                // holding the caret is found (caret between its start and end, both ends
                // included), the next one visited gets the caret at its start, even in a later
                // step.
                var workflowSteps = Workflow.All;
                bool foundActivePlaceholder = false;

                foreach (var step in workflowSteps)
                {
                    var placeholders = step.Paragraph.Inlines
                        .Where(i => i.Tag?.ToString() == "Placeholder")
                        .ToList();


                    foreach (var placeholder in placeholders)
                    {
                        if (!foundActivePlaceholder)
                        {
                            // Proveri da li je ovo trenutno selektovani placeholder
                            if (placeholder.ContentStart.CompareTo(MainTxt.CaretPosition) <= 0 &&
                                placeholder.ContentEnd.CompareTo(MainTxt.CaretPosition) >= 0)
                            {
                                foundActivePlaceholder = true; // Preskacemo ovaj placeholder jer je već aktivan
                            }
                        }
                        else
                        {
                            // Fokusiraj sledeći placeholder i izademo iz metode
                            MainTxt.CaretPosition = placeholder.ContentStart;
                            return;
                        }
                    }
                }

                // Ako nije pronadjen ni jedan placeholder nakon trenutnog, vracamo se na prvi placeholder
                var firstPlaceholder = workflowSteps
                    .SelectMany(s => s.Paragraph.Inlines)
                    .FirstOrDefault(i => i.Tag?.ToString() == "Placeholder");

                // This is reached when the caret was in no placeholder or in the last one. Either
                // way the caret goes to the first placeholder overall, so from plain text the jump
                // is to the first placeholder, not to the one after the caret. With no
                // placeholders at all, the caret stays.
                if (firstPlaceholder != null)
                {
                    MainTxt.CaretPosition = firstPlaceholder.ContentStart;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Exception caught at MoveToNextPlaceholder.{@eventId} {@correlationId}", eventId, correlationId);
            }

        }

        // Metoda za prelazak na prethodni placeholder

        private void MoveToPreviousPlaceholder()
        {
            EventId eventId = new EventId("MoveToPreviousPlaceholder".GetHashCode(), "MoveToPreviousPlaceholder");
            Guid correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("MoveToPreviousPlaceholder initialized.{@eventId} {@correlationId}", eventId, correlationId);
                // Placeholders are flattened in the same order MoveToNextPlaceholder visits them.
                var currentPlaceholders = Workflow.All.SelectMany(s => s.Paragraph.Inlines)
                                                          .Where(i => i.Tag?.ToString() == "Placeholder")
                                                          .ToList();

                // The scan starts at the last placeholder and takes the first one whose end lies
                // strictly before the caret. A placeholder holding the caret, or ending exactly at
                // it, is skipped, so from inside the third placeholder the caret moves to the
                // second. There is no wrap-around: when none ends before the caret, the caret does
                // not move.
                for (int i = currentPlaceholders.Count - 1; i >= 0; i--)
                {
                    var placeholder = currentPlaceholders[i];
                    if (placeholder.ContentEnd.CompareTo(MainTxt.CaretPosition) < 0)
                    {
                        MainTxt.CaretPosition = placeholder.ContentStart;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Exception caught at MoveToPreviousPlaceholder.{@eventId} {@correlationId}", eventId, correlationId);
            }

        }

        //----
        //-Osnovna provjera Delete tastera
        //-Ja se izgli da morao ovaj kod da napisem iz neznanja, ali je mozda i neophodno
        //--------------------------------------------------------
        private void HandleSafeBackspace(RichTextBox rtb)
        {
            EventId eventId = new EventId("HandleSafeBackspace".GetHashCode(), "HandleSafeBackspace");
            Guid correlationId = Guid.NewGuid();
            if (rtb == null)
                return;

            // 1) Najpre, ako je selekcija, briši selekciju i izađi:
            if (rtb.Selection != null && !rtb.Selection.IsEmpty)
            {
                rtb.Selection.Text = string.Empty;
                return;
            }

            // 2) Inače (selekcija prazna), obrati se caret-u:
            if (rtb.IsReadOnly || rtb.Selection.Text.Length > 0)
                return;

            var caretPosition = rtb.CaretPosition;       // TextPointer
            var docStart = rtb.Document.ContentStart;    // TextPointer
            var docEnd = rtb.Document.ContentEnd;      // TextPointer

            //  a) Ako je kursor već na samom početku dokumenta, ne radimo ništa:
            if (caretPosition.CompareTo(docStart) == 0)
                return;

            try
            {
                // b) Computa jedan simbol unazad (jedan Unicode „znak“)
                var previousPosition = caretPosition
                    .GetPositionAtOffset(-1, LogicalDirection.Backward);
                // (Ako je previousPosition == null, onda smo bukvalno na početku i više nema šta brisati.)

                if (previousPosition != null)
                {
                    // c) Kreiramo TextRange od previousPosition do caretPosition i pobrišemo ga:
                    var rangeToDelete = new TextRange(previousPosition, caretPosition);
                    // The offset counts WPF symbols, and an element edge counts as one, so at the
                    // start of a run or paragraph this range can span a boundary instead of a
                    // character.
                    rangeToDelete.Text = string.Empty;  // brišemo taj jedan simbol

                    // d) Postavljamo caret na mesto iza ($previousPosition):
                    rtb.CaretPosition = previousPosition;
                }
            }
            catch (Exception ex)
            {
                // Besides logging, the message is shown to the user in a dialog. No exception
                // leaves this method, and unlike the other methods it writes no start entry to the
                // log.
                AppLogger.Logger.Error(ex, "Exception at HandleSafeBackspace.{@eventId} {@correlationId}", eventId, correlationId);
                // Ako je neočekivan izuzetak, nećemo se rušiti celo — možda je TextPointer stigao do kraja dok je radio GetPositionAtOffset:
                MessageBox.Show("Error:" + ex.Message);
            }
        }

        /// <summary>
        /// Writes five lines, "Counter is: 0" through "Counter is: 4", to the console. The do-while
        /// runs its body before each test, and condition is never read.
        /// </summary>
        private void DoWhileLoop(bool condition)
        {
            int count = 0;
            do
            {
                Console.WriteLine("Counter is: " + count.ToString());
                count++;
            } while (count < 5);
        }

        //---

        private void ApplyBoldToQuotedText(Paragraph paragraph)
        {
            // The paragraph is rebuilt from its plain text, so every existing run is replaced and
            // its tags and formatting are lost.
            var text = new TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text;

            // Ukloni postojeće runove
            paragraph.Inlines.Clear();

            // The lazy group pairs each quote with the next one, so "x" and "y" give two matches
            // instead of one spanning both. "." does not cross a newline, an unpaired quote stays
            // in the plain text, and an empty pair gives an empty bold run.
            var regex = new Regex("\"(.*?)\"");
            int lastIndex = 0;

            // Each quoted part becomes a bold run tagged "Literal", without its quotes. Text
            // before, between and after quotes is kept as plain runs. For a"b"c"d" the result is
            // runs "a", "b", "c" and "d".
            foreach (Match match in regex.Matches(text))
            {
                // Text before a match is added only when it is not empty, so adjacent quoted parts
                // get no empty plain run between them.
                if (match.Index > lastIndex)
                    paragraph.Inlines.Add(new Run(text.Substring(lastIndex, match.Index - lastIndex)));
                // Dodaj tekst između navoda sa boldiranim stilom
                var boldRun = new Run(match.Groups[1].Value)
                {
                    FontWeight = FontWeights.Bold,
                    Tag = "Literal"
                };
                paragraph.Inlines.Add(boldRun);

                // lastIndex moves past the closing quote, so the next plain run starts right after
                // it.
                lastIndex = match.Index + match.Length;
            }

            // Dodaj ostatak teksta posle poslednjeg navoda
            if (lastIndex < text.Length)
            {
                var remainingText = text.Substring(lastIndex);
                paragraph.Inlines.Add(new Run(remainingText));
            }
        }

        #region Dispatcher Operator


        /// <summary>
        /// -Selects the given run in the editor through the dispatcher
        /// -You can also use async/await for <see cref="Dispatcher.Invoke(System.Action)" />
        /// </summary>
        /// <param name="fieldRun"></param>
        /// <param name="MainTxt"></param>
        private void callDispatcher(Run fieldRun, RichTextBox MainTxt)
        {
            EventId eventId = new EventId("callDispatcher".GetHashCode(), "callDispatcher");
            Guid correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("callDispatcher initialized.{@eventId} {@correlationId}", eventId, correlationId);
                // The work is queued at Background priority, behind pending input and layout work,
                // so the run's positions are read later. The try block covers only the queuing,
                // not the lambda when it runs. The MainTxt used is the parameter, which hides the
                // member of the same name.
                Dispatcher.InvokeAsync(() =>
                {
                    // The run's edges are checked when the lambda runs, not when it is queued. The
                    // box is then focused, the caret is put at the run's start, and the whole run
                    // is selected.
                    if (fieldRun.ContentStart != null && fieldRun.ContentEnd != null)
                    {
                        MainTxt.Focus();
                        MainTxt.CaretPosition = fieldRun.ContentStart;
                        MainTxt.Selection.Select(fieldRun.ContentStart, fieldRun.ContentEnd);
                    }
                    return;




                }, DispatcherPriority.Background);

            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Editor: An error occurred in callDispatcher .{@eventId} {@correlationId}", eventId, correlationId);
            }
        }




        #endregion
    }
}
