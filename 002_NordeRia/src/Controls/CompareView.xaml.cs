/*
 * Shows two workflow texts side by side with their differences highlighted. The constructor
 * reduces each raw text to its step lines with GetWorkflowSteps and diffs the results line by line
 * with DiffPlex. It then fills the left and right RichTextBoxes with one paragraph per diff line.
 * CreateParagraph and CreateRuns turn each piece into runs, give every run a background from its
 * change type, and render keyword spans through KeyWord. The fields currentKeyWord and currentLink
 * carry an unclosed keyword from one piece or line to the next, and scrolling either pane scrolls
 * the other to the same offsets.
 */
using DiffPlex;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;
using NordeRia.Library;
using System.Windows.Shell;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ConfigurationManager = System.Configuration.ConfigurationManager;

namespace NordeRia.Controls
{
    /// <summary>
    /// Interaction logic for CompareView.xaml
    /// </summary>
    public partial class CompareView : Window
    {
        /// <summary>
        /// Assembly title read in the constructor; a title containing "Test" selects the test title
        /// text, frame colour and icon.
        /// </summary>
        private string productName;
        /// <summary>
        /// Keyword whose end token was not found in the piece last scanned; while it is set,
        /// CreateRuns reads the start of the next piece as still inside that keyword. It is cleared
        /// once an end token is found and before the right pane is built.
        /// </summary>
        private KeyWord currentKeyWord;
        /// <summary>
        /// Run of a Reference link that is still open across pieces; more text of the same
        /// reference is added to this run instead of starting a new link.
        /// </summary>
        private Run currentLink;
        /// <summary>
        /// Whether the keyword span last scanned in CreateRuns closed within the same piece; every
        /// keyword step sets it before reading it.
        /// </summary>
        private bool endingTokenFound = true;

        public CompareView(string workflow1RawText, string workflow2RawText)
        {
            InitializeComponent();
            // Only the assembly title decides the styling, and the icon path comes from the
            // TestIcon or ProdIcon app setting; a missing setting makes the Uri constructor throw.
            AssemblyTitleAttribute assemblyTitleAttribute = Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyTitleAttribute))
                    as AssemblyTitleAttribute;
            productName = assemblyTitleAttribute.Title;
            if (productName.Contains("Test"))
            {
                TitleBarText.Text = "Test Capture";
                TitleBarText.Foreground = new SolidColorBrush(Colors.White);
                FrameOuter.Background = Tools.ToSolidColorBrush("#006699");
                Icon = new BitmapImage(new Uri(ConfigurationManager.AppSettings["TestIcon"]));
            }
            else
            {
                TitleBarText.Text = "Capture";
                TitleBarText.Foreground = new SolidColorBrush(Colors.Black);
                Icon = new BitmapImage(new Uri(ConfigurationManager.AppSettings["ProdIcon"]));

            }
            // Reads the light/dark flag through MainWindow.Current, so the main window must exist
            // before this window is built.
            RefreshLightDarkMode();
            var diffBuilder = new SideBySideDiffBuilder(new Differ());
            // Both texts are filtered to their step lines first, and every '|' separator becomes
            // three spaces, so the diff compares and shows the fields spaced out rather than
            // pipe-separated.
            var diff = diffBuilder.BuildDiffModel(GetWorkflowSteps(workflow1RawText).Replace("|", "   "), GetWorkflowSteps(workflow2RawText).Replace("|", "   "));
            LeftWorkflowText.Document.Blocks.Clear();
            foreach (DiffPiece line in diff.OldText.Lines)
            {
                // A line with text and no sub-pieces is rendered as one piece with the whole
                // line's change colour. A line with sub-pieces is rendered piece by piece, so each
                // sub-piece gets its own colour. A line with neither becomes a one-space
                // paragraph, so it still takes a row in the pane.
                if (!string.IsNullOrEmpty(line.Text) && line.SubPieces.Count == 0)
                {
                    LeftWorkflowText.Document.Blocks.Add(CreateParagraph(new List<DiffPiece> { line }));
                }
                else if (line.SubPieces.Count > 0)
                {
                    var paragraph = CreateParagraph(line.SubPieces);
                    LeftWorkflowText.Document.Blocks.Add(paragraph);
                }
                else
                {
                    LeftWorkflowText.Document.Blocks.Add(new Paragraph(new Run(" "))
                    {
                        FontSize = 14,
                        Margin = new Thickness(0, 0, 0, 0)
                    });
                }
            }
            RightWorkflowText.Document.Blocks.Clear();
            // A keyword or link left open at the end of the left pane does not carry into the
            // right pane.
            currentKeyWord = null;
            currentLink = null;
            foreach (DiffPiece line in diff.NewText.Lines)
            {
                // Same three cases as for the left pane, applied to the new text.
                if (!string.IsNullOrEmpty(line.Text) && line.SubPieces.Count == 0)
                {
                    RightWorkflowText.Document.Blocks.Add(CreateParagraph(new List<DiffPiece> { line }));
                }
                else if (line.SubPieces.Count > 0)
                {
                    var paragraph = CreateParagraph(line.SubPieces);
                    RightWorkflowText.Document.Blocks.Add(paragraph);
                }
                else
                {
                    RightWorkflowText.Document.Blocks.Add(new Paragraph(new Run(" "))
                    {
                        FontSize = 14,
                        Margin = new Thickness(0, 0, 0, 0)
                    });
                }
            }
        }

        /// <summary>
        /// Maps a DiffPlex change type to a run background: Inserted, Deleted and Modified each get
        /// their own brush, and every other type, such as Unchanged, stays transparent.
        /// </summary>
        private Brush ChangeTypeToColor(ChangeType Type)
        {
            switch (Type)
            {
                case ChangeType.Inserted:
                    return Tools.ToSolidColorBrush("#3333CC33");
                case ChangeType.Deleted:
                    return Tools.ToSolidColorBrush("#33CC3333");
                case ChangeType.Modified:
                    return Tools.ToSolidColorBrush("#336666CC");
                default:
                    return Brushes.Transparent;
            }
        }

        /// <summary>
        /// Builds one 14-point, zero-margin paragraph from the given pieces in order. Because
        /// CreateRuns keeps its keyword state in fields, a keyword opened in one piece continues
        /// into the next piece and, across calls, into the next line.
        /// </summary>
        private Paragraph CreateParagraph(List<DiffPiece> lines)
        {
            var paragraph = new Paragraph()
            {
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 0)
            };
            foreach (DiffPiece line in lines)
            {
                foreach (Run run in CreateRuns(line))
                {
                    paragraph.Inlines.Add(run);
                }
            }
            return paragraph;
        }

        /// <summary>
        /// Splits a piece's text into plain runs and keyword runs. Characters gather into a plain
        /// run until a KeyWord start token appears or a keyword is carried over. Then the pending
        /// plain run is emitted, the text up to the keyword's end token is stripped of quotes and
        /// brackets and rendered through KeyWord, and scanning resumes after the span. Null text
        /// gives no runs.
        /// </summary>
        private List<Run> CreateRuns(DiffPiece line)
        {
            var result = new List<Run>();
            var content = line.Text;
            if (content == null)
            {
                return result;
            }
            var currentIndex = 0;
            var currentRun = new Run();
            while (currentIndex < content.Length)
            {
                // Each start token is compared with a one-character string, so only
                // single-character start tokens can match here.
                bool isKeyWord = KeyWord.KeyWords.Any(kw => kw.TokenStart.Equals(content[currentIndex].ToString()));
                if (isKeyWord || currentKeyWord != null)
                {
                    // Plain text gathered so far is emitted before the keyword run so the runs
                    // stay in text order.
                    if (!string.IsNullOrEmpty(currentRun.Text))
                    {
                        result.Add(currentRun);
                        currentRun = new Run()
                        {
                            Background = ChangeTypeToColor(line.Type)
                        };
                    }
                    // A carried-over keyword takes precedence over any start token at this
                    // position, so the piece is first read as the continuation of the open span.
                    var keyWord = currentKeyWord != null ? currentKeyWord : KeyWord.KeyWords.FirstOrDefault(kw => kw.TokenStart.Equals(content[currentIndex].ToString()));
                    var endIndex = content.IndexOf(keyWord.TokenEnd, currentIndex);
                    // With no end token in this piece, the span runs to the last character and the
                    // keyword is stored for the next piece. For a 4-character piece with a start
                    // token at index 1, endIndex becomes 3 and the span text is everything from
                    // index 2 onward.
                    if (endIndex == -1)
                    {
                        endIndex = content.Length - 1;
                        endingTokenFound = false;
                        currentKeyWord = keyWord;
                    }
                    else
                    {
                        endingTokenFound = true;
                    }
                    // A Field span is widened by one: with the start at 0 and the end token found
                    // at 4, endIndex becomes 5, the text is Substring(1, 4) including the
                    // character at 4, and scanning resumes at 6.
                    if (keyWord == KeyWord.Field)
                    {
                        endIndex = endIndex + 1;
                    }
                    string inlineText;
                    // Example: a start token at index 0 and an end token at index 4 give
                    // Substring(1, 3), which is the text between them; a keyword carried over
                    // from the previous line has no start token here and takes Substring(0, 4).
                    // A negative length is clamped to 0, so a start token right before its end
                    // yields an empty string.
                    if (endingTokenFound)
                        inlineText = content.Substring(isKeyWord && currentIndex + 1 < content.Length ? currentIndex + 1 : currentIndex, endIndex - currentIndex - (isKeyWord ? 1 : 0) > 0 ? endIndex - currentIndex - (isKeyWord ? 1 : 0) : 0)
                            .Replace("“", "")
                            .Replace("”", "")
                            .Replace("\"", "")
                            .Replace("[", "")
                            .Replace("]", "");
                    else
                        inlineText = content.Substring(isKeyWord && currentIndex + 1 < content.Length ? currentIndex + 1 : currentIndex)
                            .Replace("“", "")
                            .Replace("”", "")
                            .Replace("\"", "")
                            .Replace("[", "")
                            .Replace("]", "");


                    // A span whose cleaned text is just the start token produces no run.
                    if (inlineText != keyWord.TokenStart)
                    {
                        // Reference spans become link text. An open link from an earlier piece has
                        // any ']' removed, then gets the new text and one closing ']' appended;
                        // otherwise a new hyperlink is made, and its run is coloured and
                        // remembered as currentLink.
                        if(keyWord == KeyWord.Reference)
                        {
                            if (currentLink != null)
                            {
                                currentLink.Text = $"{currentLink.Text.Replace("]", "")}{inlineText}]";
                            }
                            else
                            {
                                var link = keyWord.TextToUnboundHyperlink(inlineText);
                                // Only the run inside the hyperlink goes into the result; the cast
                                // throws if the hyperlink's first inline is not a Run.
                                var run = (Run)link.Inlines.FirstInline;
                                run.Background = ChangeTypeToColor(line.Type);
                                result.Add(run);
                                link.Cursor = Cursors.Hand;
                                currentLink = run;
                            }
                        }
                        else
                        {
                            var run = keyWord.TextToRun(null, inlineText);
                            run.Background = ChangeTypeToColor(line.Type);
                            result.Add(run);
                        }
                    }
                    // State is cleared only when the span closed in this piece; an unclosed span
                    // keeps currentKeyWord and currentLink for the next piece.
                    if (endingTokenFound)
                    {
                        currentKeyWord = null;
                        currentLink = null;
                    }
                    // Resumes after the span; for an unclosed span this index lies past the end of
                    // the content, which ends the loop.
                    currentIndex = endIndex + 1;
                }
                else
                {
                    // Plain characters accumulate into one run that takes the background of the
                    // piece's change type.
                    currentRun.Text += content[currentIndex];
                    currentRun.Background = ChangeTypeToColor(line.Type);
                    currentIndex++;
                }
            }
            // Trailing plain text after the last keyword is emitted here.
            if (!string.IsNullOrEmpty(currentRun.Text))
            {
                result.Add(currentRun);
            }
            return result;
        }

        /// <summary>
        /// Keeps the two panes in step: scrolling either RichTextBox moves the other to the same
        /// vertical and horizontal offsets.
        /// </summary>
        private void RichTextBox_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var otherRichTextBox = sender == LeftWorkflowText ? RightWorkflowText : LeftWorkflowText;
            otherRichTextBox.ScrollToVerticalOffset(e.VerticalOffset);
            otherRichTextBox.ScrollToHorizontalOffset(e.HorizontalOffset);
        }

        /// <summary>
        /// Refresh the colors based on the Light/Dark mode
        /// </summary>
        public void RefreshLightDarkMode()
        {
            // All three surfaces share one background colour for light mode and another for dark
            // mode, taken from the main window's current workflow.
            LeftWorkflowText.Background = MainWindow.Current.Editor.Workflow.IsLightMode ? Tools.ToSolidColorBrush("#FFFFFF") : Tools.ToSolidColorBrush("#333333");
            RightWorkflowText.Background = MainWindow.Current.Editor.Workflow.IsLightMode ? Tools.ToSolidColorBrush("#FFFFFF") : Tools.ToSolidColorBrush("#333333");
            FrameInner.Background = MainWindow.Current.Editor.Workflow.IsLightMode ? Tools.ToSolidColorBrush("#FFFFFF") : Tools.ToSolidColorBrush("#333333");
        }

        /// <summary>
        /// Reduces a raw workflow text to the lines worth comparing. The first two non-empty lines,
        /// version and title, are kept as they are. After them, only '|'-separated lines outside
        /// BEGIN_APPENDIX/END_APPENDIX and BEGIN_VERSION/END_VERSION blocks remain, minus
        /// APPENDIX_REF, CHANGE, IMPORTANT_NOTE and FUNCTION lines.
        /// </summary>
        public string GetWorkflowSteps(string wfText)
        {
            // Splitting on both CR and LF with empty entries removed drops blank lines for any
            // line-ending style; the text needs at least two non-empty lines, or the indexing
            // below throws.
            string[] wfLines = wfText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var wfVersion = wfLines[0];
            var wfTitle = wfLines[1];

            int startIndex = 2;
            // When the second line is blank or has no '.', the loop starts at it, so besides being
            // appended as the title it also goes through the step filters below.
            if (string.IsNullOrWhiteSpace(wfTitle) || !wfTitle.Contains("."))
            {
                startIndex = 1;
            }

            var isAppendix = false;
            var isVersion = false;

            var workflowText = new StringBuilder();
            workflowText.AppendLine(wfVersion);
            workflowText.AppendLine(wfTitle);

            for (int i = startIndex; i < wfLines.Length; i++)
            {
                var line = wfLines[i];
                if (line.StartsWith("APPENDIX_REF") || line.StartsWith("CHANGE"))
                {
                    continue;
                }

                // Lines without a '|' outside a block are dropped. The block start markers are
                // only recognised on lines containing a '|', while the end markers need none.
                if (line.Contains("|") && !isAppendix && !isVersion)
                {
                    if (line.StartsWith("IMPORTANT_NOTE") || line.StartsWith("FUNCTION"))
                    {
                        continue;
                    }
                    else if (line.StartsWith("BEGIN_APPENDIX"))
                    {
                        isAppendix = true;
                        continue;
                    }
                    else if (line.StartsWith("BEGIN_VERSION"))
                    {
                        isVersion = true;
                        continue;
                    }
                    // A four-field step keeps only its first two fields, so "a|b|c|d" becomes
                    // "a|b"; lines with any other field count are kept whole.
                    var stepLine = line.Split('|', StringSplitOptions.None);
                    if (stepLine.Length == 4)
                    {
                        workflowText.AppendLine($"{stepLine[0]}|{stepLine[1]}");
                    }
                    else
                    {
                        workflowText.AppendLine(line);
                    }
                }
                else if (isAppendix && line.StartsWith("END_APPENDIX"))
                {
                    isAppendix = false;
                }
                else if (isVersion && line.StartsWith("END_VERSION"))
                {
                    isVersion = false;
                }
            }

            return workflowText.ToString();
        }

        #region UI Common Functions
        /// <summary>
        /// Title bar chrome buttons are fully opaque under the mouse and half transparent
        /// otherwise.
        /// </summary>
        private void ChromeButtonHover(object sender, MouseEventArgs e)
        {
            ((Border)sender).Opacity = 1D;
        }

        private void ChromeButtonHoverOut(object sender, MouseEventArgs e)
        {
            ((Border)sender).Opacity = 0.5D;
        }

        private void MinimizeBtnClick(object sender, MouseButtonEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeBtnClick(object sender, MouseButtonEventArgs e)
        {
            // Toggles between maximized and normal.
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void WindowStateChanged(object sender, EventArgs e)
        {
            // The title bar and chrome buttons use different margins when maximized than in the
            // normal state.
            TitleBar.Margin = WindowState == WindowState.Maximized ? new Thickness(6, 6, 6, 0) : new Thickness(4, 0, 4, 0);
            ChromeButtons.Margin = WindowState == WindowState.Maximized ? new Thickness(0, 3, 7, 0) : new Thickness(0, 3, 1, 0);
        }

        private void CloseBtnClick(object sender, MouseButtonEventArgs e)
        {
            Close();
        }
        #endregion
    }
}
