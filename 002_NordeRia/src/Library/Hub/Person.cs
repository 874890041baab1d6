/*
 * A team member record, derived from DependencyObject, whose Name and Role raise PropertyChanged
 * only when they actually change, so bound views refresh. Team.RefreshUsers creates and fills
 * these objects from the Users table. CaptureStatistic writes one usage row for this person
 * through DataStore.
 */
using System;
using System.Windows;
using System.ComponentModel;

namespace NordeRia.Library.Hub
{
    public class Person : DependencyObject, INotifyPropertyChanged
    {
        public bool CanApproveWorkflows { get; internal set; }

        /// <summary>
        /// -1 means not yet set.
        /// </summary>
        int _Id = -1;
        public int Id
        {
            get
            {
                return _Id;
            }
            // Values below 1 are ignored, so Id = 5 followed by Id = 0 leaves 5, while Id = 8
            // replaces it; no change event is raised.
            set
            {
                if (_Id != value && value >= 1)
                {
                    _Id = value;
                }
            }
        }

        string _Name = "Unknown";
        public string Name
        {
            get
            {
                return _Name;
            }
            set
            {
                // Null is ignored, so Name keeps its previous value, starting from "Unknown".
                if (value != null && value != _Name)
                {
                    _Name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        public bool IsWithTALTETRA { get; internal set; }
        public bool IsOffshore { get; internal set; }

        Role _Role = Role.Unknown;
        public Role Role
        {
            get
            {
                return _Role;
            }
            set
            {
                if (value != _Role)
                {
                    _Role = value;
                    OnPropertyChanged("Role");
                }
            }
        }

        string _ADCredentials = string.Empty;
        public string ADCredentials
        {
            get
            {
                return _ADCredentials;
            }
            // Stored without raising PropertyChanged.
            set
            {
                _ADCredentials = value;
            }
        }



        public void CaptureStatistic(UserStatisticTypes Type, int? ArgumentId = null)
        {
            using (DataStore ds = DataStore.Create())
            {
                // An ArgumentId that is null or not above 0 is written as a bare NULL; the time is
                // UTC here, whereas Notification.Create uses local time.
                ds.Insert("INSERT INTO UserStats (UserId, StatisticType, ArgumentId, TimeStamp) VALUES ({0}, '{1}', {2}, '{3}');", Id, (int)Type, ArgumentId != null && ArgumentId.HasValue && ArgumentId.Value > 0 ? ArgumentId.Value.ToString() : "NULL", DateTime.UtcNow.ToString("s"));
            }
        }

        /// <summary>
        /// Does nothing when no one has subscribed.
        /// </summary>
        private void OnPropertyChanged(string PropertyName)
        {
            if (PropertyChanged == null)
            {
                return;
            }

            PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
