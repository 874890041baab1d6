/*
 * Holds two small WPF binding helpers: RelayCommand turns delegates into an ICommand, and
 * StringToVis maps a string to a Visibility.
 */
using System;
using System.Windows.Input;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace TorleVex.Helpers
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Func<object?, bool>? _canExecute;

        public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// With no predicate the command is always enabled; otherwise the predicate gets the same
        /// parameter that Execute later receives.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute == null || _canExecute(parameter);
        public void Execute(object? parameter) => _execute(parameter);

        /// <summary>
        /// Raised only by RaiseCanExecuteChanged, so owners call it after any state the predicate
        /// reads changes, or bound buttons keep a stale enabled state.
        /// </summary>
        public event EventHandler? CanExecuteChanged;
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
    public class StringToVis : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotImplementedException();
    }
}
