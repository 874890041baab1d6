using System.ComponentModel;
using NordeRia.Library.Legacy;

namespace NordeRia.Library
{
    /// <summary>
    /// A rich-text document kept with a workflow. Its name is lettered by its place among the
    /// workflow's appendices: the first is "Appendix A", the 27th "Appendix AA".
    /// </summary>
    public class Appendix : INotifyPropertyChanged
    {
        private string _SubName = string.Empty;

        public event PropertyChangedEventHandler PropertyChanged;

        public Workflow Owner { get; set; }

        /// <summary>
        /// The document as RTF text.
        /// </summary>
        public string Document { get; set; } = string.Empty;

        public string Name
        {
            get
            {
                int index = Owner == null ? -1 : Owner.Appendices.IndexOf(this);
                return string.Format("Appendix {0}", IndexToAppendix.GetColNameFromIndex(index + 1)).Trim();
            }
        }

        /// <summary>
        /// The title the user gives the appendix.
        /// </summary>
        public string SubName
        {
            get
            {
                return _SubName;
            }
            set
            {
                _SubName = value ?? string.Empty;
                OnPropertyChanged("SubName");
                OnPropertyChanged("FullName");
            }
        }

        public string FullName
        {
            get
            {
                return string.IsNullOrWhiteSpace(SubName) ? Name : string.Format("{0} - {1}", Name, SubName);
            }
        }

        /// <summary>
        /// Announces the name again, after the appendices were reordered or one was removed.
        /// </summary>
        public void Refresh()
        {
            OnPropertyChanged("Name");
            OnPropertyChanged("FullName");
        }

        private void OnPropertyChanged(string PropertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
        }
    }
}
