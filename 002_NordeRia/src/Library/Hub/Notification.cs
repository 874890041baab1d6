/*
 * A notification entry with a Details text and a TimeStamp that raise PropertyChanged, together
 * with static helpers that write notifications for one or more people to the Notifications table
 * through DataStore. Create builds a single multi-row INSERT for the whole list and writes nothing
 * when a debugger is attached, the list is empty or the text is empty. Delete removes the row
 * whose NotificationId equals Id.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;

namespace NordeRia.Library.Hub
{
    public class Notification : INotifyPropertyChanged
    {
        NotificationActionType _NotificationActionType = NotificationActionType.None;
        public NotificationActionType NotificationActionType
        {
            get
            {
                return _NotificationActionType;
            }
        }
        public Workflow Workflow { get; private set; }
        public Client Client { get; private set; }

        /// <summary>
        /// Has no setter in this class; Delete uses it as the key.
        /// </summary>
        int _Id = -1;

        public int Id
        {
            get
            {
                return _Id;
            }
        }

        string _Details = string.Empty;
        public string Details
        {
            get
            {
                return _Details;
            }
            set
            {
                _Details = value;
                OnPropertyChanged("Details");
            }
        }

        public void Delete()
        {
            using (DataStore ds = DataStore.Create())
            {
                // Goes through DataStore.Update, so a failure is reported there and not thrown
                // here.
                ds.Update("DELETE FROM Notifications WHERE NotificationId='{0}';", Id);
            }
        }

        DateTime _TimeStamp = DateTime.MinValue;
        public DateTime TimeStamp
        {
            get
            {
                return _TimeStamp;
            }
            set
            {
                _TimeStamp = value;
                OnPropertyChanged("TimeStamp");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Internal so other library code can raise it; does nothing when no one has subscribed.
        /// </summary>
        internal void OnPropertyChanged(string PropertyName)
        {
            if (PropertyChanged == null)
            {
                return;
            }

            PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
        }

        /// <summary>
        /// Wraps the single person in a list so both overloads share one write path.
        /// </summary>
        public static void Create(Person Person, string Notification, NotificationActionType Action = NotificationActionType.None, int ArgumentId = -1)
        {
            Create(new List<Person>() { Person}, Notification, Action, ArgumentId);
        }

        public static void Create(List<Person> People, string Notification, NotificationActionType Action = NotificationActionType.None, int ArgumentId = -1)
        {
            // With a debugger attached nothing is written, so debug sessions create no
            // notifications.
            if (Debugger.IsAttached)
                return;

            if (People.Count == 0 || string.IsNullOrEmpty(Notification))
            {
                return;
            }

            List<string> values = new List<string>();

            foreach (Person user in People)
            {
                // One value tuple per person, with the text's single quotes doubled and local time
                // in "s" format; when Action is None the stored ArgumentId is -1 whatever was
                // passed, so ArgumentId 12 still stores -1.
                values.Add(string.Format("({0}, '{1}', {2}, {3}, '{4}')", user.Id, Notification.Replace("'", "''"), (int)Action, Action == NotificationActionType.None ? -1 : ArgumentId, DateTime.Now.ToString("s")));
            }
            using (DataStore ds = DataStore.Create())
            {
                // The joined tuples are passed as a format argument, so braces in the notification
                // text are not read as placeholders; Insert appends the closing ";".
                ds.Insert("INSERT INTO Notifications (UserId, Notification, NotificationActionTypeId, ArgumentId, Timestamp) VALUES {0}", string.Join(", ", values));
            }
        }
    }
}
