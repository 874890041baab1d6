/*
 * Wraps a synchronous action as a WPF ICommand. CanExecute is true when no predicate is given, and
 * CanExecuteChanged subscribes handlers to CommandManager.RequerySuggested, so the enabled state
 * refreshes whenever WPF or InvalidateRequerySuggested triggers a requery.
 */
using System;
using System.Windows.Input;

namespace TorleVex.ViewModels
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object parameter) => _execute(parameter);

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
