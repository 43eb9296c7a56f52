using System;
using System.Diagnostics;
using System.Windows.Input;
using DSATray.Resources;

namespace DSATray
{
    /// <summary>
    /// Context menu command "FrequentlyAskedQuestions" action.
    /// </summary>
    class FrequentlyAskedQuestionsCommand : ICommand
    {
        /// <summary>
        /// Execute the command, in this case to open a web browser page .
        /// </summary>
        /// <param name="parameter">Inherited from ICommand interface.</param>
        public void Execute(object parameter)
        {
            // Process.Start with a URL hands it to the shell to open in the default browser; any
            // failure is not caught here and leaves Execute.
            Process.Start(Resources.Resources.FAQUrl);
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
            // Empty accessors are enough because CanExecute is constant, so no subscriber is kept
            // or notified.
            add { }
            remove { }
        }
    }
}
