/*
 * Runs a Windows service that repeatedly drains change transactions through a CdcProcessor on a
 * threading timer; when started from an interactive console, it installs or uninstalls itself
 * instead. OnStart reads connection strings and intervals from the configuration file, falling
 * back to defaults, then arms the timer with a 30-second first delay. Each timer callback takes a
 * shared lock, halts the timer and calls Process until it returns zero or less or a stop is
 * requested. It then re-arms the timer with a period that lengthens after repeated failures.
 * OnPause and OnStop set a shared stop flag and take the same lock, so they wait for a running
 * batch to end before halting or disposing the timer.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Com.PelreNia.ChangeDataCapture
{
    public class CdcProcessorService : ServiceBase
    {
        private const string SERVICE_NAME = "CdcProcessorAgent";
        private readonly TimeSpan DEF_STAGEDB_POLLING_INTERVAL = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Polling period used once the consecutive failure count reaches
        /// DEF_FAILURE_LIMIT_BEFORE_DELAY, unless the configuration overrides it.
        /// </summary>
        private readonly TimeSpan DEF_STAGEDB_POLLING_INTERVAL_FAILS = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Delay before the first callback after start and after continue.
        /// </summary>
        private readonly TimeSpan DEF_STAGEDB_POLLING_DUE = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Number of consecutive failed runs before polling switches to the slower failure
        /// interval.
        /// </summary>
        private const int DEF_FAILURE_LIMIT_BEFORE_DELAY = 10;

        private CdcProcessor _cdcWorker;
        private System.Threading.Timer _cdcWorkerTimer;
        /// <summary>
        /// Period written back to the timer by every callback, so it decides the next delay; it is
        /// either the configured interval or the failure interval.
        /// </summary>
        private TimeSpan _currentStageDbPollingPeriod;
        private TimeSpan _configStageDbPollingInterval;
        private TimeSpan _stageDbFailedPollingInterval;
        /// <summary>
        /// Counts failed runs in a row and is reset to zero by any run that completes without an
        /// exception.
        /// </summary>
        private int _consecutiveFailuresCounter;
        /// <summary>
        /// Set outside the lock by OnPause and OnStop and read by the processing loop, which ends a
        /// batch after the current Process call once it is true.
        /// </summary>
        private bool _stopServiceRequested;

        /// <summary>
        /// Serializes a processing run with OnPause and OnStop, so the timer is never changed or
        /// disposed halfway through a batch.
        /// </summary>
        private readonly object _lockObject = new object();
         private static readonly log4net.ILog log = log4net.LogManager.GetLogger
        (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public CdcProcessorService()
        {
            _currentStageDbPollingPeriod = DEF_STAGEDB_POLLING_INTERVAL;
            CanPauseAndContinue = true;
            CanStop = true;
            ServiceName = SERVICE_NAME;
        }


        private static void Main(string[] args)
        {
            // An interactive session handles install or uninstall; otherwise the process was
            // launched by the service control manager and runs the service.
            if (Environment.UserInteractive)
            {
                // Arguments are joined without separators, so "--install" must arrive alone;
                // {"--", "install"} also matches, while "--install --uninstall" falls to the usage
                // text.
                string parameter = string.Concat(args);
                try
                {
                    switch (parameter)
                    {
                        case "--install":
                            ManagedInstallerClass.InstallHelper(new string[] { System.Reflection.Assembly.GetExecutingAssembly().Location });
                            Console.WriteLine("Service installed successfully.");
                            break;
                        case "--uninstall":
                            ManagedInstallerClass.InstallHelper(new string[] { "/u", System.Reflection.Assembly.GetExecutingAssembly().Location });
                            Console.WriteLine("Service uninstalled successfully.");
                            break;
                        default:
                            Console.WriteLine("Usage: CdcProcessorService.exe [--install | --uninstall]");
                            break;
                    }
                }
                catch(Exception ex)
                {
                    // Install errors are only printed, and the process still exits normally.
                    Console.WriteLine("Problem occured while processing the request." + Environment.NewLine + ex.Message);
                }
            }
            else
            {
               ServiceBase.Run(new CdcProcessorService());
            }
        }

        /// <summary>
        /// A missing connection string fails the start, while a bad numeric setting only logs a
        /// warning and keeps a default.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            log.Info("-------- Starting PelreNia Agent Service. ----------");
            var conStrings = System.Configuration.ConfigurationManager.ConnectionStrings;
            var appSettings = System.Configuration.ConfigurationManager.AppSettings;
            var configParamErrorMessage = "Missing or incorrect {keyName} value in the application configuration file. Default used.";
            //create cdc worker object using configured connection strings
            try
            {
                // A connection string name missing from the configuration yields null, so reading
                // its ConnectionString throws, and that exception is caught below.
                _cdcWorker = new CdcProcessor(
    
                     conStrings["CdcStageConnString"].ConnectionString
                    , conStrings["CdcStoreConnString"].ConnectionString
                    , conStrings["CdcTrackConnString"].ConnectionString);
            }
            catch(Exception ex)
            {
                log.Error("Missing or incorrect connection string values in the configuration file.", ex);
               // Rethrowing makes the service fail to start instead of running without a worker.
               throw new MissingInformationException(configParamErrorMessage.Replace("{keyName}", "stage or store connection string"), ex);
            }
            //number of change transactions to migrate per sql transaction
            try
            {
                // On a parse failure, the worker keeps whatever value it already had for this
                // setting.
                _cdcWorker.ChangeTransPerSqlTran = int.Parse(appSettings["changeTransPerSqlTran"]);
            }
            catch(Exception ex)
            {
                log.Error(configParamErrorMessage.Replace("{keyName}", "changeTransPerSqlTran"), ex);
                EventLog.WriteEntry(configParamErrorMessage.Replace("{keyName}", "changeTransPerSqlTran")
                    + Environment.NewLine + ex.Message, System.Diagnostics.EventLogEntryType.Warning);
            }
            //Poling interval when unable to connect to store database of fail to process transactions. 
            _stageDbFailedPollingInterval = DEF_STAGEDB_POLLING_INTERVAL_FAILS;
            // A missing key or non-numeric text makes int.Parse throw, leaving the default
            // assigned just above.
            try
            {
                _stageDbFailedPollingInterval = TimeSpan.FromSeconds(
                    int.Parse(appSettings["stageDbFailedPollingIntervalSec"]));
            }
            catch(Exception ex)
            {
                log.Error(configParamErrorMessage.Replace("{keyName}", "stageDbFailedPollingIntervalSec"), ex);
                EventLog.WriteEntry(configParamErrorMessage.Replace("{keyName}", "stageDbFailedPollingIntervalSec") 
                    + Environment.NewLine + ex.Message, System.Diagnostics.EventLogEntryType.Warning);
            }
            // Zero or negative numbers parse successfully, so they are checked separately; for
            // example, "-5" becomes minus five seconds and is reset to 15 minutes.
            if (_stageDbFailedPollingInterval.TotalSeconds <= 0)
            {
                _stageDbFailedPollingInterval = DEF_STAGEDB_POLLING_INTERVAL_FAILS;
                 log.WarnFormat("The config entry stageDbFailedPollingIntervalSec has to be grater than 0. It has been reset to default value of {0} second(s)."
                     , DEF_STAGEDB_POLLING_INTERVAL_FAILS.TotalSeconds);
            }
            //polling frequency
            _configStageDbPollingInterval = DEF_STAGEDB_POLLING_INTERVAL;
            try
            {
                _configStageDbPollingInterval = TimeSpan.FromSeconds(
                    int.Parse(appSettings["stageDbPollingIntervalSec"]));
            }
            catch(Exception ex)
            {
                log.Error(configParamErrorMessage.Replace("{keyName}", "stageDbPollingIntervalSec"), ex);
                EventLog.WriteEntry(configParamErrorMessage.Replace("{keyName}", "stageDbPollingIntervalSec") 
                    + Environment.NewLine + ex.Message, System.Diagnostics.EventLogEntryType.Warning);
            }
            if (_configStageDbPollingInterval.TotalSeconds <= 0)
            {
                _configStageDbPollingInterval = DEF_STAGEDB_POLLING_INTERVAL;
                log.WarnFormat("The config entry stageDbPollingIntervalSec has to be grater than 0. It has been reset to default value of {0} second(s)."
                    , DEF_STAGEDB_POLLING_INTERVAL.TotalSeconds);
            }
            // The timer starts with the configured period, but each callback replaces that period
            // in its finally block.
            _currentStageDbPollingPeriod = _configStageDbPollingInterval;
            _consecutiveFailuresCounter = 0;
            _stopServiceRequested = false;

            //periodically execute processing of the transactions.
            //The next interval for executing the method _cdcWorkerTimer will be changed 
            //after the thread completes execution; unless it is called with value of -1 :) . 
            //If the method cannot complete in the interval, The service should be stopped manually to 
            //address the issue.
            _cdcWorkerTimer = new System.Threading.Timer(ExecuteProcessing, null
                , (int)DEF_STAGEDB_POLLING_DUE.TotalMilliseconds
                , (int)_currentStageDbPollingPeriod.TotalMilliseconds);

            log.Info("-------- Starting procedure completed successfully. ----------");
        }

        protected override void OnStop()
        {
            log.Info("Service stop procedure started.");
            _stopServiceRequested = true;
            // Gives the service control manager 90 seconds while a running batch finishes.
            RequestAdditionalTime(90000);

            // Waits for any running callback, which exits after its current Process call because
            // the flag is already set.
            lock (_lockObject)
            {
                var waitHandles = new System.Threading.AutoResetEvent(true);
                // Disposing under the lock means no callback is mid-run; one queued behind the
                // lock sees the stop flag and returns without touching the disposed timer.
                _cdcWorkerTimer.Dispose(waitHandles);
                waitHandles.WaitOne();
                _cdcWorker = null;
                GC.Collect();
            }
            log.Info("Service STOPPED.");
        }

        protected override void OnContinue()
        {
             // The flag is cleared before the timer is re-armed so the first callback is not
             // turned away.
             _stopServiceRequested = false;
             // This period lasts only until the first callback sets it from
             // _currentStageDbPollingPeriod; the failure counter keeps its value across the pause.
             _cdcWorkerTimer.Change((int)DEF_STAGEDB_POLLING_DUE.TotalMilliseconds
                , (int)_configStageDbPollingInterval.TotalMilliseconds);
            log.Info("Service started after pause.");
        }

        protected override void OnPause()
        {
            // Taking the lock matters: a running callback re-arms the timer in its finally, so the
            // timer is halted only after that run has finished.
            _stopServiceRequested = true;
            RequestAdditionalTime(90000);
            lock (_lockObject)
            {
                _cdcWorkerTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            }
            log.Info("Service paused.");
        }

        /// <summary>
        /// Timer callback that drains all pending work in one run and then schedules the next run
        /// itself.
        /// </summary>
        private void ExecuteProcessing(object stateInfo)
        {
            lock (_lockObject)
            {
                // A run that waited on the lock while the service paused or stopped neither
                // processes nor re-arms the timer.
                if (_stopServiceRequested) return;
                // The finally block re-arms both the due time and the period with
                // _currentStageDbPollingPeriod, whether the batch succeeded or failed.
                try
                {
                    //pause timer
                    _cdcWorkerTimer.Change(System.Threading.Timeout.Infinite,System.Threading.Timeout.Infinite);
                    // Each Process call returns a count; for example, returns of 50, 50 and 0 mean
                    // three calls, and the stop flag is checked after each call.
                    do
                    {
                    }while(_cdcWorker.Process() > 0 && ! _stopServiceRequested);
                    // Reached only if every Process call succeeded, which restores normal polling.
                    _consecutiveFailuresCounter = 0;
                    _currentStageDbPollingPeriod = _configStageDbPollingInterval;
                }
                catch (Exception ex)
                {
                    // With a limit of 10, the first nine failures in a row keep the configured
                    // period, and the tenth and later failures switch to the failure interval.
                    _consecutiveFailuresCounter++;
                    log.Error("Error occured while processing transactions.", ex);
                    if (_consecutiveFailuresCounter >= DEF_FAILURE_LIMIT_BEFORE_DELAY)
                    {
                        // This slower period stays in effect until a run succeeds.
                        _currentStageDbPollingPeriod = _stageDbFailedPollingInterval;
                    }
                }
                finally
                {
                //resume timer with ajusted polling period
                _cdcWorkerTimer.Change((int)_currentStageDbPollingPeriod.TotalMilliseconds
                    , (int)_currentStageDbPollingPeriod.TotalMilliseconds);
                }
            }
        }
    }
}
