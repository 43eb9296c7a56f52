namespace DSATray
{
    using System;
    using System.Configuration;
    using System.Diagnostics;
    using System.Globalization;
    using System.Reflection;
    using System.ServiceModel;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using Windows.Data.Xml.Dom;
    using Windows.UI.Notifications;

    using DSACore;

    using DSAUtility;

    using Hardcodet.Wpf.TaskbarNotification;

    using WPFLocalizeExtension.Engine;

    /// <summary>
    /// The Application class.
    /// </summary>
    public partial class App : System.Windows.Application
    {
        #region Fields

        /// <summary>
        /// The AUMID of DSATray (used for notification purposes)
        /// </summary>
        private const string APP_ID = "Intel.Dsa.Tray";

        /// <summary>
        /// The time in milliseconds before starting the tray to see if new scans are available
        /// </summary>
        private const int SCAN_CHECK_START_DELAY_MS = 100;

        /// <summary>
        /// Used to determine if a notification should be sent that a new scan is available
        /// There are cases where DSATray exits without having a chance to notify the user.
        /// This variable is saved to app.config when the notification is successfully sent.
        /// </summary>
        private const string LAST_NOTIFIED_TICKS_SETTING = "LastNotifiedTicks";

        /// <summary>
        /// Default time between checking the service to see if there's a new scan available
        /// Can be overwritten by setting ScanCheckIntervalMs
        /// </summary>
        private const int DEFAULT_SCAN_CHECK_INTERVAL_MS = 1000;

        /// <summary>
        /// Time between checking the service to see if there's a new scan available
        /// </summary>
        private const string SCAN_CHECK_INTERVAL_SETTING = "ScanCheckIntervalMs";

        /// <summary>
        /// taskBarIcon
        /// </summary>
        private TaskbarIcon _tb;

        /// <summary>
        /// The time between checking the service to see if there's a new scan available
        /// </summary>
        private int _scanCheckInterval;

        /// <summary>
        /// Name (ie 'en-US') of the current culture if DSATray should respect the language telemetry setting.
        /// </summary>
        private string _languageSetting;

        /// <summary>
        /// Useful for onetime failure messages when polling the service
        /// </summary>
        private bool _pollingFailedEndpointMissing = false;

        /// <summary>
        /// When the user was last notified (UTC ticks); the application settings can't be written
        /// </summary>
        private long _lastNotifiedTicks = DateTime.MinValue.Ticks;

        /// <summary>
        /// The UI culture of the system, which the SystemDefault language setting follows
        /// </summary>
        private readonly CultureInfo _systemUICulture = CultureInfo.CurrentUICulture;

        /// <summary>
        /// Text for a 'text' tag in the toast notification
        /// </summary>
        private const string TOAST_TEXT_TAG_NAME = "text";

        /// <summary>
        /// String in the resources that can be replaced with a timestamp
        /// </summary>
        private const string TIMESTAMP_REPLACEMENT_VALUE = "{timestamp}";
        #endregion

        #region Methods

        /// <summary>
        /// Called regardless of startup method.
        /// </summary>
        /// <param name="e">
        /// The e.
        /// </param>
        protected override void OnStartup(StartupEventArgs e)
        {
            // DSASingleLaunchAttribute is worthless for DSATray - only one instance will ever be running
            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
            {
                // There's already an instance of DSATray.  No need to continue
                Current.Shutdown();
                // The count includes this process, so more than one means another tray is already
                // running. Returning here skips the handler and all initialization.
                return;
            }

            // The handler only logs. It does not set e.Handled, so the exception keeps its default
            // handling.
            Dispatcher.UnhandledException += this.Dispatcher_UnhandledException;

            this.InitApplication();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            LoggingController.TraceInformation($"Exiting with exit code {e.ApplicationExitCode}");

            base.OnExit(e);
        }

        /// <summary>
        /// The init application.
        /// </summary>
        private void InitApplication()
        {
            // The culture is set before the menu is built, so the headers are created in the
            // chosen language.
            this.SetCulture();

            this._tb = (TaskbarIcon)this.FindResource("MyNotifyIcon");

            if (this._tb?.ContextMenu == null)
            {
                MessageBox.Show(DSATray.Resources.Resources.ContextMenuFailure);
                Current.Shutdown();
                return;
            }
            else
            {
                // The order matters: languageChangeCheckTimer_Tick relabels these items by index 0
                // to 5.
                this._tb.ContextMenu.Items.Add(new System.Windows.Controls.MenuItem() { Header = DSATray.Resources.Resources.CheckForNewDrivers, Command = new CheckForDriversCommand() });
                this._tb.ContextMenu.Items.Add(new System.Windows.Controls.MenuItem() { Header = DSATray.Resources.Resources.Settings, Command = new SettingsCommand() });
                this._tb.ContextMenu.Items.Add(new System.Windows.Controls.MenuItem() { Header = DSATray.Resources.Resources.FrequentlyAskedQuestions, Command = new FrequentlyAskedQuestionsCommand() });
                this._tb.ContextMenu.Items.Add(new System.Windows.Controls.MenuItem() { Header = DSATray.Resources.Resources.GetSupport, Command = new GetSupportCommand() });
                this._tb.ContextMenu.Items.Add(new System.Windows.Controls.MenuItem() { Header = DSATray.Resources.Resources.ProductImprovementOptIn, Command = new DcaToggleOptInCommand() });
                this._tb.ContextMenu.Items.Add(new System.Windows.Controls.MenuItem() { Header = DSATray.Resources.Resources.Exit, Command = new ExitCommand() });
            }

            //Determine logging directory from service using WCF
            string logDirectory;
            try
            {
                using (DsaClient client = new DsaClient())
                {
                    logDirectory = client.GetStringSetting(Common.LOG_DIRECTORY_SETTING);
                }
            }
            catch
            {
                // Logging is not initialized yet, so a message box is the only report of this
                // failure.
                MessageBox.Show(DSATray.Resources.Resources.ServiceCommunicationFailure);
                Current.Shutdown();
                return;
            }

            // Initialize the Logging Controller
            LoggingController.SkipSessionLog = true;
            LoggingController.Initialize(logDirectory, Common.TRAY_LOG_FILE);

            Assembly assembly = Assembly.GetExecutingAssembly();
            string assemblyVersion = assembly.GetName().Version.ToString();

            string fileVersion;
            try
            {
                fileVersion = FileVersionInfo.GetVersionInfo(assembly.Location)
                    .FileVersion;
            }
            catch(NotSupportedException)
            {
                fileVersion = "Unknown EXE version";
            }

            LoggingController.TraceInformation($"Started version {assemblyVersion} ({fileVersion})");

            // A missing or non-numeric setting gives 1000 ms. Other values are used as is: 0 polls
            // with no pause, -1 waits forever, and other negative values make Task.Delay throw
            // inside the polling task.
            if (!int.TryParse(ConfigurationManager.AppSettings[SCAN_CHECK_INTERVAL_SETTING], out this._scanCheckInterval))
            {
                this._scanCheckInterval = DEFAULT_SCAN_CHECK_INTERVAL_MS;
            }

            //Check for a culture change
            System.Windows.Threading.DispatcherTimer languageChangeCheckTimer = new System.Windows.Threading.DispatcherTimer();
            languageChangeCheckTimer.Tick += this.languageChangeCheckTimer_Tick;
            // Language changes are checked every 2 seconds on the UI thread.
            languageChangeCheckTimer.Interval = new TimeSpan(0, 0, 2);
            languageChangeCheckTimer.Start();

            //Start polling the service to see if there's a new scan
            Task.Run(async() =>
                    {
                        // Polling runs off the UI thread. Each CheckForNewScan call schedules
                        // exactly one next call, so only one polling chain exists.
                        await Task.Delay(SCAN_CHECK_START_DELAY_MS);
                        this.CheckForNewScan();
                    });
        }

        /// <summary>
        /// Sets the culture in the current thread based on the telemetry language setting, uses the 'Default' culture when there is an error
        /// </summary>
        private void SetCulture()
        {
            try
            {
                using (DsaClient client = new DsaClient())
                {
                    LanguageSetting lang = client.GetLanguageSetting();
                    LocalizeDictionary.Instance.Culture = CultureInfo.GetCultureInfo(client.GetCultureFromLanguageSetting(lang, CultureInfo.CurrentUICulture.Name));
                    // WPF throws if OverrideMetadata is called twice for the same type, so it runs
                    // only here at startup and not in UpdateCulture.
                    FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(LocalizeDictionary.Instance.Culture.IetfLanguageTag)));
                    this._languageSetting = client.GetCultureFromLanguageSetting(lang, CultureInfo.CurrentUICulture.Name);
                }
            }
            catch
            {
                // Leave default culture if we encounter an issue
            }
        }

        /// <summary>
        /// Checks for a valid language setting and updates the culture accordingly.
        /// </summary>
        /// <exception cref="EndpointNotFoundException">Unable to contact service</exception>
        private void UpdateCulture()
        {
            using (DsaClient client = new DsaClient())
            {
                LanguageSetting lang = client.GetLanguageSetting();
                if (lang != LanguageSetting.SystemDefault)
                {
                    LocalizeDictionary.Instance.Culture = CultureInfo.GetCultureInfo(client.GetCultureFromLanguageSetting(lang, CultureInfo.CurrentUICulture.Name));
                    Thread.CurrentThread.CurrentUICulture = LocalizeDictionary.Instance.Culture;
                }
                else
                {
                    // The thread UI culture is reset to the culture captured at startup before the
                    // service is asked. The fallback name passed below is then the system one, not
                    // an override applied earlier.
                    Thread.CurrentThread.CurrentUICulture = this._systemUICulture;
                    LocalizeDictionary.Instance.Culture = CultureInfo.GetCultureInfo(client.GetCultureFromLanguageSetting(lang, CultureInfo.CurrentUICulture.Name));
                }

                // GetToolTipText formats dates with this culture name.
                this._languageSetting = client.GetCultureFromLanguageSetting(lang, CultureInfo.CurrentUICulture.Name);
            }
        }

        /// <summary>
        /// Gets the tooltip text the user will see when they hover over the system tray icon
        /// </summary>
        /// <param name="updatesAvailable">The number of updates available</param>
        /// <param name="lastCheck">The time (UTC) of the last scan</param>
        /// <returns>Tooltip string</returns>
        private string GetToolTipText(int updatesAvailable, DateTime lastCheck)
        {
            StringBuilder result = new StringBuilder();
            result.Append(DSATray.Resources.Resources.ToolTipTextTitle + Environment.NewLine);

            if (updatesAvailable == 0)
            {
                result.Append(DSATray.Resources.Resources.ToolTipTextNoUpdates);
            }
            else if (updatesAvailable == 1)
            {
                result.Append(DSATray.Resources.Resources.ToolTipText1Update);
            }
            else
            {
                // For example, 3 updates formats ToolTipTextUpdates with {0} = 3.
                result.Append(string.Format(DSATray.Resources.Resources.ToolTipTextUpdates, updatesAvailable));
            }

            string lastUpdated = Environment.NewLine + DSATray.Resources.Resources.ToolTipTextLastChecked;

            // Last updated is saved with a {timestamp} string that should be replaced with the formatted date
            if (lastUpdated.IndexOf(TIMESTAMP_REPLACEMENT_VALUE, StringComparison.InvariantCulture) > 0)
            {
                // DateTime.MinValue means no scan has been recorded.
                if (lastCheck == DateTime.MinValue)
                {
                    lastUpdated = lastUpdated.Replace(TIMESTAMP_REPLACEMENT_VALUE, DSATray.Resources.Resources.ToolTipTextNever);
                }
                else
                {
                    // new DateTime(ticks) has Kind Unspecified, and ToLocalTime treats that as
                    // UTC.
                    lastUpdated = lastUpdated.Replace(TIMESTAMP_REPLACEMENT_VALUE, lastCheck.ToLocalTime().ToString(CultureInfo.GetCultureInfo(this._languageSetting)));
                }
            }
            else
            {
                LoggingController.TraceError($"ToolTipTextLastChecked resouce doesn't contain {TIMESTAMP_REPLACEMENT_VALUE}");
            }
            
            result.Append(lastUpdated);
            return result.ToString();
        }

        /// <summary>
        /// Repeating function that checks after a delay to see if there's a new scan available.
        /// </summary>
        /// <remarks>
        /// Periodically checks to see if there's a new scan ready. 
        /// If there is a new scan, the notification toast is sent, if the config setting is enabled.
        /// A timer is executed that sends the process back to this function.
        /// </remarks>
        private void CheckForNewScan()
        {
            DSACore.WcfModels.AutoDetectDetails lastCheckDetails;
            try
            {
                using (DsaClient client = new DsaClient())
                {
                    lastCheckDetails = client.GetLastScanDetails();
                }
            }
            catch (Exception ex)
            {
                // Every exception is logged except an EndpointNotFoundException that follows one
                // already logged. That way a service outage is logged once rather than on every
                // poll. The flag is shared with the language timer.
                if (!this._pollingFailedEndpointMissing || !(ex is EndpointNotFoundException))
                {
                    this._pollingFailedEndpointMissing = ex is EndpointNotFoundException;
                    LoggingController.TraceError($"Failed to get last scan details: {ex}");
                }

                // A failed poll still schedules the next one after the same interval.
                Task.Run(async () =>
                    {
                        await Task.Delay(this._scanCheckInterval);
                        this.CheckForNewScan();
                    });

                return;
            }
            // Success clears the flag, so the next outage is logged again.
            this._pollingFailedEndpointMissing = false;

            DateTime lastCheck = new DateTime(lastCheckDetails.Ticks);
            // The tooltip belongs to the UI thread. Invoke blocks this pool thread until the
            // update is done.
            this.Dispatcher.Invoke(() =>    
            {
                this._tb.ToolTipText = this.GetToolTipText(lastCheckDetails.AvailableUpdates, lastCheck);
            });

            if (!long.TryParse(ConfigurationManager.AppSettings[LAST_NOTIFIED_TICKS_SETTING], out long lastNotifiedTicks))
            {
                lastNotifiedTicks = DateTime.MinValue.Ticks;
            }
            // The larger of the stored and in-memory values wins. For example, 100 stored and 250
            // in memory gives 250.
            lastNotifiedTicks = Math.Max(lastNotifiedTicks, this._lastNotifiedTicks);

            // The LastNotifiedTicks check is just in case DSATray exited without notifying the user
            // This would usually happen if the user was not logged in when the scan was complete.
            // It keeps us from spamming the notification toast.
            if (!lastCheckDetails.UserInitiatedScan && lastCheckDetails.Ticks > lastNotifiedTicks && lastCheckDetails.AvailableUpdates > 0)
            {
               this.NotifyUser(lastCheckDetails.AvailableUpdates);
               // UtcNow is at or after any scan recorded before now, so the same scan's Ticks no
               // longer pass the check above.
               this._lastNotifiedTicks = DateTime.UtcNow.Ticks;
            }

            Task.Run(async () =>
                   {
                       // Wait for the delay before looking for a new scan
                       await Task.Delay(this._scanCheckInterval);
                       this.CheckForNewScan();
                   });
        }

        /// <summary>
        /// Sends a "toast" notification about available driver updates
        /// </summary>
        /// <param name="updatesAvailable">The number of updates available</param>
        private void NotifyUser(int updatesAvailable)
        {
            // Use a template with 3 lines of text (title and 2 lines of text) - https://docs.microsoft.com/en-us/windows/uwp/controls-and-patterns/tiles-and-notifications-text-and-images
            Windows.Data.Xml.Dom.XmlDocument toastXml = ToastNotificationManager.GetTemplateContent(ToastTemplateType.ToastText02);

            // Set our text in the template
            XmlNodeList toastTextElements = toastXml.GetElementsByTagName(TOAST_TEXT_TAG_NAME);
            // ToastText02 has exactly two text elements: [0] is the title and [1] is the body.
            toastTextElements[0].AppendChild(toastXml.CreateTextNode(DSATray.Resources.Resources.NotificationTitle));
            // One update uses the singular resource. For example, 4 formats
            // NotificationBodyUpdates with {0} = 4.
            toastTextElements[1].AppendChild(toastXml.CreateTextNode(updatesAvailable == 1 ? DSATray.Resources.Resources.NotificationBodyUpdate : string.Format(DSATray.Resources.Resources.NotificationBodyUpdates, updatesAvailable)));

            // Create the notification itself with the text
            ToastNotification notification = new ToastNotification(toastXml);

            // If our notification is clicked, open DSA
            notification.Activated += this.NotificationActivated;

            // Send the notification with our AUMID
            ToastNotificationManager.CreateToastNotifier(APP_ID).Show(notification);
        }

        /// <summary>
        /// The handler for when the notification toast is clicked
        /// </summary>
        /// <param name="sender">The sending ToastNotification</param>
        /// <param name="e">Unused EventArgs</param>
        private void NotificationActivated(ToastNotification sender, object e)
        {
            // Execute the DSA Command when our toast is clicked
            var command = new CheckForDriversCommand();
            command.Execute(new object());
        }

        /// <summary>
        /// Handles unhandled Dispatcher exceptions
        /// </summary>
        /// <param name="sender">The sending object.</param>
        /// <param name="e">DispatcherUnhandledExceptionEventArgs containing the exception that occured.</param>
        private void Dispatcher_UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                LoggingController.TraceError($"DSATray: Unhandled exception: {e.Exception}");
            }
            catch
            {
                //Unable to log, exiting.
            }
        }

        /// <summary>
        /// Handles language setting changes
        /// </summary>
        /// <param name="sender"> Unused object. </param>
        /// <param name="e"> Unused EventArgs. </param>
        private void languageChangeCheckTimer_Tick(object sender, EventArgs e)
        {
            // Update our UI language
            try
            {
                this.UpdateCulture();
            }
            catch(Exception ex)
            {
                // Only the first missing-endpoint error is logged, and other exceptions are not
                // logged at all. A missing endpoint already logged by polling also suppresses this
                // log, since the flag is shared.
                if(!this._pollingFailedEndpointMissing && ex is EndpointNotFoundException)
                {
                    this._pollingFailedEndpointMissing = true;
                    LoggingController.TraceError($"Failed to update culture: {ex}");
                }

                // If the service isn't available, we shouldn't bother updating our context menu
                // In theory, we wouldn't know it was available unless a change had been made, so no need to try again
                return;
            }
            // Success clears the flag shared with polling, so its next endpoint failure is logged
            // again.
            this._pollingFailedEndpointMissing = false;

            // The indexes below assume the six items in the order InitApplication added them.
            TaskbarIcon taskBar = (TaskbarIcon)this.FindResource("MyNotifyIcon");
            if (taskBar?.ContextMenu == null)
            {
                return;
            }

            ((System.Windows.Controls.MenuItem)taskBar.ContextMenu.Items[0]).Header = DSATray.Resources.Resources.CheckForNewDrivers;
            ((System.Windows.Controls.MenuItem)taskBar.ContextMenu.Items[1]).Header = DSATray.Resources.Resources.Settings;
            ((System.Windows.Controls.MenuItem)taskBar.ContextMenu.Items[2]).Header = DSATray.Resources.Resources.FrequentlyAskedQuestions;
            ((System.Windows.Controls.MenuItem)taskBar.ContextMenu.Items[3]).Header = DSATray.Resources.Resources.GetSupport;
            ((System.Windows.Controls.MenuItem)taskBar.ContextMenu.Items[4]).Header = DSATray.Resources.Resources.ProductImprovementOptIn;
            ((System.Windows.Controls.MenuItem)taskBar.ContextMenu.Items[5]).Header = DSATray.Resources.Resources.Exit;
        }

        #endregion
    }
}
