/*
 * A note that tells bindings of changes through PropertyChanged. Assigning a different Note stamps
 * it with the current user and time and refreshes the main window's notes menu; the constructor
 * sets fields directly and raises no events.
 */
using System;
using System.ComponentModel;

namespace NordeRia.Library;

public class ImportantNote : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    public string Creator { get; private set; }

    internal string _Note = string.Empty;
    public string Note
    {
        get => _Note;
        set
        {
            if (_Note != value)
            {
                // Creator changes only when another user edits, e.g. user B editing A's note
                // becomes its creator.
                if (Creator != App.CurrentUser)
                {
                    Creator = App.CurrentUser;
                    OnPropertyChanged(nameof(Creator));
                }
                Timestamp = DateTime.Now;
                OnPropertyChanged(nameof(Timestamp));

                MainWindow.Current?.RefreshImportantNotesMenu();
            }
            _Note = value;
            OnPropertyChanged(nameof(Note));
        }
    }

    public DateTime Timestamp { get; private set; }

    public ImportantNote(string Creator, string Note, DateTime Timestamp)
    {
        this.Creator = Creator;
        this._Note = Note;
        this.Timestamp = Timestamp;
    }

    public static ImportantNote Create(string Note)
    {
        // The factory stamps the new note with the current user and the current time.
        return new ImportantNote(App.CurrentUser, Note, DateTime.Now);
    }

    private void OnPropertyChanged(string PropertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
    }
}
