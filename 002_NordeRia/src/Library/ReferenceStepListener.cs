/*
 * Ties a WPF Run in a workflow document to the step, function, appendix or attachment named by its
 * text. RefreshBinding removes brackets and a leading keyword from the text, searches the workflow
 * in that order, and passes the first match to the private SetBinding. SetBinding moves the
 * PropertyChanged subscription to the new target, rewrites ReferenceText as "[name]", sets the
 * tooltip and colour, and binds Run.Text to ReferenceText. Later renames in the target arrive
 * through BoundPropertyChanged and reach the Run through that binding. While a workflow is
 * opening, SetBinding does nothing until BindReferences clears the Loading state.
 */
using System;
using System.Linq;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Data;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace NordeRia.Library
{
    public class ReferenceStepListener : INotifyPropertyChanged
    {
        #region PropertyChangedEventHandler
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        //fields
        private Workflow _Workflow = null;  //The workflow this Listener is associated with.
        /// <summary>
        /// SetBinding keeps at most one of these four target fields non-null and sets the other
        /// three to null whenever it picks one.
        /// </summary>
        private WorkflowStep _WorkflowStep = null;  //The Step this Listener is associated with.
        private Function _Function = null;  //The Function this Listener is associated with.
        private Appendix _Appendix = null;      //The Step Appendix this Listener is associated with.
        private Attachment _Attachment = null;      //The Step Attachment this Listener is associated with.

        public Workflow Workflow
        {
            get
            {
                return _Workflow;
            }
        }
        private Guid Id = Guid.NewGuid(); //used internally to compare Listeners.
        /// <summary>
        /// Only the step Key branch of BoundPropertyChanged fills this, and UndoReferenceText
        /// restores it.
        /// </summary>
        public string _PrevReferenceText = string.Empty;    //used to temporarily hold a reference name change in case it needs to be undone.
        private string _ReferenceText = string.Empty;

        //constructor
        public ReferenceStepListener(Workflow Workflow, Run Run)
        {
            this._Workflow = Workflow;
            this.Run = Run;
            // Setting the property turns null into empty and raises PropertyChanged. No target is
            // bound yet, so IsBound stays false until SetBinding succeeds.
            this.ReferenceText = Run.Text;

            //If They are opening an existing file we need to indicate the type of reference binding we want to see when Binding.
            this.KeyStepReferenceType = MainWindow.Current.Editor.OpeningWorkflow? ReferenceStepTypes.Loading : ReferenceStepTypes.Binding;
        }

        /// <summary>
        /// Copies another listener's workflow and text onto a different Run, but not its bound
        /// target, so the copy starts unbound.
        /// </summary>
        public ReferenceStepListener(ReferenceStepListener RefStepListener, Run Run)
        {
            this._Workflow = RefStepListener.Workflow;
            this.Run = Run;
            this.ReferenceText = RefStepListener.ReferenceText;

            //If They are opening an existing file we need to indicate the type of reference binding we want to see when Binding.
            this.KeyStepReferenceType = MainWindow.Current.Editor.OpeningWorkflow ? ReferenceStepTypes.Loading : ReferenceStepTypes.Binding;
        }

        public Run Run
        {
            get;
            private set;
        }
        public ReferenceStepTypes KeyStepReferenceType
        {
            get;
            private set;
        }

        public string ReferenceText
        {
            get
            {
                return _ReferenceText;
            }
            set
            {
                // Null becomes empty, so RefreshBinding and the Text binding never see null. The
                // event fires even when the value has not changed.
                _ReferenceText = string.IsNullOrEmpty(value) ? string.Empty : value;
                OnPropertyChanged("ReferenceText");
            }
        }

        private void OnPropertyChanged(string Property)
        {
            if (this.PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(Property));
            }
        }

        public void UndoReferenceText()
        {
            // Restores the text saved before the last step Key change. If nothing has been saved,
            // this is the empty string.
            ReferenceText = _PrevReferenceText;
        }

        /// <summary>
        /// Each public overload passes its target in its own slot of the private SetBinding. A null
        /// argument falls through to the unbound, red branch.
        /// </summary>
        public void SetBinding(WorkflowStep WorkflowStep)
        {
            SetBinding(WorkflowStep, null, null, null);
        }

        public void SetBinding(Function Function)
        {
            SetBinding(null, Function, null, null);
        }

        public void SetBinding(Appendix Appendix)
        {
            SetBinding(null, null, Appendix, null);
        }

        public void SetBinding(Attachment Attachment)
        {
            SetBinding(null, null, null, Attachment);
        }

        /// <summary>
        /// Clears the Loading state first, because SetBinding returns at once while it is set, and
        /// then resolves the current text.
        /// </summary>
        public void BindReferences()
        {
            this.KeyStepReferenceType = ReferenceStepTypes.NotSet;
            RefreshBinding();
        }

        /// <summary>
        /// SetBinding sets this to true when it binds a target and to false when it finds none.
        /// </summary>
        public bool IsValidReference
        {
            get;
            internal set;
        }

        public bool IsBound
        {
            get
            {
                return (_WorkflowStep != null || _Function != null || _Appendix != null || _Attachment != null);
            }
        }
        /// <summary>
        /// The old target is unhooked before the new one is chosen, so renames in an object this
        /// listener no longer refers to cannot rewrite its text.
        /// </summary>
        private void SetBinding(WorkflowStep WorkflowStep, Function Function, Appendix Appendix, Attachment Attachment)
        {
            //Don't bind to anything if we are in the middle of loading the document.
            if (this.KeyStepReferenceType == ReferenceStepTypes.Loading)
            {
                // While loading, the Run keeps its raw text and no subscription is made.
                return;
            }

            //Unsubscribe to the bound object.
            if (_WorkflowStep != null)
            {
                _WorkflowStep.PropertyChanged -= BoundPropertyChanged;
            }

            //Unsubscribe to the bound object.
            if (_Function != null)
            {
                _Function.PropertyChanged -= BoundPropertyChanged;
            }

            //Unsubscribe to the bound object.
            if (_Appendix != null)
            {
                _Appendix.PropertyChanged -= BoundPropertyChanged;
            }

            //Unsubscribe to the bound object.
            if (_Attachment != null)
            {
                _Attachment.PropertyChanged -= BoundPropertyChanged;
            }

            //Update the inline "hover over" text.
            if (Run.Parent != null && Run.Parent.GetType().Equals(typeof(Hyperlink)))
            {
                ((Hyperlink)Run.Parent).ToolTip = "Reference not found";
            }

            //Create the binding to the new object.
            Run.SetBinding(Run.TextProperty, new System.Windows.Data.Binding("ReferenceText")
            {
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
            // The Binding names no source, so ReferenceText is resolved against this DataContext.
            Run.DataContext = this; //using this to enforce read only statements like @instructor

            //Established the binding type and update gui.
            if (WorkflowStep != null)
            {
                this.KeyStepReferenceType = ReferenceStepTypes.WorkflowStep;
                _WorkflowStep = WorkflowStep;
                // _ReferenceText is written directly, without raising the event, and the single
                // OnPropertyChanged at the end pushes it to the Run. For example, a step with Key
                // "4" shows as "[4]".
                _ReferenceText = string.Format("[{0}]", WorkflowStep.Key);
                _Function = null;
                _Appendix = null;
                _Attachment = null;
                IsValidReference = true;

                //Subscribe to the new object.
                _WorkflowStep.PropertyChanged += BoundPropertyChanged;

                //Update the inline "hover over" text.
                if (Run.Parent != null && Run.Parent.GetType().Equals(typeof(Hyperlink)))
                {
                    ((Hyperlink)Run.Parent).ToolTip = string.Format("Jump to {0}", WorkflowStep.Key);
                }
            }
            else if (Function != null)
            {
                this.KeyStepReferenceType = ReferenceStepTypes.Function;
                _Function = Function;
                // A function shows as its Name in brackets.
                _ReferenceText = string.Format("[{0}]", Function.Name);
                _WorkflowStep = null;
                _Appendix = null;
                _Attachment = null;
                IsValidReference = true;

                //Subscribe to the new object.
                _Function.PropertyChanged += BoundPropertyChanged;

                //Update the inline "hover over" text.
                if (Run.Parent != null && Run.Parent.GetType().Equals(typeof(Hyperlink)))
                {
                    ((Hyperlink)Run.Parent).ToolTip = string.Format("Jump to {0}", Function.Name);
                }
            }
            else if (Appendix != null)
            {
                this.KeyStepReferenceType = ReferenceStepTypes.Appendix;
                _Appendix = Appendix;
                // The text uses the appendix's Name, while the tooltip below uses its FullName.
                _ReferenceText = string.Format("[{0}]", Appendix.Name);
                _WorkflowStep = null;
                _Function = null;
                _Attachment = null;
                IsValidReference = true;

                //Update the inline "hover over" text.
                if (Run.Parent != null && Run.Parent.GetType().Equals(typeof(Hyperlink)))
                {
                    ((Hyperlink)Run.Parent).ToolTip = string.Format("Jump to {0}", Appendix.FullName);
                }

                //Subscribe to the new object.
                _Appendix.PropertyChanged += BoundPropertyChanged;
            }
            else if (Attachment != null)
            {
                this.KeyStepReferenceType = ReferenceStepTypes.Attachment;
                _Attachment = Attachment;
                // An attachment shows as its FileName in brackets.
                _ReferenceText = string.Format("[{0}]", Attachment.FileName);
                _WorkflowStep = null;
                _Function = null;
                _Appendix = null;
                IsValidReference = true;

                //Update the inline "hover over" text.
                if (Run.Parent != null && Run.Parent.GetType().Equals(typeof(Hyperlink)))
                {
                    ((Hyperlink)Run.Parent).ToolTip = string.Format("Jump to {0}", Attachment.FileName);
                }

                //Subscribe to the new object.
                _Attachment.PropertyChanged += BoundPropertyChanged;
            }
            else
            {
                this.KeyStepReferenceType = ReferenceStepTypes.NotSet;
                _WorkflowStep = null;
                _Function = null;
                _Appendix = null;
                _Attachment = null;
                IsValidReference = false;

                // An unresolved reference keeps its text as typed and is painted red. The early
                // return skips the themed colour and the final ReferenceText notification.
                Run.Foreground = Brushes.Red;
                return;
            }

            // The colour follows the workflow's light or dark mode.
            Run.Foreground = _Workflow.IsLightMode ? KeyWord.Reference.ForegroundLight : KeyWord.Reference.ForegroundDark;
            OnPropertyChanged("ReferenceText");
        }
        /// <summary>
        /// Every path ends in SetBinding, which returns at once while KeyStepReferenceType is
        /// Loading. In that state, only the Run's Text binding is applied.
        /// </summary>
        public void RefreshBinding()
        {
            // Lowercases the text, removes every square bracket, trims it, and then removes a
            // leading whole word step, function or appendix. For example, "[Step 3A]" becomes "3a"
            // and "[Appendix B]" becomes "b".
            string referenceSearchText = string.IsNullOrEmpty(_ReferenceText) ? string.Empty : Regex.Replace(_ReferenceText.ToLower().Replace("[", string.Empty).Replace("]", string.Empty).Trim(), @"^(step|function|appendix)\b", string.Empty).Trim();

            //off to the races
            if (string.IsNullOrEmpty(referenceSearchText) || string.IsNullOrWhiteSpace(referenceSearchText))
            {
                // Blank text leaves the Run unbound and red.
                SetBinding(null, null, null, null);
            }
            else
            {
                // All lookups ignore case and take the first match in each collection. Steps win
                // over functions, functions over appendices, and appendices over attachments when
                // one text matches several kinds.
                WorkflowStep stepMatch = _Workflow.All.FirstOrDefault(step => step.Key.Equals(referenceSearchText, StringComparison.InvariantCultureIgnoreCase));
                // Functions are not searched when the workflow object is itself a Function.
                Function functionMatch = _Workflow.GetType().Equals(typeof(Function)) ? null : _Workflow.Functions.FirstOrDefault(f => f.Name.Equals(referenceSearchText, StringComparison.InvariantCultureIgnoreCase));
                // An appendix matches when its Name or FullName equals "Appendix " plus the search
                // text, or when its non-blank SubName equals the search text itself. With "b", an
                // appendix named "Appendix B" matches.
                Appendix appendixMatch = _Workflow.Appendices.FirstOrDefault(a => a.Name.Equals(string.Format("Appendix {0}", referenceSearchText), StringComparison.InvariantCultureIgnoreCase) || a.FullName.Equals(string.Format("Appendix {0}", referenceSearchText), StringComparison.InvariantCultureIgnoreCase) || (!string.IsNullOrWhiteSpace(a.SubName) && a.SubName.Equals(referenceSearchText, StringComparison.InvariantCultureIgnoreCase)));
                Attachment attachmentMatch = _Workflow.Attachments.FirstOrDefault(a => a.FileName.Equals(referenceSearchText, StringComparison.InvariantCultureIgnoreCase));

                // The Text binding is set here as well as in SetBinding, so it exists even when
                // Loading makes SetBinding return early.
                Run.SetBinding(Run.TextProperty, new System.Windows.Data.Binding("ReferenceText")
                {
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });
                Run.DataContext = this;  //using this to enforce read only statements like @instructor.

                if (stepMatch != null)
                {
                    SetBinding(stepMatch, null, null, null);
                }
                else if (functionMatch != null)
                {
                    SetBinding(null, functionMatch, null, null);
                }
                else if (appendixMatch != null)
                {
                    SetBinding(null, null, appendixMatch, null);
                }
                else if (attachmentMatch != null)
                {
                    SetBinding(null, null, null, attachmentMatch);
                }
                else
                {
                    SetBinding(null, null, null, null);
                }
            }
        }

        /// <summary>
        /// Only the relevant property of the held target rewrites the text: Key for a step, Name
        /// for a function or appendix, and FileName for an attachment. At most one target field is
        /// non-null, so at most one branch applies. ReferenceText is raised for every change the
        /// target reports, including unrelated ones.
        /// </summary>
        private void BoundPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_WorkflowStep != null && e.PropertyName.Equals("Key", StringComparison.InvariantCultureIgnoreCase))
            {
                // Only step renames save the previous text for UndoReferenceText.
                _PrevReferenceText = _ReferenceText;
                _ReferenceText = string.Format("[{0}]", _WorkflowStep.Key);
            }
            else if (_Function != null && e.PropertyName.Equals("Name", StringComparison.InvariantCultureIgnoreCase))
            {
                _ReferenceText = string.Format("[{0}]", _Function.Name);
            }
            else if (_Appendix != null && e.PropertyName.Equals("Name", StringComparison.InvariantCultureIgnoreCase))
            {
                // This uses the appendix's Name, not its FullName, matching the text SetBinding
                // writes.
                _ReferenceText = string.Format("[{0}]", _Appendix.Name);
            }
            else if (_Attachment != null && e.PropertyName.Equals("FileName", StringComparison.InvariantCultureIgnoreCase))
            {
                _ReferenceText = string.Format("[{0}]", _Attachment.FileName);
            }

            // This pushes the rewritten text into the bound Run.Text.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs ("ReferenceText"));
            }
        }
    }
}
