/*
 * Runs as a Windows service that, on start, copies the executing assembly's version into settings,
 * sets up file logging, opens a WCF host for Dsa, starts a REST listener on a configured port
 * range, and then begins a background auto-scan poll. Startup steps run in order inside one try
 * block, so a failure logs the error and skips every later step. The poll reschedules itself on
 * the thread pool after each pass and can run a driver scan and purge sessions. OnStop closes or
 * aborts the WCF host and stops the REST listener if they were created.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading.Tasks;
using DSACommunicationService;
using DSAUtility;
using DSACore;
using DSARestService;

namespace DSAService
{
    /// <summary>
    /// Implmentation of Windows Service
    /// </summary>
    public class Service : ServiceBase
    {
        #region Private Values
        /// <summary>
        /// The first poll runs 100 ms after startup. Each later poll starts 60000 ms after the
        /// previous poll finishes, so a pass that includes a long scan pushes later polls back by
        /// that scan's length.
        /// </summary>
        private const int AUTO_SCAN_POLL_START_DELAY_MS = 100;
        private const int AUTO_SCAN_POLL_INTERVAL_MS = 60000;

        /// <summary>
        /// Set only in OnStart, so this and the REST listener stay null if startup fails earlier;
        /// OnStop checks for that.
        /// </summary>
        ServiceHost _host;
        EventLog _eventLog;
        RestHttpListener _restListener;

        #endregion
        #region Main Entry

        /// <summary>
        /// The main entry point for the process
        /// </summary>
        public static void Main()
        {
            // Run hands this instance to the service control manager, which then calls OnStart and
            // OnStop.
            Run(new Service());
        }

        /// <summary>
        /// Setup for service to intialize logging, start WCF service
        /// host, start REST listeners, and start auto-scan
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                // The version is stored before logging starts because the download user agent
                // below is read from SettingsController.DsaVersionString.
                SettingsController.DsaVersion = SelfVersion.DsaVersion;
                SettingsController.DsaVersionString = SelfVersion.DsaVersionString;

                // Initialize the logger
                LoggingController.SkipSessionLog = true;
                LoggingController.Initialize(SettingsController.LogDirectory, LoggingController.DEFAULT_TRACE_LOG_FILENAME);
                DSAUtility.DownloadController.DsaUserAgent = SettingsController.DsaVersionString;

                Assembly asm = Assembly.GetExecutingAssembly();
                // Kept as "Unknown" when the assembly has no file location.
                String fileVersion = "Unknown";
                if (asm.Location != null)
                {
                    fileVersion = FileVersionInfo.GetVersionInfo(asm.Location).FileVersion;
                }
                LoggingController.TraceInformation(
                    $"Starting version {SelfVersion.DsaVersionString} ({fileVersion})");

                // Start the wcf host
                _host = new ServiceHost(typeof(Dsa));
                // Open throws if the host cannot start; the catch below logs it, and REST and
                // auto-scan are then never started.
                _host.Open();
                LoggingController.TraceInformation("WCF service started");

                // Requires the assembly to carry a GuidAttribute, which is passed to the REST
                // listener.
                Guid serviceGuid = GetServiceGuid();

                //start the REST service
                _restListener = new RestHttpListener(
                    SettingsController.RestListenerPortRangeStart,
                    SettingsController.RestListenerPortRangeEnd, serviceGuid);
                // A false return is turned into an exception so that auto-scan is skipped and the
                // failure goes through the same error log path.
                if (! _restListener.StartListening())
                {
                    throw new Exception("Failed to start REST service");
                }
                LoggingController.TraceInformation("REST service started");

                // Initialize and start auto-scan
                InitializeAutoScan();
                LoggingController.TraceInformation("Auto-scan started");

                LoggingController.TraceInformation("Successful startup");

            }
            catch (Exception e)
            {
                // The exception is not rethrown, so OnStart returns normally even after a failed
                // startup.
                LoggingController.TraceError(String.Format("OnStart Exception: {0}", e), true);
            }
        }

        /// <summary>
        /// Ignore OnPause, OnContinue and OnShutdown
        /// </summary>
        protected override void OnPause() { }
        /// <summary>
        /// CanPauseAndContinue is true, so pause and continue requests are accepted but change
        /// nothing.
        /// </summary>
        protected override void OnContinue() { }

        /// <summary>
        /// Shut down service host, REST listeners, and WCF connections.
        /// </summary>
        protected override void OnStop()
        {
            LoggingController.TraceInformation("Stopping");

            if (_host != null)
            {
                try
                {
                    // Close is skipped on a faulted host because WCF throws when closing a faulted
                    // communication object.
                    if (_host.State != CommunicationState.Faulted)
                    {   //occurs if WCF service disconnection is happening.
                        _host.Close();
                    }
                }
                finally
                {
                    // Runs whether Close succeeded, threw, or was skipped; Abort tears down any
                    // host that did not reach Closed.
                    if (_host.State != CommunicationState.Closed)
                    {
                        _host.Abort();
                    }
                }
            }
            // Null-conditional because OnStart may have failed before the listener was created.
            _restListener?.StopListening();
        }
        protected override void OnShutdown() { }

        #endregion
        #region Private Methods

        /// <summary>
        /// Constructor to initialize components
        /// </summary>
        public Service()
        {
            // Sets ServiceName before the event log source, which uses the same service name
            // constant.
            InitializeComponent();
            InitializeEventLog();
        }

        /// <summary>
        /// Initialize service properties
        /// </summary>
        private void InitializeComponent()
        {
            CanHandleSessionChangeEvent = true;
            CanPauseAndContinue = true;
            CanShutdown = true;
            ServiceName = Common.DSA_SERVICE_NAME;
        }

        /// <summary>
        /// Initialie custom event log to write to Application log
        /// </summary>
        private void InitializeEventLog()
        {
            _eventLog = new EventLog();
            // Passing null as the log name registers the source under the Application log.
            if (!EventLog.SourceExists(Common.DSA_SERVICE_NAME))
            {
                EventLog.CreateEventSource(Common.DSA_SERVICE_NAME, null);
            }
            _eventLog.Source = Common.DSA_SERVICE_NAME;
        }

        /// <summary>
        /// Initialize Auto-scan to run 100ms after startup
        /// </summary>
        private void InitializeAutoScan()
        {
            // Fire-and-forget, so OnStart returns without waiting for the first poll.
            Task.Run(async () =>
            {
                // wait to allow REST listner to start first
                await Task.Delay(AUTO_SCAN_POLL_START_DELAY_MS);
                AutoScanPoll();
            });
        }

        /// <summary>
        /// This function is executed every 60 seconds to check if a scan should run.
        /// </summary>
        private void AutoScanPoll()
        {
            try
            {
                // With Never, no scan is scheduled or run, but sessions are still purged on every
                // poll.
                AutoCheckScanFrequency frequency = SettingsController.AutoCheckScanFrequency;

                if (frequency != AutoCheckScanFrequency.Never)
                {
                    DateTime nextScanTime = SettingsController.AutoCheckScanNextScan;
                    DateTime lastScan = SettingsController.AutoCheckScanLastScan;

                    // MinValue means no next scan time is stored yet. This pass only computes and
                    // saves it, and the scan itself runs on a later poll once that time has
                    // passed.
                    if (nextScanTime == DateTime.MinValue)
                    {
                        // Schedule startup scan to happen now
                        nextScanTime = AutoCheckScanController.CalculateNextScanTime(frequency);
                        SettingsController.AutoCheckScanNextScan = nextScanTime;

                        LoggingController.TraceInformation(String.Format("AutoScanPoll: " +
                                                                         "First scan time set to {0}.",
                            SettingsController.AutoCheckScanNextScan.ToLocalTime()));
                    }
                    else if (DateTime.UtcNow > nextScanTime)
                    {
                        // Scan Now
                        // Logging
                        if (lastScan == DateTime.MinValue)
                        {
                            LoggingController.TraceInformation("AutoScanPoll: Starting first scan.");
                        }
                        else
                        {
                            LoggingController.TraceInformation(String.Format("AutoScanPoll: " +
                                                                             "Starting scan. Last scan was at " +
                                                                             "{0}, {1} ago.", lastScan.ToLocalTime(),
                                DateTime.UtcNow - lastScan));
                        }

                        // Execute Scan
                        DetectionFlowController detectionFlow = new DetectionFlowController();
                        // The scan runs synchronously inside the poll, so the next poll is not
                        // scheduled until it finishes.
                        detectionFlow.AutoDetectDrivers(additionalScan: false,
                            language: default(UserLanguage));

                        LoggingController.TraceInformation(String.Format(
                            "AutoCheckPoll: Found {0} updates.",
                            SettingsController.NumberUpdatesAvailable));

                        // Update Scan Date
                        nextScanTime =
                            AutoCheckScanController.CalculateNextScanTime(frequency);
                        // The next time is computed after the scan ends, so the scan's duration
                        // does not count toward the interval.
                        SettingsController.AutoCheckScanNextScan = nextScanTime;
                        LoggingController.TraceInformation(
                            $"AutoScanPoll: Next scan at {SettingsController.AutoCheckScanNextScan.ToLocalTime()}");
                    }
                }

                // any polling should happen here
                SessionsContainer.PurgeSessions();
            }
            catch (Exception e)
            {
                // Logged here, so that the next poll is still scheduled below
                LoggingController.TraceError($"AutoScanPoll: Exception {e}", false);
            }

            // Wait to poll agian
            Task.Run(async () =>
            {
                // Each pass starts in a new task after the delay instead of looping, so the call
                // stack does not grow. Because the catch above logs errors instead of letting them
                // escape, this rescheduling runs after every pass.
                await Task.Delay(AUTO_SCAN_POLL_INTERVAL_MS);
                AutoScanPoll();
            }); 
        }

        private Guid GetServiceGuid()
        {
            // Uses the first GuidAttribute found on the assembly; if there is none, indexing [0]
            // throws inside OnStart's try block.
            return new Guid(
                ((GuidAttribute)Attribute.GetCustomAttributes(typeof(Service).Assembly, 
                    typeof(GuidAttribute), true)[0]).Value);
        }
        #endregion
    }
}
