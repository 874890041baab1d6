using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using NordeRia.Controls;

namespace NordeRia.Library
{
    /// <summary>
    /// One step of a workflow: a Paragraph of the workflow's document, its place in the step tree,
    /// and the Run that shows its key in the editor's key column. The key follows the place, so
    /// "2.3" is the third child of the second top-level step; a step that is in no tree keeps the
    /// key it was given.
    /// </summary>
    public class WorkflowStep : INotifyPropertyChanged
    {
        private const string DEFAULT_REVIEW_COLOR = "#99999999";

        private static readonly SolidColorBrush KeyLight = Frozen("#333333");
        private static readonly SolidColorBrush KeyDark = Frozen("#CCCCCC");
        private static readonly SolidColorBrush KeySelected = Frozen("#FF8C00");
        private static readonly SolidColorBrush KeyDragged = Frozen("#66FF8C00");

        private string _Key;
        private Run _KeyRun;
        private bool _IsSelected;
        private List<WorkflowStep> _All = new List<WorkflowStep>();

        /// <summary>
        /// Set while the step is read from a file, so that its Update does not count as a change.
        /// </summary>
        public bool isLoading;

        /// <summary>
        /// The step whose key was Ctrl-clicked; releasing the mouse on another key moves it there.
        /// </summary>
        public static WorkflowStep DragStep { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Key
        {
            get
            {
                List<WorkflowStep> siblings = Parent != null ? Parent.WorkflowSteps : Workflow?.WorkflowSteps;
                int index = siblings == null ? -1 : siblings.IndexOf(this);
                if (index < 0)
                {
                    return _Key;
                }
                return Parent != null ? string.Format("{0}.{1}", Parent.Key, index + 1) : (index + 1).ToString();
            }
            set
            {
                _Key = value;
            }
        }

        /// <summary>
        /// The key the step had where it was loaded or copied from, before it was numbered here.
        /// </summary>
        public string UngeneratedKey { get; set; }

        public Paragraph Paragraph { get; set; }

        public Workflow Workflow { get; set; }

        public WorkflowStep Parent { get; set; }

        public List<WorkflowStep> WorkflowSteps { get; } = new List<WorkflowStep>();

        /// <summary>
        /// Every step under this one, in document order, as of the last GenerateFlattenedList.
        /// </summary>
        public List<WorkflowStep> All
        {
            get
            {
                return _All;
            }
        }

        public int Level
        {
            get
            {
                return Parent == null ? 1 : Parent.Level + 1;
            }
        }

        /// <summary>
        /// Position of the step in its workflow's document order.
        /// </summary>
        public int Order
        {
            get
            {
                return Workflow == null ? -1 : Workflow.All.IndexOf(this);
            }
        }

        public string Text
        {
            get
            {
                return Paragraph == null ? string.Empty : Paragraph.GetText();
            }
        }

        public Run KeyRun
        {
            get
            {
                return _KeyRun;
            }
            set
            {
                if (_KeyRun != null)
                {
                    _KeyRun.MouseLeftButtonDown -= KeyRunMouseDown;
                    _KeyRun.MouseLeftButtonUp -= KeyRunMouseUp;
                }
                _KeyRun = value;
                if (_KeyRun != null)
                {
                    // The editor finds the step of a key by this tag.
                    _KeyRun.Tag = this;
                    _KeyRun.MouseLeftButtonDown += KeyRunMouseDown;
                    _KeyRun.MouseLeftButtonUp += KeyRunMouseUp;
                }
            }
        }

        public bool IsSelected
        {
            get
            {
                return _IsSelected;
            }
            set
            {
                _IsSelected = value;
                if (_KeyRun != null)
                {
                    _KeyRun.Foreground = GetSelectionBrush();
                }
                OnPropertyChanged("IsSelected");
            }
        }

        public string WorkflowStepReviewText { get; set; }

        public string WorkflowStepReviewColor { get; set; }

        public ReviewControl ReviewControl { get; set; }

        internal void OnPropertyChanged(string PropertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
        }

        /// <summary>
        /// Brings what the step shows in line with its place and mode: the list of its sub-steps,
        /// its key run (indented by one zero-width space per level), the colours of its keyword
        /// runs, and its review control.
        /// </summary>
        public void Update()
        {
            GenerateFlattenedList();

            string keyText = string.Format("{0}{1}   \r\n", new string('\u200B', Level - 1), Key);
            if (KeyRun == null)
            {
                KeyRun = new Run(keyText) { FontSize = 14 };
            }
            else if (KeyRun.Text != keyText)
            {
                KeyRun.Text = keyText;
                if (!isLoading && Workflow != null)
                {
                    Workflow.HasChanges = true;
                }
            }
            KeyRun.Foreground = GetSelectionBrush();

            if (Paragraph != null && Workflow != null)
            {
                foreach (Inline inline in Paragraph.Inlines)
                {
                    Run run = inline is Hyperlink link ? link.Inlines.FirstInline as Run : inline as Run;
                    KeyWord keyWord = run == null ? null : KeyWord.KeyWords.FirstOrDefault(kw => kw.Name.Equals(run.Tag));
                    // A reference that points at nothing keeps the red its listener gave it.
                    if (keyWord != null && !(inline.Tag is ReferenceStepListener listener && !listener.IsValidReference))
                    {
                        run.Foreground = Workflow.IsLightMode ? keyWord.ForegroundLight : keyWord.ForegroundDark;
                    }
                }
            }

            if (ReviewControl == null)
            {
                ReviewControl = new ReviewControl()
                {
                    FontDisplaySize = Workflow != null ? Workflow.FontDisplaySize : FontDisplaySize.Medium
                };
                // GenerateFileContent writes every step's review text, so a step without one gets "".
                ReviewControl.WorkflowStepReview = new WorkflowStepReview(this, WorkflowStepReviewText ?? string.Empty, string.IsNullOrWhiteSpace(WorkflowStepReviewColor) ? DEFAULT_REVIEW_COLOR : WorkflowStepReviewColor);
            }
        }

        /// <summary>
        /// Rebuilds All: the sub-steps depth first, each before its own sub-steps.
        /// </summary>
        public void GenerateFlattenedList()
        {
            List<WorkflowStep> all = new List<WorkflowStep>();
            foreach (WorkflowStep step in WorkflowSteps)
            {
                all.Add(step);
                step.GenerateFlattenedList();
                all.AddRange(step.All);
            }
            _All = all;
        }

        /// <summary>
        /// A copy of the step with a copy of its paragraph, under Parent, in the same workflow and
        /// with the same key and review; with IncludeSubSteps its sub-steps are copied under it.
        /// </summary>
        public WorkflowStep Duplicate(bool IncludeSubSteps, WorkflowStep Parent = null)
        {
            WorkflowStep copy = new WorkflowStep()
            {
                Key = Key,
                UngeneratedKey = UngeneratedKey,
                Workflow = Workflow,
                Parent = Parent,
                Paragraph = Paragraph.Duplicate(),
                WorkflowStepReviewText = WorkflowStepReviewText,
                WorkflowStepReviewColor = WorkflowStepReviewColor
            };
            if (IncludeSubSteps)
            {
                foreach (WorkflowStep step in WorkflowSteps)
                {
                    copy.WorkflowSteps.Add(step.Duplicate(true, copy));
                }
            }
            copy.GenerateFlattenedList();
            return copy;
        }

        /// <summary>
        /// Puts Step, with its sub-steps, under this step at Index, in this step's workflow.
        /// </summary>
        public void Insert(WorkflowStep Step, int Index, bool RefreshWorkflow)
        {
            WorkflowSteps.Insert(Index, Step);
            Step.Parent = this;
            Step.Workflow = Workflow;
            foreach (WorkflowStep step in Step.All)
            {
                step.Workflow = Workflow;
            }
            if (RefreshWorkflow)
            {
                Workflow.Refresh();
            }
        }

        /// <summary>
        /// Adds an empty step right after this one, at the same level. With Select it becomes the
        /// selected step and the workflow announces it.
        /// </summary>
        public WorkflowStep InsertAfter(bool Select)
        {
            WorkflowStep step = new WorkflowStep()
            {
                Workflow = Workflow,
                Parent = Parent,
                Paragraph = new Paragraph()
            };
            List<WorkflowStep> siblings = Siblings;
            siblings.Insert(siblings.IndexOf(this) + 1, step);
            Workflow.HasChanges = true;
            Workflow.Refresh();
            if (Select)
            {
                Workflow.OnAddWorkflowStep(step);
            }
            return step;
        }

        /// <summary>
        /// Makes the step, with its sub-steps, the last sub-step of the step before it. The first
        /// step of a level has none before it and stays where it is.
        /// </summary>
        public void Indent()
        {
            List<WorkflowStep> siblings = Siblings;
            int index = siblings.IndexOf(this);
            if (index <= 0)
            {
                return;
            }
            WorkflowStep newParent = siblings[index - 1];
            siblings.RemoveAt(index);
            newParent.WorkflowSteps.Add(this);
            Parent = newParent;
            Workflow.HasChanges = true;
            Workflow.Refresh();
        }

        /// <summary>
        /// Takes the step, with its sub-steps, out of the workflow.
        /// </summary>
        public void Delete()
        {
            Siblings.Remove(this);
            Workflow.HasChanges = true;
            Workflow.Refresh();
        }

        /// <summary>
        /// Colour of the key: highlighted when selected, else the key colour of the mode.
        /// </summary>
        public Brush GetSelectionBrush()
        {
            if (IsSelected)
            {
                return KeySelected;
            }
            return Workflow == null || Workflow.IsLightMode ? KeyLight : KeyDark;
        }

        /// <summary>
        /// Appends an empty step at the end of the workflow, selects it and announces it.
        /// </summary>
        public static WorkflowStep Create(Workflow Workflow)
        {
            WorkflowStep step = new WorkflowStep()
            {
                Workflow = Workflow,
                Paragraph = new Paragraph()
            };
            Workflow.WorkflowSteps.Add(step);
            Workflow.Refresh();
            Workflow.OnAddWorkflowStep(step);
            return step;
        }

        /// <summary>
        /// Compares the depths of two steps: below zero when A is shallower than B. A step copied
        /// from elsewhere is measured by the key it came with, since it has no place here yet.
        /// </summary>
        public static int CompareStepLevels(WorkflowStep A, WorkflowStep B)
        {
            return A.KeyLevel.CompareTo(B.KeyLevel);
        }

        private int KeyLevel
        {
            get
            {
                return string.IsNullOrEmpty(UngeneratedKey) ? Level : UngeneratedKey.Split('.').Length;
            }
        }

        private List<WorkflowStep> Siblings
        {
            get
            {
                return Parent != null ? Parent.WorkflowSteps : Workflow.WorkflowSteps;
            }
        }

        private void KeyRunMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) && !Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl))
            {
                return;
            }
            DragStep = this;
            KeyRun.Background = KeyDragged;
            e.Handled = true;
        }

        /// <summary>
        /// Drops the dragged step here: it takes this step's place at this step's level, before it
        /// when dragged up and after it when dragged down. A step cannot go under itself.
        /// </summary>
        private void KeyRunMouseUp(object sender, MouseButtonEventArgs e)
        {
            WorkflowStep dragged = DragStep;
            if (dragged == null)
            {
                return;
            }
            DragStep = null;
            dragged.KeyRun.Background = Brushes.Transparent;
            if (dragged == this || dragged.Workflow != Workflow)
            {
                return;
            }
            for (WorkflowStep step = this; step != null; step = step.Parent)
            {
                if (step == dragged)
                {
                    return;
                }
            }

            bool down = dragged.Order < Order;
            dragged.Siblings.Remove(dragged);
            List<WorkflowStep> siblings = Siblings;
            siblings.Insert(siblings.IndexOf(this) + (down ? 1 : 0), dragged);
            dragged.Parent = Parent;
            Workflow.HasChanges = true;
            Workflow.Refresh();
            Workflow.Editor?.Refresh();
            e.Handled = true;
        }

        private static SolidColorBrush Frozen(string Color)
        {
            SolidColorBrush brush = Tools.ToSolidColorBrush(Color);
            brush.Freeze();
            return brush;
        }
    }
}
