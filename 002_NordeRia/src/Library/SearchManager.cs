/*
 * Finds every case-insensitive occurrence of a text in a WPF RichTextBox and steps through the
 * matches by selecting them. LoadRTB must set the box before Search, which walks each block's
 * inlines and records the start and end TextPointers of each hit through AddResult. Navigate moves
 * CurrentResult forward or backward with wrap-around and selects it, except on the first call
 * after the results change. SearchResults, CurrentResult and the showFirstResult flag are shared
 * state, and ResetSearchResults clears all three.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace NordeRia.Library
{
    public class SearchManager
    {
        public RichTextBox CurrentRichTextBox;

        public SearchMatch CurrentResult { get; private set; }

        public List<SearchMatch> SearchResults { get; private set; }

        public bool HasResults => SearchResults.Any();

        public string FoundCountString => SearchResults.Count.ToString();

        /// <summary>
        /// Set by ResetSearchResults and AddResult, and cleared by the next Navigate call.
        /// </summary>
        bool showFirstResult = true;

        public SearchManager()
        {
            SearchResults = new List<SearchMatch>();
        }

        public void LoadRTB(RichTextBox rtb)
        {
            CurrentRichTextBox = rtb;
        }
        public void ResetSearchResults()
        {
            SearchResults.Clear();
            CurrentResult = null;
            showFirstResult = true;
        }

        /// <summary>
        /// Every added match resets CurrentResult to the first entry, so after a Search the current
        /// match is the earliest one found, not the latest.
        /// </summary>
        public void AddResult(SearchMatch searchResult)
        {
            SearchResults.Add(searchResult);
            CurrentResult = SearchResults.FirstOrDefault();
            showFirstResult = true;
        }

        public bool Navigate(SearchDirection searchDirection, RichTextBox rtb)
        {
            if (!SearchResults.Any() || CurrentResult == null)
            {
                return false;
            }

            // The first Navigate after the results change returns true without moving or calling
            // Select, which leaves selecting the first match to the caller.
            if (showFirstResult)
            {
                showFirstResult = false;
                return true;
            }

            var index = SearchResults.IndexOf(CurrentResult);

            // Wraps around at both ends: with three results, Forward from index 2 goes to index 0,
            // and Backwards from index 0 goes to index 2.
            if (searchDirection == SearchDirection.Forward)
            {
                //if last result
                if (index == SearchResults.Count - 1)
                {
                    CurrentResult = SearchResults.FirstOrDefault();
                }
                else
                {
                    CurrentResult = SearchResults[++index];
                }

                Select();
                return true;

            }

            //if first result
            if (index == 0)
            {
                CurrentResult = SearchResults.LastOrDefault();
            }
            else
            {
                CurrentResult = SearchResults[--index];
            }

            Select();
            return true;
        }

        public void Search(string searchTxt)
        {
            // Null, empty or whitespace-only input returns without touching the existing results.
            if (string.IsNullOrEmpty(searchTxt) || string.IsNullOrWhiteSpace(searchTxt))
                return;

            searchTxt = searchTxt.ToLower().Trim();

            //Build a string of spaces that are of the length of the search text to over write the found field with spaces
            List<char> blankSpaceCharacterList = new List<char>();

            for (var i = 0; i < searchTxt.Length; i++)
            {
                blankSpaceCharacterList.Add(' ');
            }

            string blankSpacesString = new string(blankSpaceCharacterList.ToArray());

            foreach (var block in CurrentRichTextBox.Document.Blocks)
            {
                var textOffset = 0;

                var startTextPointer = CurrentRichTextBox.Document.ContentStart;

                var endTextPointer = CurrentRichTextBox.Document.ContentStart;

                foreach (var inline in block.GetInlines())
                {
                    dynamic searchedElement;

                    var inLineText = string.Empty;

                    // Types are compared exactly, so subclasses such as Bold or Italic fall
                    // through to the final else and are skipped, as are inline UI containers.
                    if (inline.GetType().Equals(typeof(System.Windows.Documents.Run)))
                    {
                        searchedElement = inline;

                        inLineText = searchedElement.Text.ToLower();

                        // A run's text starts at its own ContentStart, whatever came before it.
                        textOffset = 0;

                    }
                    else if (inline.GetType().Equals(typeof(System.Windows.Documents.Hyperlink)) || inline.GetType().Equals(typeof(System.Windows.Documents.Span)))
                    {
                        searchedElement = inline;

                        //inline is a collection of inlines:
                        foreach (var child in searchedElement.Inlines)
                        {
                            // Only the first child Run whose text contains the query is searched,
                            // and later children of the same Span or Hyperlink are not.
                            if (child.GetType().Equals(typeof(System.Windows.Documents.Run)))
                            {
                                if (((System.Windows.Documents.Run)child).Text.ToLower().Contains(searchTxt))
                                {
                                    inLineText = ((System.Windows.Documents.Run)child).Text.ToLower();

                                    // Positions are then counted from the Span's or Hyperlink's
                                    // ContentStart, and the 1 steps over the child Run's opening
                                    // element symbol before its first character.
                                    textOffset = 1;

                                    break;
                                }
                            }

                            continue;
                        }

                        if (inLineText == string.Empty)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        continue;
                    }

                    while (inLineText.Contains(searchTxt))
                    {
                        startTextPointer = searchedElement.ContentStart.GetPositionAtOffset(inLineText.IndexOf(searchTxt) + textOffset);

                        endTextPointer = startTextPointer.GetPositionAtOffset(searchTxt.Length);

                        AddResult(new SearchMatch(startTextPointer, endTextPointer, searchTxt));

                        // Overwriting the match with spaces of equal length lets the next IndexOf
                        // find the following occurrence without shifting positions: in "abab" with
                        // "ab", the first hit is at 0, the text becomes "  ab", and the second hit
                        // is at 2.
                        inLineText = ReplaceFirst(inLineText, searchTxt, blankSpacesString);
                    }
                }
            }
        }

        public void Select()
        {
            CurrentRichTextBox.Focus();

            // CurrentResult must be non-null here, because its two pointers are read without a
            // check.
            CurrentRichTextBox.Selection.Select(CurrentResult.InlineContentStart, CurrentResult.InlineContentEnd);
        }

        /// <summary>
        /// Replaces only the earliest occurrence, and returns the text unchanged if search is
        /// absent; for "a-b-c" with "-" and "+", the result is "a+b-c".
        /// </summary>
        public string ReplaceFirst(string text, string search, string replace)
        {
            var pos = text.IndexOf(search);

            if (pos < 0)
            {
                return text;
            }

            return text.Substring(0, pos) + replace + text.Substring(pos + search.Length);
        }

        public enum SearchDirection
        {
            Forward,
            Backwards
        }
    }

    public class SearchMatch
    {
        public System.Windows.Documents.TextPointer InlineContentStart;

        public System.Windows.Documents.TextPointer InlineContentEnd;

        public string searchText = null;

        public SearchMatch(System.Windows.Documents.TextPointer InlineContentStart, System.Windows.Documents.TextPointer InlineContentEnd, string searchText)
        {
            this.InlineContentStart = InlineContentStart;
            this.InlineContentEnd = InlineContentEnd;
            this.searchText = searchText;

        }
    }
}
