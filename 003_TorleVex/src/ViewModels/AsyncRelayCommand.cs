/*
 * Adapts a task-returning delegate to WPF's ICommand. Execute awaits the delegate from an async
 * void method, CanExecute is true when no predicate was given, and CanExecuteChanged forwards to
 * CommandManager.RequerySuggested, so InvalidateRequerySuggested calls re-query it.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace TorleVex.ViewModels
{
    public class AsyncRelayCommand : ICommand
    {
        private readonly Func<object, Task> _execute;
        private readonly Predicate<object> _canExecute;

        public AsyncRelayCommand(Func<object, Task> execute, Predicate<object> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;

        public async void Execute(object parameter) => await _execute(parameter);

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
