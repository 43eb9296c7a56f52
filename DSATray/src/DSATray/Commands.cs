namespace DSATray
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Interop;
    using Microsoft.Win32;
    using DSAUtility;

    /// <summary>
    /// The command that opens DSA in the default browser.
    /// </summary>
    internal class CheckForDriversCommand : ICommand
    {
        /// <summary>
        /// Executes the command, which opens DSA's URL in the default browser.
        /// </summary>
        /// <param name="parameter">
        /// The parameter is not used in this implementation.
        /// </param>
        public void Execute(object parameter)
        {
            Process.Start(Resources.Resources.DsaUrl);
        }

        /// <summary>
        /// Returns whether the command can be executed.
        /// </summary>
        /// <param name="parameter">
        /// The parameter is not used in this implementation.
        /// </param>
        /// <returns>Always true</returns>
        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Nullifies the event handler CanExecuteChanged.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            // CanExecute is always true, so this event is never raised and handlers are not
            // stored.
            add
            {
            }

            remove
            {
            }
        }
    }

    /// <summary>
    /// The command that opts user in or out of DCA.
    /// </summary>
    /// <remarks>
    /// Looks up the DCA launch command in the Registry.
    /// </remarks>
    public class DcaToggleOptInCommand : ICommand
    {
        /// <summary>
        /// Executes the command, which opens DCA
        /// </summary>
        /// <param name="parameter">
        /// The parameter is not used in this implementation.
        /// </param>
        public void Execute(object parameter)
        {
            // Any failure is logged and swallowed, so the command never throws into the UI.
            try
            {
                string value = string.Empty;
                // The registry view follows the OS bitness, so a 32-bit process on a 64-bit OS
                // still reads the 64-bit CLSID key instead of the redirected one.
                if (Environment.Is64BitOperatingSystem)
                {
                    using (RegistryKey view = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64))
                    {
                        using (RegistryKey key = view.OpenSubKey(@"CLSID\{6AD9E4EF-882C-4635-823B-A464A699B725}\Shell\Open\Command"))
                        {
                            if (key != null)
                            {
                                // Reads the key's default value. If it is absent, value stays
                                // empty.
                                value = key.GetValue(null) != null ? key.GetValue(null).ToString() : value;
                            }
                        }
                    }
                }
                else
                {
                    using (RegistryKey view = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32))
                    {
                        using (RegistryKey key = view.OpenSubKey(@"CLSID\{6AD9E4EF-882C-4635-823B-A464A699B725}\Shell\Open\Command"))
                        {
                            if (key != null)
                            {
                                value = key.GetValue(null) != null ? key.GetValue(null).ToString() : value;
                            }
                        }
                    }
                }
                // Launches only when the registry value names an existing file and no running
                // process name contains that file's name. An empty value fails File.Exists, so
                // nothing starts and IsProcessOpen is never called with an empty name.
                if (File.Exists(value) && !this.IsProcessOpen(Path.GetFileNameWithoutExtension(value)))
                {
                    Process.Start(value);
                }
            }
            catch (Exception e)
            {
                LoggingController.TraceError($"DSATray: Unable to run DCA OptIn/OptOut Command. Exception: {e}");
            }
        }

        /// <summary>
        /// Returns whether the command can be executed.
        /// </summary>
        /// <param name="parameter">
        /// The parameter is not used in this implementation.
        /// </param>
        /// <returns>Always true</returns>
        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Nulifies the event handler CanExecuteChanged.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            // CanExecute is always true, so this event is never raised and handlers are not
            // stored.
            add
            {
            }

            remove
            {
            }
        }

        /// <summary>
        /// Checks if the DCA tray is open.
        /// </summary>
        /// <param name="name">The process name.</param>
        /// <returns>Returns a bool.</returns>
        private bool IsProcessOpen(string name)
        {
            foreach (Process clsProcess in Process.GetProcesses())
            {
                // Contains is a case-sensitive substring match, so any process whose name merely
                // includes the name counts as open.
                if (clsProcess.ProcessName.Contains(name))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
