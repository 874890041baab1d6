using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace NordeRia.Library
{
    /// <summary>
    /// A kind of text in a step. In the editor each piece is a Run whose Tag is the kind's Name;
    /// in a saved file, and in the text read from Word, it stands between the kind's two tokens,
    /// e.g. "&lt;OPEN&gt;". PlainText has no tokens. A Reference is a Hyperlink holding such a Run and
    /// a ReferenceStepListener. The Word colours are the ones WorkflowParser reads and Ext writes.
    /// </summary>
    public class KeyWord
    {
        private const string ZERO_WIDTH_SPACE = "\u200B";

        public static readonly KeyWord Action = new KeyWord("Action", "<", ">", "#AA3333", "#E79595", FontWeights.Bold);
        // A field shows its brackets, so it is written "[[name]]"; this is why the readers move
        // its end one character on. Its name is the tag the editor gives its "[Field]" runs.
        public static readonly KeyWord Field = new KeyWord("FIELD", "[", "]", "#555555", "#BBBBBB", FontWeights.Bold, "[", "]");
        public static readonly KeyWord Item = new KeyWord("Item", "{", "}", "#22BBBB", "#66DDDD", FontWeights.Bold);
        // A literal shows straight quotes, which the readers drop from its text.
        public static readonly KeyWord Literal = new KeyWord("Literal", "“", "”", "#228822", "#66CC66", FontWeights.Bold, "\"", "\"");
        public static readonly KeyWord KeyPress = new KeyWord("KeyPress", "«", "»", "#BB22BB", "#E070E0", FontWeights.Bold);
        // A reference shows "[target]", as its listener writes it.
        public static readonly KeyWord Reference = new KeyWord("Reference", "‘", "’", "#003399", "#6699FF", FontWeights.Bold, "[", "]", System.Windows.TextDecorations.Underline);
        public static readonly KeyWord PlainText = new KeyWord("PlainText", string.Empty, string.Empty, "#000000", "#FFFFFF", FontWeights.Normal);

        public static readonly List<KeyWord> KeyWords = new List<KeyWord> { Action, Field, Item, Literal, KeyPress, Reference, PlainText };

        private readonly string _ShownBefore;
        private readonly string _ShownAfter;

        private KeyWord(string Name, string TokenStart, string TokenEnd, string LightColor, string DarkColor, FontWeight FontWeight, string ShownBefore = "", string ShownAfter = "", TextDecorationCollection TextDecorations = null)
        {
            this.Name = Name;
            this.TokenStart = TokenStart;
            this.TokenEnd = TokenEnd;
            ForegroundLight = Tools.ToSolidColorBrush(LightColor);
            ForegroundLight.Freeze();
            ForegroundDark = Tools.ToSolidColorBrush(DarkColor);
            ForegroundDark.Freeze();
            FontStyle = FontStyles.Normal;
            this.FontWeight = FontWeight;
            this.TextDecorations = TextDecorations;
            _ShownBefore = ShownBefore;
            _ShownAfter = ShownAfter;
        }

        public string Name { get; }
        public string TokenStart { get; }
        public string TokenEnd { get; }
        public SolidColorBrush ForegroundLight { get; }
        public SolidColorBrush ForegroundDark { get; }
        public FontStyle FontStyle { get; }
        public FontWeight FontWeight { get; }
        public TextDecorationCollection TextDecorations { get; }

        /// <summary>
        /// One Run of this kind showing Text. SpaceBefore and SpaceAfter put a zero-width space at
        /// its start and end; those are invisible and are dropped when a step is read back.
        /// Workflow may be null, and then the light-mode colour is used.
        /// </summary>
        public Run TextToRun(Workflow Workflow, string Text, bool SpaceBefore = false, bool SpaceAfter = false)
        {
            Run run = new Run(string.Format("{0}{1}{2}", SpaceBefore ? ZERO_WIDTH_SPACE : string.Empty, Show(Text), SpaceAfter ? ZERO_WIDTH_SPACE : string.Empty));
            Format(run, Workflow);
            return run;
        }

        /// <summary>
        /// The Run of this kind showing Text, with zero-width-space PlainText runs before and after
        /// it as asked, so the caret has a place beside the keyword where typing does not extend it.
        /// </summary>
        public IEnumerable<Run> TextToRuns(Workflow Workflow, string Text, bool SpaceBefore = false, bool SpaceAfter = false)
        {
            if (SpaceBefore)
            {
                yield return PlainText.TextToRun(Workflow, ZERO_WIDTH_SPACE);
            }
            yield return TextToRun(Workflow, Text);
            if (SpaceAfter)
            {
                yield return PlainText.TextToRun(Workflow, ZERO_WIDTH_SPACE);
            }
        }

        /// <summary>
        /// A reference to the step, function, appendix or attachment named by Text. The link's
        /// listener binds it once the workflow is loaded (Workflow.BindAllReferences).
        /// </summary>
        public Hyperlink TextToHyperlink(Workflow Workflow, string Text)
        {
            Run run = TextToRun(Workflow, Text);
            Hyperlink hyperlink = new Hyperlink(run);
            Link(hyperlink, run, Workflow);
            return hyperlink;
        }

        /// <summary>
        /// A link that only shows the reference text, with no listener behind it.
        /// </summary>
        public Hyperlink TextToUnboundHyperlink(string Text)
        {
            return new Hyperlink(TextToRun(null, Text))
            {
                FontStyle = FontStyle,
                FontWeight = FontWeight,
                TextDecorations = TextDecorations
            };
        }

        /// <summary>
        /// The run as written in a saved step: its text between this kind's tokens, or for
        /// PlainText the text itself, less the blanks at the start of the line (IsFirst) and at
        /// its end (IsLast). Zero-width spaces only give the caret room and are not written.
        /// </summary>
        public string ToPlainText(Run Run, bool IsFirst, bool IsLast)
        {
            string text = Run.Text ?? string.Empty;
            if (this == PlainText)
            {
                text = text.Replace(ZERO_WIDTH_SPACE, string.Empty);
                text = IsFirst ? text.TrimStart() : text;
                return IsLast ? text.TrimEnd() : text;
            }
            return Tokenize(text);
        }

        /// <summary>
        /// The link as written in a saved step: the text of all its runs between this kind's tokens.
        /// </summary>
        public string ToPlainText(Hyperlink Hyperlink)
        {
            string text = string.Concat(Hyperlink.Inlines.Select(inline => inline.GetText()));
            return this == PlainText ? text : Tokenize(text);
        }

        /// <summary>
        /// Puts Text of this kind at the editor's caret, in place of the selected text, and leaves
        /// the caret after it. A reference is bound at once. Plain text holding token characters
        /// is tagged "Encode", so it is saved escaped and not read back as keywords.
        /// </summary>
        public void Insert(NordeRia.Editor Editor, string Text, bool TrackUndo)
        {
            Workflow workflow = Editor.Workflow;
            if (TrackUndo)
            {
                workflow.TrackUndoableChange();
            }

            RichTextBox box = Editor.MainTxt;
            if (!box.Selection.IsEmpty)
            {
                box.Selection.Text = string.Empty;
            }
            TextPointer position = box.CaretPosition.GetInsertionPosition(LogicalDirection.Forward);

            Inline inserted;
            if (this == Reference)
            {
                Run run = TextToRun(workflow, Text);
                Hyperlink hyperlink = new Hyperlink(run, position);
                ReferenceStepListener listener = Link(hyperlink, run, workflow);
                listener.RefreshBinding();
                inserted = hyperlink;
            }
            else
            {
                Run run = new Run(Show(Text), position);
                Format(run, workflow);
                if (this == PlainText && Editor.ReplaceTokens.Any(token => Text.Contains(token)))
                {
                    run.Tag = "Encode";
                }
                inserted = run;
            }

            box.CaretPosition = inserted.ElementEnd;
        }

        /// <summary>
        /// Click on a reference: shows the step it points to, or opens its function, appendix or
        /// attachment.
        /// </summary>
        public static void ReferenceStepClicked(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Hyperlink hyperlink))
            {
                return;
            }
            ReferenceStepListener listener = hyperlink.Tag as ReferenceStepListener ?? hyperlink.Inlines.FirstInline?.DataContext as ReferenceStepListener;
            if (listener == null || !listener.IsValidReference)
            {
                return;
            }

            Workflow workflow = listener.Workflow;
            string target = listener.ReferenceText.Replace("[", string.Empty).Replace("]", string.Empty);
            switch (listener.KeyStepReferenceType)
            {
                case ReferenceStepTypes.WorkflowStep:
                    WorkflowStep step = workflow.All.FirstOrDefault(s => s.Key == target);
                    if (step != null && workflow.Editor != null)
                    {
                        workflow.SelectedStep = step;
                        workflow.Editor.MainTxt.MoveTo(step.Paragraph);
                    }
                    break;
                case ReferenceStepTypes.Function:
                    Function function = workflow.Functions.FirstOrDefault(f => f.Name == target);
                    if (function != null)
                    {
                        MainWindow.Current.OpenFunction(function);
                    }
                    break;
                case ReferenceStepTypes.Appendix:
                    Appendix appendix = workflow.Appendices.FirstOrDefault(a => a.Name == target);
                    if (appendix != null)
                    {
                        MainWindow.Current.OpenAppendix(appendix);
                    }
                    break;
                case ReferenceStepTypes.Attachment:
                    Attachment attachment = workflow.Attachments.FirstOrDefault(a => a.FileName == target);
                    if (attachment != null)
                    {
                        MainWindow.Current.OpenAttachment(attachment);
                    }
                    break;
                default:
                    return;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Text as this kind shows it, e.g. "[name]" for a field.
        /// </summary>
        private string Show(string Text)
        {
            return string.Format("{0}{1}{2}", _ShownBefore, Text, _ShownAfter);
        }

        /// <summary>
        /// Shown text between the tokens. The shown marks are put back when they were edited away,
        /// so a field is always read back whole.
        /// </summary>
        private string Tokenize(string Text)
        {
            string core = Text.Trim('\u200B');
            if (_ShownBefore.Length > 0 && core.StartsWith(_ShownBefore))
            {
                core = core.Substring(_ShownBefore.Length);
            }
            if (_ShownAfter.Length > 0 && core.EndsWith(_ShownAfter))
            {
                core = core.Substring(0, core.Length - _ShownAfter.Length);
            }
            return string.Format("{0}{1}{2}", TokenStart, Show(core), TokenEnd);
        }

        private void Format(Run Run, Workflow Workflow)
        {
            Run.Tag = Name;
            Run.Foreground = Workflow == null || Workflow.IsLightMode ? ForegroundLight : ForegroundDark;
            Run.FontStyle = FontStyle;
            Run.FontWeight = FontWeight;
            if (TextDecorations != null)
            {
                Run.TextDecorations = TextDecorations;
            }
        }

        private ReferenceStepListener Link(Hyperlink Hyperlink, Run Run, Workflow Workflow)
        {
            ReferenceStepListener listener = new ReferenceStepListener(Workflow, Run);
            Hyperlink.Tag = listener;
            Hyperlink.FontStyle = FontStyle;
            Hyperlink.FontWeight = FontWeight;
            Hyperlink.TextDecorations = TextDecorations;
            Hyperlink.Cursor = Cursors.Hand;
            Hyperlink.ContextMenu = new ReferenceStepContextMenu(Workflow, listener);
            Hyperlink.MouseLeftButtonDown += ReferenceStepClicked;
            return listener;
        }
    }
}
