/*
 * Wraps a delegate, with an optional predicate, as a WPF ICommand whose parameter is cast to T.
 * Can-execute changes ride on CommandManager.RequerySuggested. WPF raises it on its own, and
 * RaiseCanExecuteChanged forces it.
 */
using System;
using System.Windows.Input;

namespace CalvaVo.Utilities
{
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public RelayCommand(Action<T> execute) : this(execute, null)
        {
        }

        public RelayCommand(Action<T> execute, Func<T, bool> canExecute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(Cast(parameter));

        public void Execute(object parameter) => _execute(Cast(parameter));

        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();

        /// <summary>
        /// A parameter of another type, or null, becomes default(T), so the delegates get 0 or null
        /// rather than an exception.
        /// </summary>
        private static T Cast(object parameter) => parameter is T value ? value : default;
    }
}
