using System;
using System.Windows;
using System.Windows.Input;

namespace DSATray
{
    /// <summary>
    /// Context menu command "Exit" action.
    /// </summary>
    class ExitCommand : ICommand
    {
        /// <summary>
        /// Execute the command to run the action defined for this command.
        /// </summary>
        /// <param name="parameter">Inherited from ICommand interface.</param>
        public void Execute(object parameter)
        {
            // Shuts down the whole WPF application at once, with no confirmation step.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// If this command can be executed, which for our command it always can.
        /// </summary>
        /// <param name="parameter">Inherited from ICommand interface.</param>
        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Currently not used, added to avoid interface NotImplementedException.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            // Empty accessors are enough because CanExecute never changes, so no handler is stored
            // or ever raised.
            add { }
            remove { }
        }
    }
}
