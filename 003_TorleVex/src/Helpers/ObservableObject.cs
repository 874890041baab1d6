/*
 * Base for view models that notify WPF bindings: derived setters call Set, which stores the value
 * and raises PropertyChanged only on a real change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TorleVex.Helpers
{
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void RaisePropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // Compared with object.Equals, so setting an equal value raises nothing and returns
            // false.
            if (Equals(field, value)) return false;
            field = value;
            RaisePropertyChanged(name);
            return true;
        }
    }
}
