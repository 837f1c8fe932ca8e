using System;
using System.Windows.Input;
using TeltaTro.MelsaNex.Dialogs;

namespace TeltaTro.MelsaNex.Controls
{
    /// <summary>
    /// A command whose sole purpose is to relay its functionality to other
    /// objects by invoking delegates. The default return value for the CanExecute
    /// method is 'true'.
    /// </summary>
    public class RelayCommand : ICommand
    {
        public RelayCommand(Action<object> execute) : this(execute, null)
        {
        }

        /// <summary>
        /// execute is required. A null canExecute makes the command always enabled.
        /// </summary>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            if (execute == null)
                throw new ArgumentNullException("execute", "RelayCommand ctor");
            _execute = execute;
            _canExecute = canExecute;
        }

        readonly Action<object> _execute;
        readonly Predicate<object> _canExecute;

        /// <summary>
        /// See ICommand CanExecute().
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns>true, if command can run; false otherwise</returns>
        [System.Diagnostics.DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            return _canExecute == null ? true : _canExecute(parameter);
        }

        /// <summary>
        /// See ICommand CanExecuteChanged.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            // Forwarded to CommandManager.RequerySuggested, which WPF raises on its own input
            // events and which holds handlers weakly.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// Invoke the registered execute method to carry out the command's function.
        /// </summary>
        /// <param name="parameter"></param>
        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
