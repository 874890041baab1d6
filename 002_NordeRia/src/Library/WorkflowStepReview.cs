using System;
using System.Windows;

namespace NordeRia.Library
{
    /// <summary>
    /// A review note on a WorkflowStep. Notice that this class implements INotifyPropertyChanged.
    /// </summary>
    public class WorkflowStepReview : System.ComponentModel.INotifyPropertyChanged
    {
        WorkflowStep _WorkflowStep = null;
        string _Color = "#99999999"; //must be a valid HTML color code.
        string _Text = null; //the text of the review

        /// <summary>
        /// WorkflowStep and its KeyRun must not be null, because the Text setter uses both. The
        /// colour is written to the field directly, so the constructor tracks no undo entry for it.
        /// Text goes through its setter, so the tooltip is set from the start.
        /// </summary>
        public WorkflowStepReview(WorkflowStep WorkflowStep, string Text, string Color)
        {
            _WorkflowStep = WorkflowStep;
            _Color = Color;
            this.Text = Text;
        }

        public string Color
        {
            get { return _Color; }
            set
            {
                // The undo call runs before the new colour is written to the step, while the step
                // still holds the old value. Keep that order.
                if (_WorkflowStep.Workflow != null)
                {
                    _WorkflowStep.Workflow.TrackUndoableChange(NordeRia.Library.Undo.Undo.UndoOperationConstants.Change, false);
                    _WorkflowStep.WorkflowStepReviewColor = value;
                }
                _Color = value;
                OnPropertyChanged("Color");
                // The change flag is raised only after listeners are notified, and only when the
                // step belongs to a workflow.
                if (_WorkflowStep.Workflow != null)
                    _WorkflowStep.Workflow.HasChanges = true;
            }
        }

        public string Text
        {
            get { return _Text; }
            set
            {
                if (_WorkflowStep.Workflow != null)
                {
                    _WorkflowStep.Workflow.TrackUndoableChange(NordeRia.Library.Undo.Undo.UndoOperationConstants.Change, false);
                    _WorkflowStep.WorkflowStepReviewText = value;
                }

                _Text = value;

                //set the keyrun's tooltip to the value of the review note.
                if (String.IsNullOrWhiteSpace(_Text))
                {
                    // Blank or whitespace text removes the tooltip. ClearValue drops the local
                    // value instead of leaving a local null in place.
                    _WorkflowStep.KeyRun.ToolTip = null;
                    _WorkflowStep.KeyRun.ClearValue(FrameworkElement.ToolTipProperty);
                }
                else
                    _WorkflowStep.KeyRun.ToolTip = _Text;

                OnPropertyChanged("Text");
            }
        }

        /// <summary>
        /// For binding purposes, since I implement the INotifyPropertyChanged interface
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Does nothing when no listener is subscribed.
        /// </summary>
        internal void OnPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(info));
            }
        }


    }
}
