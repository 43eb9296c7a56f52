using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DSAUtility;
using DSATray.Resources;

namespace DSATray
{
    /// <summary>
    /// Context menu command "Settings" action.
    /// </summary>
    class SettingsCommand : ICommand
    {

        /// <summary>
        /// Execute the command, in this case to open the settings screen.
        /// </summary>
        /// <param name="parameter">Inherited from ICommand interface.</param>
        public void Execute(object parameter)
        {
            try
            {
                // Shows the already open settings window instead of creating a second one.
                if (Application.Current.Windows.OfType<SettingsScreen>().Any())
                {
                    Application.Current.Windows
                        .OfType<SettingsScreen>()
                        .First()
                        .Show();
                }
                else
                {
                    var settingsScreen = new SettingsScreen();
                    settingsScreen.Show();
                }
            }
            catch (Exception ex)
            {
                // The full exception, including its stack trace, goes to the log; the user sees
                // only the localized message.
                LoggingController.TraceError($"DSATray: Unable to open settings screen. Exception: {ex}");

                // DefaultDesktopOnly shows the box on the active desktop without needing an owner
                // window.
                MessageBox.Show(
                    Resources.Resources.Settings_OpenWindowFailure, 
                    Resources.Resources.Settings,
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand,
                    MessageBoxResult.OK,
                    MessageBoxOptions.DefaultDesktopOnly);

                // Closes any settings window left behind by the failure, so the next Execute does
                // not reuse a broken instance and builds a fresh one.
                var overlappedSettingsWindow = Application.Current.Windows
                    .OfType<SettingsScreen>()
                    .FirstOrDefault();

                overlappedSettingsWindow?.Close();
            }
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
            add { }
            remove { }
        }
    }
}
