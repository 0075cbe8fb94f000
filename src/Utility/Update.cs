/*
 * Runs a command-line FPGA update utility. Main strips the debug options, builds the configuration
 * singleton and hands the remaining arguments to ProcessCommand, which parses the options into
 * flags and m_configInfo. ProcessCommand then starts PerformUpdateTask on a worker task and runs
 * the status form on the calling thread. The worker waits on m_waitForStatusCreation until the
 * form is shown, builds the FPGA file index, waits for the license service and reads license
 * options where needed, and runs one updater per enabled configuration. When the worker finishes
 * it closes the form, which lets the UI loop return. Dispose then releases resources and carries
 * out any requested reboot, shutdown or restart, and Main finally spawns a helper that ensures the
 * process exits.
 */
namespace Agilent.SA.Utility
{
    using Agilent.Physics;
    using Agilent.Sa.SystemBase;
    using Agilent.SA.InstInterfaces;
    using Agilent.SA.LicenseHandler;
    using Agilent.SA.LicenseHandlerInterfaces;
    using Agilent.SA.LogicalLicenses;
    using Agilent.SA.SystemInternal;
    using Agilent.SA.Utils;
    using Keysight.SA.Ccl.SystemManagement;
    using Keysight.SA.InstConfInterfaces;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Management;
    using System.Reflection;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.ServiceProcess;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using System.Xml;
    using Xsa.InstConfiguration;

    /// <summary>
    /// Serves as both the program driver and the status sink. It is passed as `this` to
    /// FpgaFileIndex, FpgaAssemblyEntryList, the sub-instrument updaters and UpdateConfigRacHelper,
    /// so their progress reports run through the methods below. IUpdateFPGAUtils exposes the
    /// assembly-to-file matcher.
    /// </summary>
    public class Update : IUpdateFPGAUtils, IStatusReporter, IDisposable
    {
        #region fields

        /// <summary>
        /// CalcDefaultAlsWaitTimes scans this directory for *.lic files to size the license-service
        /// waits. When the directory does not exist, a nominal count of 20 licenses is assumed.
        /// </summary>
        private const string LicenseDirectory = @"C:\Program Files\Agilent\licensing";

        private bool m_disposed = false;
        /// <summary>
        /// Option parsing in ProcessCommand sets the reboot and restart flags. ReportFailureActions
        /// clears them after a failed FPGA, and Dispose acts on them. -rb and -rboc are kept
        /// mutually exclusive during parsing.
        /// </summary>
        private bool m_rebootRequested = false;
        private bool m_rebootOnChangeRequested = false;
        private bool m_restartRequested = false;
        /// <summary>
        /// Set by -w. PerformUpdateAction then sleeps two minutes and polls until
        /// FrontPanelEepromWrite.exe is no longer running.
        /// </summary>
        private bool m_waitForEepromWrite = false;
        /// <summary>
        /// Makes CloseStatusForm wait for the user to close the form. It is set by -p, by -ponly
        /// and by ReportFailureActions after a failure.
        /// </summary>
        private bool m_pauseOnExit = false;
        /// <summary>
        /// Set by -ponly. PerformUpdateAction then only indexes and matches files, without touching
        /// hardware, licenses or the analyzer process.
        /// </summary>
        private bool m_parseOnly = false;
        /// <summary>
        /// Set by -flagfile. It enables creating or deleting m_flagFileName at the end of
        /// PerformUpdateAction.
        /// </summary>
        private bool m_flagFile = false;

        // WaitForALS Variables
        // wait up to 10mins for ALS to check the licenses (may change with more options for N8972)
        private double m_waitForAlsMinutes = 10;
        // bump to actual time granularity supported (timeout will be n*seconds)
        private int m_waitForAlsRunningSec = 90;
        // for some OS (which?) the service never changes from running - 
        // A workaround is to wait for the service to finish it's processing - 
        // Using cpu accumulation time instead.  (~100ms per license?).
        private double m_waitForAlsCpuSec = 10;

        // status form returns, flag that it happened.
        private UpdateStatusForm m_statusForm = null;
        /// <summary>
        /// Gate between the worker task and the UI thread. It is Reset before the task starts and
        /// Set by OnStatusForm_Shown, or by ProcessCommand if the form fails. PerformUpdateAction
        /// waits on it first thing, so status reports have a form to reach. As a manual-reset
        /// event, it stays open once set.
        /// </summary>
        private ManualResetEvent m_waitForStatusCreation = new ManualResetEvent(false);

        /// <summary>
        /// Opened by the first log write and closed in Dispose.
        /// </summary>
        private StreamWriter m_logFile = null;
        /// <summary>
        /// Current log path. ProcessCommand may prefix the file name with the physics
        /// implementation, so this path can differ from m_defaultLogFileName, which some error
        /// messages quote.
        /// </summary>
        private string m_logFileName = @"C:\Temp\UpdateFpgaLog.txt";
        private const string m_defaultLogFileName = @"C:\Temp\UpdateFpgaLog.txt";

        /// <summary>
        /// Exists only during GetLicenseServiceBasedHwConfiguration, registered as the
        /// ILicenseHandler service. CloseLicenseHandler disposes it and clears the service
        /// provider.
        /// </summary>
        private LicenseHandler _licenseHandler = null;
        /// <summary>
        /// Shared with every updater created in CreateSubInstUpdate. Option parsing fills
        /// QueryOnly, ForcedUpdate and SimulateUpdate. CreatingUpdateFilesIndex fills
        /// FpgaFileIndex, and the license step fills HwOption and DesiredFpgaCapabilities.
        /// </summary>
        private InstrumentConfigInfo m_configInfo = new InstrumentConfigInfo("", false, false, false, null, FpgaCapability.Unknown);
        /// <summary>
        /// Marker file managed under -flagfile. It is created after a successful run that wrote
        /// FPGA data and deleted after any other run.
        /// </summary>
        private const string m_flagFileName = @"c:\Temp\UpdateFPGASuccess.log";
        /// <summary>
        /// Static because Main, WaitForDebugAttach and ForceExitIfRequired are static. Together
        /// with m_debugAttachWaitSec, it passes the debug wait on to the exit helper.
        /// </summary>
        private static bool m_debugMode = false;
        private static int m_debugAttachWaitSec = 0;

        /// <summary>
        /// Chosen once in the constructor. It selects the log file name, how -rb is read, whether
        /// licenses are read, which updater class is used, and whether an update calls for shutdown
        /// instead of reboot.
        /// </summary>
        private PhysicsImplementationEnum _physicsImpl;
        /// <summary>
        /// Held in a field so that Dispose can release an updater that the loop in
        /// PerformUpdateAction did not dispose itself.
        /// </summary>
        private SubInstrumentUpdate _subInstUpdate = null;

        #endregion

        #region Core

        /// <summary>
        /// Sets up the ALS wait defaults, registers process-wide exception loggers and chooses the
        /// physics implementation. It prefers InstalledConfig.xml beside the executable over the
        /// configuration singleton. Main creates that singleton before constructing Update, which
        /// the fallback needs.
        /// </summary>
        public Update()
        {
            // Determine ALS wait/timeout values based on license task queue.
            CalcDefaultAlsWaitTimes();

            // Catch exceptions at the WinForms thread level (not on the finver thread!)
            Application.ThreadException += new ThreadExceptionEventHandler(this.UnHandledExceptionCatcher);
            // Covers exceptions raised outside the WinForms thread. Both handlers only log, so the
            // runtime still terminates the process on an unhandled domain exception.
            Thread.GetDomain().UnhandledException += new UnhandledExceptionEventHandler(this.DomainUnhandledExceptionCatcher);

            // Null when the file is missing or unreadable, or when it holds no parsable
            // PhysicsImpl value.
            PhysicsImplementationEnum? physicsImplFromFile = GetPhysicsImplFromFile();
            if (physicsImplFromFile.HasValue)
            {
                _physicsImpl = physicsImplFromFile.Value;
            }
            else
            {
                _physicsImpl = Agilent.Sa.SystemBase.xSAConfiguration.Instance.PhysicsImplementation;
            }
        }

        /// <summary>
        /// Writes text without a newline and without flushing, so the text stays in the writer's
        /// buffer until a later WriteLineToLogFile or Dispose. If this is the first write of the
        /// run, the header line that WriteLineToLogFile adds is not produced.
        /// </summary>
        public void WriteToLogFile(string msg)
        {
            if (null == m_logFile)
            {
                // append=false truncates any log left by an earlier run, so each run starts a
                // fresh file. The same holds for the opening in WriteLineToLogFile.
                m_logFile = new StreamWriter(m_logFileName, false);  // start log file if needed
                if (null == m_logFile)
                {
                    MessageLogger.Instance.PublishData("WriteLogFile: Failed to create logfile.", EventLogEntryType.Error);
                    ReportStatusDetail("Failed to create logfile " + m_defaultLogFileName);
                    return;
                }
            }

            m_logFile.Write(msg);
        }

        /// <summary>
        /// Writes one line and flushes it, so every line reaches the file before the next step.
        /// This matters because the process can end by reboot, shutdown or forced exit.
        /// </summary>
        public void WriteLineToLogFile(string msg)
        {
            if (null == m_logFile)
            {
                m_logFile = new StreamWriter(m_logFileName, false);  // start log file if needed
                if (null == m_logFile)
                {
                    MessageLogger.Instance.PublishData("WriteLogFile: Failed to create logfile.", EventLogEntryType.Error);
                    ReportStatusDetail("Failed to create logfile " + m_defaultLogFileName);
                    return;
                }

                // first time through here, put out a "header line"
                // this shows the date, and the user name, this log line is useful for RTS hover.
                DateTime dtNow = DateTime.Now;
                string userName = WindowsIdentity.GetCurrent().Name;
                m_logFile.WriteLine(dtNow.ToString() + " " + userName);
            }

            // we don't make the write through calls to disk (autoflush) as it does show as a 4-28% io hit
            // when writing large log file.
            m_logFile.WriteLine(msg);
            m_logFile.Flush();
        }

        /// <summary>
        /// Summary lines go only to the form. Before the form exists, or after CloseStatusForm has
        /// nulled it, they are dropped, so callers that need a record also write to the log.
        /// </summary>
        public void ReportStatusSummary(string statusMsg)
        {
            // use summary messages only if the status form is active.
            if (null == m_statusForm)
            {
                return;
            }

            m_statusForm.AddStatusSummaryMessage(statusMsg);
        }

        /// <summary>
        /// Detail messages go only to the console. This is why most call sites pair this call with
        /// WriteLineToLogFile.
        /// </summary>
        public void ReportStatusDetail(string statusMsg)
        {
            Console.WriteLine(statusMsg);
        }

        /// <summary>
        /// Explicit interface member, so code in this class calls it through a cast to
        /// IStatusReporter. It updates the assembly's row on the form first, then shows or hides
        /// the in-progress indicator.
        /// </summary>
        void IStatusReporter.ReportFpgaStatus(HWAssembly hwAssembly, FpgaUpdateStatusEnum fpgaStatus)
        {
            if (null == m_statusForm)
            {
                return;
            }

            m_statusForm.UpdateFpgaData(hwAssembly, fpgaStatus);

            // Show the indicator while an update is in process, hide it once the update has ended.
            switch (fpgaStatus)
            {
                case FpgaUpdateStatusEnum.InProgress:
                    m_statusForm.ShowFpgaUpdateInProcess(hwAssembly, _physicsImpl);
                    break;

                case FpgaUpdateStatusEnum.Updated:
                case FpgaUpdateStatusEnum.Failed:
                    m_statusForm.HideFpgaUpdateInProcess();
                    break;

                // Other states, such as update requested, reversion requested or file not found,
                // leave the indicator unchanged.
                default:
                    break;
            }
        }


        private string GetSystemKeyValue(string key)
        {
            string value = string.Empty;
            RegHelper.TryGetKeyValue(RegistryKeys.SystemConfiguration, key, out value);
            return value;
        }

        /// <summary>
        /// True when the Debug registry key holds a nonzero SimulatedHardware value, e.g. 1. A
        /// value of 0 means real hardware.
        /// </summary>
        private bool SimulatedPhysics
        {
            get
            {
                int simulate = 0;
                RegHelper.TryGetKeyValue(RegistryKeys.Debug, "SimulatedHardware", out simulate);
                return simulate != 0;
            }
        }

        /// <summary>
        /// Blocks the worker until the license service has most likely finished its license
        /// processing, in up to three phases. First it waits for the service to reach Running,
        /// bounded by CalcAlsTimeout. Then it polls the service process's accumulated CPU time
        /// until that reaches m_waitForAlsCpuSec. Only when a probe threw does it fall back to a
        /// plain timed sleep. Every path returns 0, including a start timeout.
        /// </summary>
        private int WaitForALS()
        {
            // Secure Storage Must Be Initialized For Checking The Licenses to work (even though we don't need them).
            if (xSAConfiguration.Instance.IsSecureStorageInitialized)
            {
                DateTime timeStart = DateTime.Now;

                // Workaround for systems where the service runs, but never leaves the .Running state.
                // The service doesn't run(or wait) very long - so apparently this is just a check to see if
                // ALS did it's work already.

                // Assume we will wait till the configured time.
                bool waitForCheckToSettle = false;
                // With the default of 10 minutes this is 00:10:00. With -als 75.5 it becomes 1
                // hour, 15 minutes and 30 seconds.
                TimeSpan waitForAls = CalcAlsTimeout();

                // Test the ALS states and update the log files
                try
                {
                    // Reading Status on a service that is not installed throws
                    // InvalidOperationException. That exception lands in the non-timeout branch
                    // below and switches to plain sleeping.
                    ServiceController sc = new ServiceController("Agilent License Service");
                    if (sc.Status != ServiceControllerStatus.Running)
                    {
                        string message = String.Format("Waiting up to {0} for Agilent License Service to start...", FormatTimeSpan(waitForAls));
                        WriteLineToLogFile(message);
                        ReportStatusDetail(message);
                        // Throws System.ServiceProcess.TimeoutException if Running is not reached
                        // within the timeout. The catch below then gives up on the wait entirely.
                        sc.WaitForStatus(ServiceControllerStatus.Running, waitForAls);
                        TimeSpan timeTaken = DateTime.Now - timeStart;
                        message = String.Format("        ... Agilent License Service started after {0} minutes.", timeTaken.TotalMinutes.ToString("0.00"));
                        WriteLineToLogFile(message);
                        ReportStatusDetail(message);
                    }
                    else
                    {
                        string message = "Agilent License Service has started.";
                        WriteLineToLogFile(message);
                        ReportStatusDetail(message);
                    }

                    // ALS only checks licenses on the order of once per second, so minimize this wait.
                    if (waitForAls.TotalSeconds > m_waitForAlsRunningSec)
                    {
                        // Splits the running-state budget into minutes and seconds: 90 s gives 1
                        // minute 30 seconds, and 25 s gives 0 minutes 25 seconds. This shorter
                        // span then bounds both the CPU-time poll and the fallback sleep.
                        int minutes = (int)Math.Floor(m_waitForAlsRunningSec / 60.0);
                        int seconds = (m_waitForAlsRunningSec - minutes * 60);
                        waitForAls = new TimeSpan(0, minutes, seconds);
                    }
                }
                catch (Exception e)
                {
                    // A timeout means the service never reached Running. The method returns at
                    // once, skipping the CPU and sleep phases, and the update continues.
                    if ((e is System.TimeoutException) || (e is System.ServiceProcess.TimeoutException))
                    {
                        ReportException("WaitForALS", "Agilent License Service status check, proceeding without license info", e);
                        return 0;
                    }
                    else
                    {
                        ReportStatusDetail(String.Format("Info: {0} checking ALS status: '{1}', will use simple Sleep() instead", e.GetType().Name, e.Message));
                        // in this case we'll use straight sleep instead
                        waitForCheckToSettle = true;
                    }
                }

                // Figure out how much time ALS is taking, use this instead of total
                // process time, as we don't really have continuous forward progress
                // in our own startup task (for some reason).
                try
                {
                    // State of service doesn't seem to change to stop, but the cpu
                    // accumulation of the process does.  Sample the process
                    Process[] processes = Process.GetProcessesByName("AgilentLicenseService");
                    // Only the first process with that name is sampled. If none is running, the
                    // CPU phase is skipped, and unless a probe failed earlier, no further wait
                    // happens.
                    Process aProcess = (processes == null || processes.Length < 1) ? null : processes[0];
                    if (aProcess != null)
                    {
                        double estimatedCpuSecNeeded = m_waitForAlsCpuSec;
                        TimeSpan aTime = aProcess.TotalProcessorTime;

                        // A process that has already used its CPU budget counts as finished, and
                        // no wait is done. For example, a 6.0 s budget with 2.5 s accumulated
                        // enters the loop.
                        if (aTime.TotalSeconds < estimatedCpuSecNeeded)
                        {
                            string message1 = "Giving Agilent License Service time to process license status ...";
                            WriteLineToLogFile(message1);
                            ReportStatusDetail(message1);

                            // only wait while the service is doing it's work
                            DateTime waitStartTime = DateTime.Now;
                            TimeSpan actWaitTime = DateTime.Now - waitStartTime;

                            // Polls every 5 s, so the wait can overshoot by up to 5 s. It ends
                            // when the CPU budget is reached or the elapsed time reaches
                            // waitForAls; with a 90 s limit that is about 18 polls.
                            do
                            {
                                Thread.Sleep(5000);
                                actWaitTime = DateTime.Now - waitStartTime;
                                aTime = aProcess.TotalProcessorTime;
                            } while ((aTime.TotalSeconds < estimatedCpuSecNeeded) && (actWaitTime.TotalMinutes < waitForAls.TotalMinutes));

                            string message2 = String.Format("        ... Agilent License Service processing wait complete after {0} minutes.{1}",
                                actWaitTime.TotalMinutes.ToString("0.0"),
                                Environment.NewLine);
                            WriteLineToLogFile(message2);
                            ReportStatusDetail(message2);

                            // Don't need to do the sleep at the end!
                            if (waitForCheckToSettle)
                            {
                                // A completed CPU-time wait cancels the plain sleep that a failed
                                // service-status check had requested.
                                waitForCheckToSettle = false;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while reading the process or its CPU time switches to the plain
                    // sleep below.
                    ReportStatusDetail(String.Format("Info: {0} checking ALS process time: '{1}', will use simple Sleep() instead", ex.GetType().Name, ex.Message));
                    ReportStatusDetail(Environment.NewLine);
                    // in this case we'll use straight sleep instead
                    waitForCheckToSettle = true;
                }

                // The service doesn't reliably report that it has finished processing - so do this:
                // While in Running state, ALS sometimes takes longer to reply to the software.
                // This is not a guarentee that the server has finished committing licenses from
                // a PIA - check against the looping until the service isn't in running mode,
                // then let it run for a while more.   
                if (waitForCheckToSettle)
                {
                    // The plain sleep is measured from timeStart, so time spent in earlier phases
                    // counts against it. With a 90 s budget and 30 s already spent, it sleeps
                    // about 60 s more, in 5 s steps.
                    TimeSpan timeTaken = (DateTime.Now - timeStart);
                    string message1 = String.Format("Giving Agilent License Service another {0} minutes to process license status ...", waitForAls.TotalMinutes.ToString("0.0"));
                    WriteLineToLogFile(message1);
                    ReportStatusDetail(message1);

                    // only wait a maximum amount
                    do
                    {
                        Thread.Sleep(5000);
                        timeTaken = (DateTime.Now - timeStart);
                    } while (timeTaken.TotalMinutes < waitForAls.TotalMinutes);

                    string message2 = "        ... Agilent License Service processing wait complete." + Environment.NewLine;
                    WriteLineToLogFile(message2);
                    ReportStatusDetail(message2);
                }
            }
            else
            {
                // When running with a 'dongled environment' we use the PHX server, not the installed file
                // so we don't wait for the ALS and don't use it to on a first install.  We only need this
                // for FPGA updating before people get their license(s).
                string message1 = "SecureStorage has not been initialized, ignoring Agilent License Service";
                WriteLineToLogFile(message1);
                ReportStatusDetail(message1);
            }

            return (0);
        }

        /// <summary>
        /// Estimates the number of licenses from the sizes of the *.lic files, then derives the
        /// running-state wait and the CPU budget that WaitForALS uses. A missing directory keeps
        /// the nominal 20. An existing but empty directory gives 0, which the clamps below raise to
        /// 10 s and 3 s.
        /// </summary>
        private void CalcDefaultAlsWaitTimes()
        {
            int licenseCount = 20;
            try
            {
                if (Directory.Exists(LicenseDirectory))
                {
                    DirectoryInfo di = new DirectoryInfo(LicenseDirectory);
                    licenseCount = 0;
                    FileInfo[] fiList = di.GetFiles("*.lic");
                    foreach(FileInfo fi in fiList)
                    {
                        // assume each license takes one entry in this file.
                        int count = (int)(fi.Length / 212);
                        if (count < 1)
                        {
                            count = 1;
                        }

                        licenseCount += count;
                    }
                }
            }
            catch (Exception ex)
            {
                ReportStatusDetail(String.Format("Info: {0} checking number of licenses: '{1}', will assume nominal number instead", ex.GetType().Name, ex.Message));
                ReportStatusDetail(Environment.NewLine);
            }

            // Allows half a second per license, clamped to the range 10 to 90 s. For example, 20
            // licenses give 10 s, 100 give 50 s and 300 give 90 s.
            m_waitForAlsRunningSec = (int)(licenseCount * 0.5);
            if (m_waitForAlsRunningSec < 10)
            {
                m_waitForAlsRunningSec = 10;
            }
            if (m_waitForAlsRunningSec > 90)
            {
                m_waitForAlsRunningSec = 90;
            }

            // CPU budget is 0.15 s per licence, at least 3 s. For example, 20 licences give
            // 3.0 s, 40 licences give 6.0 s, and 100 licences give 15.0 s.
            m_waitForAlsCpuSec = licenseCount * 0.15;
            if (m_waitForAlsCpuSec < 3)
            {
                m_waitForAlsCpuSec = 3;
            }

            // Simulation divides both budgets by ten, truncating the integer seconds. For example,
            // 50 s becomes 5 s, 15 s becomes 1 s, and 7.5 CPU seconds become 0.75.
            if (m_configInfo.SimulateUpdate)
            {
                m_waitForAlsRunningSec /= 10;
                m_waitForAlsCpuSec /= 10;
            }

            ReportStatusDetail(String.Format("{0} licenses found, setting ALS wait times as {1} elapsed seconds and {2} CPU seconds",
                licenseCount, m_waitForAlsRunningSec, m_waitForAlsCpuSec.ToString("0.0")));
        }

        /// <summary>
        /// Converts m_waitForAlsMinutes to a TimeSpan. The value defaults to 10, is set by -als,
        /// and becomes 0.1 under simulation. The hour loop subtracts from the field itself, so the
        /// field keeps only the remainder; WaitForALS calls this once per run.
        /// </summary>
        private TimeSpan CalcAlsTimeout()
        {
            if (m_configInfo.SimulateUpdate)
            {
                m_waitForAlsMinutes = 0.1;
            }
            int hours = 0;
            int minutes = 10;
            int seconds = 0;

            // bump hours till minutes are in nominal range
            while (m_waitForAlsMinutes > 60)
            {
                // For example, 150 minutes becomes 2 hours with 30 minutes left. Exactly 60 stays
                // as 60 minutes, which the TimeSpan constructor accepts.
                hours++;
                m_waitForAlsMinutes -= 60;
            }

            // bump (floor) to an integer minutes and set the seconds accordingly
            minutes = (int)(Math.Floor(m_waitForAlsMinutes));
            // Fractional minutes become whole seconds, truncated. For example, 0.1 minute gives 6
            // s and 2.75 minutes gives 2 minutes 45 seconds.
            seconds = (int)((m_waitForAlsMinutes - minutes) * 60);
            // create the timespan
            TimeSpan timeout = new TimeSpan(hours, minutes, seconds);

            return timeout;
        }

        /// <summary>
        /// Builds text such as "1 hour, 15 minutes, 30 seconds", leaving out zero parts and adding
        /// a plural "s" to counts above one. A span under one second gives an empty string.
        /// </summary>
        private string FormatTimeSpan(TimeSpan timespan)
        {
            StringBuilder sb = new StringBuilder();

            // Hours - if any.
            if (timespan.TotalHours >= 1)
            {
                // Hours come from TotalHours, so days fold into hours: 1 day 2 hours prints as "26
                // hours". Minutes and seconds use the component values.
                int hours = (int)(Math.Floor(timespan.TotalHours));
                sb.Append(hours);
                sb.Append(" hour");
                if (hours > 1)
                {
                    sb.Append("s");
                }
            }

            // Minutes - if any.
            if (timespan.Minutes >= 1)
            {
                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }
                sb.Append(timespan.Minutes);
                sb.Append(" minute");
                if (timespan.Minutes > 1)
                {
                    sb.Append("s");
                }
            }

            // Seconds - if any.
            if (timespan.Seconds >= 1)
            {
                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }
                sb.Append(timespan.Seconds);
                sb.Append(" second");
                if (timespan.Seconds > 1)
                {
                    sb.Append("s");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Registers the handler as the ILicenseHandler service before initializing hardware
        /// licenses. The field is assigned before initialization, so if InitializeHardwareLicenses
        /// throws, the method returns -1 while _licenseHandler still refers to the new handler.
        /// GetLicenseServiceBasedHwConfiguration tests the field, not this return value.
        /// </summary>
        private int CreateLicenseHandler()
        {
            _licenseHandler = null;
            try
            {
                _licenseHandler = new LicenseHandler();
                InstrumentServiceProvider.AddService<ILicenseHandler>(_licenseHandler);
                _licenseHandler.InitializeHardwareLicenses();           // get config options preset the same way they would in instrument
            }
            catch (Exception e)
            {
                ReportException("CreateLicenseHandler", "Instantiating LicenseHandler, proceeding without license info", e);
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Turns the non-option arguments into m_configInfo.FpgaFileIndex. The first argument must
        /// be -d with one directory or -f with a list of files; anything else leaves the index
        /// null. Returns 0 on success, or when -q was given even with no usable files, and -1
        /// otherwise, after logging and usually printing usage.
        /// </summary>
        private int CreatingUpdateFilesIndex(string[] args)
        {
            m_configInfo.FpgaFileIndex = null;    // just in case
            if (null == args)
            {
                // no files specified are ok if the user requested a configuration query.
                if (m_configInfo.QueryOnly)
                {
                    return 0;
                }

                WriteLineToLogFile("Error - ParseUpdateFiles: Update files not specified. See usage.");
                MessageLogger.Instance.PublishData("ParseUpdateFiles: Update files not specified. See usage." + Update.LogFileRef, EventLogEntryType.Error);
                ReportStatusDetail("Update files not specified. See usage below.");
                ShowUsage();
                return -1;
            }

            // Only args[0] selects the mode. After -d, only args[1] is used and any further
            // arguments are ignored.
            if (args[0] == "-d")
            {
                if (args.Length < 2)
                {
                    WriteLineToLogFile("Error - ParseUpdateFiles: Directory not specified. See usage.");
                    MessageLogger.Instance.PublishData("ParseUpdateFiles: Directory not specified. See usage." + Update.LogFileRef, EventLogEntryType.Error);
                    ReportStatusDetail("Directory not specified. See usage below.");
                    ShowUsage();
                    return -1;
                }

                string fpgaFileDirectory = args[1];
                // "." means the current working directory. Any other path must exist, and every
                // path is made absolute before indexing.
                if (fpgaFileDirectory == ".")
                {
                    fpgaFileDirectory = Directory.GetCurrentDirectory();
                }
                else
                {
                    bool catalogDir = Directory.Exists(fpgaFileDirectory);
                    if (!catalogDir)
                    {
                        WriteLineToLogFile("Error - ParseUpdateFiles: Directory " + args[1] + " does not exist.");
                        MessageLogger.Instance.PublishData("ParseUpdateFiles: Directory " + args[1] + " does not exist." + Update.LogFileRef, EventLogEntryType.Error);
                        ReportStatusDetail("Directory " + args[1] + " does not exist.");
                        return -1;
                    }
                }

                fpgaFileDirectory = Path.GetFullPath(fpgaFileDirectory);
                m_configInfo.FpgaFileIndex = new FpgaFileIndex(fpgaFileDirectory, (IStatusReporter)this);
            }
            else if (args[0] == "-f")
            {
                if (args.Length < 2)
                {
                    WriteLineToLogFile("Error - ParseUpdateFiles: File(s) not specified. See usage.");
                    MessageLogger.Instance.PublishData("ParseUpdateFiles: File(s) not specified. See usage." + Update.LogFileRef, EventLogEntryType.Error);
                    ReportStatusDetail("File(s) not specified. See usage below.");
                    ShowUsage();
                    return -1;
                }

                // build filename list from argument list
                List<string> fpgaFileNames = new List<string>();
                // Every argument after -f is treated as a file name. Missing files, and files that
                // do not end exactly in .xsvf or .bit, are reported and skipped rather than
                // failing the call. The suffix test is case-sensitive, so "-f a.bit b.BIT" indexes
                // only a.bit.
                string[] fpgaFiles = new string[args.Length - 1];
                for (int i = 0; i < fpgaFiles.Length; i++)
                {
                    fpgaFiles[i] = args[i + 1];
                    if (!File.Exists(fpgaFiles[i]))
                    {
                        WriteLineToLogFile("Error - ParseUpdateFiles: File " + fpgaFiles[i] + " does not exist.");
                        MessageLogger.Instance.PublishData("ParseUpdateFiles: File " + fpgaFiles[i] + " does not exist." + Update.LogFileRef, EventLogEntryType.Error);
                        ReportStatusDetail("File " + fpgaFiles[i] + " does not exist.");
                        continue;
                    }
                    if (!(fpgaFiles[i].EndsWith(".xsvf") || fpgaFiles[i].EndsWith(".bit")))
                    {
                        WriteLineToLogFile("Error - ParseUpdateFiles: File " + fpgaFiles[i] + " does not have correct format.");
                        MessageLogger.Instance.PublishData("ParseUpdateFiles: File " + fpgaFiles[i] + " does not have correct format." + Update.LogFileRef, EventLogEntryType.Error);
                        ReportStatusDetail("File " + fpgaFiles[i] + " does not have correct format.");
                        continue;
                    }
                    fpgaFileNames.Add(fpgaFiles[i]);
                }

                // create the fpga files index
                m_configInfo.FpgaFileIndex = new FpgaFileIndex(fpgaFileNames, (IStatusReporter)this);
            }

            // An index with no entries, such as a directory with no recognised FPGA files, is a
            // failure unless -q was given.
            if ((null == m_configInfo.FpgaFileIndex) || (m_configInfo.FpgaFileIndex.FpgaIndex.Count < 1))
            {
                // no files specified are ok if the user requested a configuration query.
                if (m_configInfo.QueryOnly)
                {
                    return 0;
                }

                WriteLineToLogFile("Error - ParseUpdateFiles: No valid FPGA files found.");
                MessageLogger.Instance.PublishData("ParseUpdateFiles: No valid FPGA files found." + Update.LogFileRef, EventLogEntryType.Error);
                ReportStatusDetail("No valid FPGA files found. See usage below.");
                ShowUsage();
                return -1;
            }

            // successfully created an fpga files index
            return 0;
        }

        private List<HWAssembly> CreateDefaultHwAssemblies(FpgaFileIndex fpgaFileIndex)
        {
            List<HWAssembly> assemblies = new List<HWAssembly>();
            foreach (FpgaIndexEntry entry in fpgaFileIndex.FpgaIndex)
            {
                HWAssembly assembly = new HWAssembly();
                assembly._index = assemblies.Count;
                assembly._filename = string.Empty;
                assembly._targetDescription = entry.AssemblyName;
                assembly._targetHWIdRev = entry.HardwareId;
                assembly._targetRevision = "0.0.0.0";
                assembly._targetSpecifier = "ParseOnlySim";
                assemblies.Add(assembly);
            }

            return assemblies;
        }

        /// <summary>
        /// For each hardware assembly, picks the best index entry and records its file and revision
        /// on the assembly. It adds the pair to fpgaAssemblyEntryList and reports UpdateRequested
        /// or ReversionRequested. Assemblies without a file are reported as FileNotFound and
        /// summarised in one event-log entry. Returns 0 if at least one assembly got a file,
        /// otherwise -1.
        /// </summary>
        int IUpdateFPGAUtils.MatchAssemblyToFpgaBitFile(FpgaFileIndex fpgaFileIndex, List<HWAssembly> hwAssemblies, FpgaAssemblyEntryList fpgaAssemblyEntryList, FpgaCapability desiredFpgaCapabilities)
        {
            StringBuilder missingFileAssemblies = new StringBuilder();
            int missingFileAssemblyCount = 0;
            int indexOut = -1;
            foreach (HWAssembly assembly in hwAssemblies)
            {
                bool fileFound = false;
                FpgaCapabilitiesMatchEnum fpgaCapabilitiesMatch = FpgaCapabilitiesMatchEnum.NoMatch;
                FpgaIndexEntry foundEntry = null;

                // A null result means the index has nothing for this assembly. That case falls
                // through to the FileNotFound report below.
                SortedSet<FpgaIndexEntry> entries = fpgaFileIndex.GetEntries(assembly);

                // Match assembly against indexed list of fpga files
                if (null != entries)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("FPGA entries considered when picking {0} capabilities match for {1}:", desiredFpgaCapabilities, assembly.ToString());
                    sb.AppendLine();
                    int assemblyMatchEntryCount = 0;
                    foreach (FpgaIndexEntry entry in entries)
                    {
                        if (entry.CompareTo(assembly) == 0)     // note sorted dictionary is insensitive to rev string at this point
                        {
                            fileFound = true;
                            sb.AppendFormat("    {0}", entry.ToString());
                            sb.AppendLine();
                            assemblyMatchEntryCount++;
                            // Best is AIO, open option next best.  ODC will be best of the rest if
                            // there's, but as the index is sorted so should the list itself, and we
                            // should go with them in the order we get them.
                            // However, we will skip past the rest of the listed entries if we find an
                            // exact match (match desired, supports all existant options).
                            fpgaCapabilitiesMatch = KeepBestMatch(desiredFpgaCapabilities, entry, fpgaCapabilitiesMatch, ref foundEntry);
                            if (fpgaCapabilitiesMatch == FpgaCapabilitiesMatchEnum.ExactMatch)
                            {
                                break;              // exact match for this assembly
                            }
                        }
                    }

                    // The list of considered entries is reported only when there was a real
                    // choice, that is, two or more matching entries.
                    if (assemblyMatchEntryCount > 1)
                    {
                        sb.AppendFormat("  => Selected best capabilities match ({0}): {1}",
                            FpgaIndexEntry.EnumDescription(fpgaCapabilitiesMatch), foundEntry.ToString());
                        sb.AppendLine();
                        ((IStatusReporter)this).ReportStatusDetail(sb.ToString());
                    }
                }

                // Update infrastructure with new FPGA file information
                if (null != foundEntry)
                {
                    // indexOut only ever changes from -1 to 0, so one matched assembly makes the
                    // whole call succeed.
                    indexOut = 0;                   // we found one, and added to list
                    // Add file information to the hwAssemblies data
                    fileFound = true;               // found corresponding file
                    assembly._targetRevInFile = foundEntry.Revision;
                    assembly._filename = foundEntry.FullFilename;
                    // add the record to the update list
                    fpgaAssemblyEntryList.AddFpgaAssemblyEntry(assembly, foundEntry);
                    FpgaUpdateStatusEnum status = assembly._targetRevision.Equals(foundEntry.Revision) ? FpgaUpdateStatusEnum.ReversionRequested
                        : FpgaUpdateStatusEnum.UpdateRequested;
                    ((IStatusReporter)this).ReportFpgaStatus(assembly, status);
                }  // if (null != foundEntry)

                // If we've exhausted the list at this point, then we know we don't find an exact (capabilities preferrable over revision),
                // perhaps not a "good enough" match (identical capabilities in file, but not preferred that xSA gets), and
                // no match (e.g. no immediate compatibility where the file capabilities mightn't even be valid).
                // If needed, we can print out the best-found example now.
                if (!fileFound || string.IsNullOrEmpty(assembly._filename) || string.IsNullOrEmpty(assembly._targetRevInFile))
                {
                    ((IStatusReporter)this).ReportFpgaStatus(assembly, FpgaUpdateStatusEnum.FileNotFound);
                    // Also counts a match whose entry has an empty file name or revision as
                    // missing, even though a match was found.
                    missingFileAssemblyCount++;
                    missingFileAssemblies.AppendFormat("    {0} - {1}", assembly._targetHWIdRev, assembly._targetDescription);
                    missingFileAssemblies.AppendLine();
                    string errMessage = string.Format("No corresponding file was found for assembly {0} - {1}",
                        assembly._targetHWIdRev, assembly._targetDescription);
                    WriteLineToLogFile("Info: " + errMessage);
                    ReportStatusDetail(errMessage);
                }  // if (!fileFound)
            }  // foreach (HWAssembly assembly in hwAssemblies)

            // One combined event-log entry for all missing files, worded "assembly" or
            // "assemblies" depending on the count.
            if (missingFileAssemblyCount > 0)
            {
                string toLog = string.Format("MatchAssemblyToFile: No corresponding file was found for assembl{0}: ",
                    (missingFileAssemblyCount > 1 ? "ies" : "y"))
                    + Environment.NewLine + missingFileAssemblies.ToString() + Environment.NewLine + Update.LogFileRef;
                MessageLogger.Instance.PublishData(toLog, EventLogEntryType.Information);
            }

            // This reports only entries in update list as well as any paired-but-off-target entries (perhaps with identical hwIdRev).
            fpgaAssemblyEntryList.ReportListContent();

            // Check for entries in the index that we don't have corresponding hw targets.
            ReportUnmatchedIndexEntries(fpgaFileIndex, hwAssemblies);

            return indexOut;
        }

        /// <summary>
        /// The first matching entry is always kept, whatever its score. A later entry replaces it
        /// only if its CompareCapabilities result is strictly greater than the best so far, so ties
        /// keep the earlier entry in index order. For example, scores NoMatch then ExactMatch
        /// select the second entry. The returned best score is fed back in as priorMatch.
        /// </summary>
        private FpgaCapabilitiesMatchEnum KeepBestMatch(FpgaCapability desiredFpgaCapabilities, FpgaIndexEntry entry, FpgaCapabilitiesMatchEnum priorMatch,
            ref FpgaIndexEntry foundEntry)
        {

            FpgaCapabilitiesMatchEnum fpgaCapabilitiesMatch = FpgaCapabilitiesMatchEnum.NoMatch;

            if (null == foundEntry)
            {
                foundEntry = entry;               // first found entry is initial best foundEntry
                fpgaCapabilitiesMatch = entry.CompareCapabilities(desiredFpgaCapabilities);
                return fpgaCapabilitiesMatch;
            }

            fpgaCapabilitiesMatch = entry.CompareCapabilities(desiredFpgaCapabilities);
            if (fpgaCapabilitiesMatch > priorMatch)     // turns out better than previous
            {
                foundEntry = entry;
            }
            else
            {
                fpgaCapabilitiesMatch = priorMatch;     // keep the best match found so far
            }

            return fpgaCapabilitiesMatch;
        }

        /// <summary>
        /// Lists index entries that no hardware assembly matched, using the same CompareTo test as
        /// the matcher. Every entry is compared with every assembly.
        /// </summary>
        private void ReportUnmatchedIndexEntries(FpgaFileIndex fpgaFileIndex, List<HWAssembly> hwAssemblies)
        {
            StringBuilder unmatched = new StringBuilder();
            foreach (FpgaIndexEntry entry in fpgaFileIndex.FpgaIndex)
            {
                bool entryFound = false;
                foreach (HWAssembly assembly in hwAssemblies)
                {
                    if (entry.CompareTo(assembly) == 0)
                    {
                        entryFound = true;
                        break;
                    }
                }

                if (!entryFound)
                {
                    unmatched.AppendLine("   " + entry.Filename);
                    WriteLineToLogFile("Info: No corresponding assembly was found for file " + entry.Filename);
                    ReportStatusDetail("No corresponding assembly was found for file " + entry.Filename);
                }
            }

            if (unmatched.Length > 0)
            {
                string toLog = "MatchAssemblyToFile: No corresponding assembly was found for file(s): " + Environment.NewLine + unmatched.ToString()
                    + Environment.NewLine + Update.LogFileRef;
                MessageLogger.Instance.PublishData(toLog, EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// Parses the options, then runs the update on a worker task while this thread runs the
        /// status form's message loop. Returns the worker's result, or -1 for help, a usage error
        /// or an exception. Arguments that are not recognised options are kept, in order, as file
        /// arguments.
        /// </summary>
        public int ProcessCommand(string[] args)
        {
            // in the phx and legacy case, we change the logFile to point to a unique name.
            string modelName = ((IxSAHostID)Agilent.Sa.SystemBase.xSAConfiguration.Instance).ModelName;
            // The rename must come before any logging, because the log file is opened from
            // m_logFileName on first write. For RSA the path becomes
            // C:\Temp\RSA_UpdateFpgaLog.txt. PXA models named in the two excluded model strings
            // keep the default name.
            if (((PhysicsImplementationEnum.RSA == _physicsImpl) || 
                 ((PhysicsImplementationEnum.PXA == _physicsImpl) && 
                  ((!modelName.Equals("EXM")) && (!modelName.Equals("EXF"))))))
            {
                m_logFileName = Path.Combine(Path.GetDirectoryName(m_logFileName), String.Join("_", _physicsImpl.ToString(), (Path.GetFileName(m_logFileName))));
                // LogFileRef is static, so from here on every event-log message points at the
                // renamed file.
                LogFileRef = Environment.NewLine + Environment.NewLine + "Details are also in the log file " + m_logFileName + ".";
            }

            int retVal = 0;

            try
            {
                int numArgs = args.Length;

                // Debug options were already removed by Main, so "-debug" alone also ends up here
                // and only prints usage.
                if (numArgs <= 0)
                {
                    ShowUsage();
                    return -1;
                }

                // Options may appear anywhere. Everything not recognised is kept in order, so "-f
                // a.bit -rb b.bit" yields the file arguments "-f a.bit b.bit".
                List<string> otherArgs = new List<string>();
                for (int i = 0; i < numArgs; ++i)
                {
                    if ((args[i] == "-h") || (args[i] == "/h") || (args[i] == "-?"))
                    {
                        ShowUsage();
                        return -1;
                    }
                    if (args[i] == "-rb")
                    {
                        if (m_rebootOnChangeRequested)
                        {
                            WriteLineToLogFile("Option -rb and option -rboc are mutually exclusive.");
                            MessageLogger.Instance.PublishData("Option -rb and option -rboc are mutually exclusive." + Update.LogFileRef, EventLogEntryType.Error);
                            ReportStatusDetail("Option -rb and option -rboc are mutually exclusive.");
                            ShowUsage();
                            return -1;
                        }

                        // On RSA and PXA, a plain -rb is stored as reboot-on-change, so Dispose
                        // reboots or shuts down only when an FPGA was actually updated.
                        if ((PhysicsImplementationEnum.RSA == _physicsImpl) || (PhysicsImplementationEnum.PXA == _physicsImpl))
                        {
                            m_rebootOnChangeRequested = true;
                        }
                        else
                        {
                            m_rebootRequested = true;
                        }
                        continue;
                    }
                    // -rboc is refused when -rb was seen earlier and stored as a plain reboot. -rb
                    // after -rboc is refused in the branch above.
                    if (args[i] == "-rboc")
                    {
                        m_rebootOnChangeRequested = true;
                        if (m_rebootRequested)
                        {
                            WriteLineToLogFile("Option -rb and option -rboc are mutually exclusive.");
                            MessageLogger.Instance.PublishData("Option -rb and option -rboc are mutually exclusive." + Update.LogFileRef, EventLogEntryType.Error);
                            ReportStatusDetail("Option -rb and option -rboc are mutually exclusive.");
                            ShowUsage();
                            return -1;
                        }

                        continue;
                    }
                    if (args[i] == "-rs")
                    {
                        m_restartRequested = true;
                        continue;
                    }
                    if (args[i] == "-q")
                    {
                        m_configInfo.QueryOnly = true;
                        continue;
                    }
                    if (args[i] == "-w")
                    {
                        m_waitForEepromWrite = true;
                        continue;
                    }
                    if (args[i] == "-F")
                    {
                        m_configInfo.ForcedUpdate = true;
                        continue;
                    }
                    if (args[i] == "-p")
                    {
                        m_pauseOnExit = true;
                        continue;
                    }
                    if (args[i] == "-simulate")
                    {
                        m_configInfo.SimulateUpdate = true;
                        continue;
                    }
                    if (args[i] == "-ponly")
                    {
                        m_parseOnly = true;
                        m_pauseOnExit = true;
                        continue;
                    }
                    if (args[i] == "-pv")
                    {
                        // The level may be a digit from 0 to 4, or a word prefix such as err,
                        // warn, info or verb, compared case-insensitively. A following word that
                        // does not start with "-" is consumed even when it names no level, leaving
                        // the level unchanged.
                        int i2 = i + 1;
                        if ((args.Length > i2) && (!args[i2].StartsWith("-")))
                        {
                            if ((args[i2] == "0") || (args[i2].ToLower() == "off"))
                            {
                                FpgaFileIndex.ParseLogSwitch.Level = TraceLevel.Off;
                            }
                            else if ((args[i2] == "1") || (args[i2].ToLower().StartsWith("err")))
                            {
                                FpgaFileIndex.ParseLogSwitch.Level = TraceLevel.Error;
                            }
                            else if ((args[i2] == "2") || (args[i2].ToLower().StartsWith("warn")))
                            {
                                FpgaFileIndex.ParseLogSwitch.Level = TraceLevel.Warning;
                            }
                            else if ((args[i2] == "3") || (args[i2].ToLower().StartsWith("info")))
                            {
                                FpgaFileIndex.ParseLogSwitch.Level = TraceLevel.Info;
                            }
                            else if ((args[i2] == "4") || (args[i2].ToLower().StartsWith("verb")))
                            {
                                FpgaFileIndex.ParseLogSwitch.Level = TraceLevel.Verbose;
                            }
                            i = i2;
                        }

                        continue;
                    }
                    if (args[i] == "-als")
                    {
                        // The minutes value is parsed with the invariant culture and consumed only
                        // if it parses. Otherwise it stays and is treated as a file argument.
                        // Parsed values below 0.01 are raised to 0.01.
                        int i2 = i + 1;
                        if ((args.Length > i2) && (!args[i2].StartsWith("-")))
                        {
                            double newTimeout = 0;
                            if (Double.TryParse(args[i2], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out newTimeout))
                            {
                                if (newTimeout < 0.01)
                                {
                                    newTimeout = 0.01;          // 0.6 seconds seems to be the total minimum time wait.
                                }
                                m_waitForAlsMinutes = newTimeout;
                                i = i2;
                            }
                        }

                        continue;
                    }
                    if (args[i] == "-flagfile")
                    {
                        m_flagFile = true;
                        continue;
                    }

                    otherArgs.Add(args[i]);
                }

                // fileargs stays null when nothing remains. CreatingUpdateFilesIndex accepts that
                // only with -q.
                string[] fileargs = null;
                if (otherArgs.Count > 0)
                {
                    fileargs = new string[otherArgs.Count];
                    for (int i = 0; i < otherArgs.Count; i++)
                    {
                        fileargs[i] = otherArgs[i];
                    }
                }

                // Issue the 'main' action off in a task
                m_waitForStatusCreation.Reset();
                // The task starts before the form exists and blocks in PerformUpdateAction until
                // the form's Shown event. The order Reset, StartNew, then Application.Run must be
                // kept.
                Task<int> performUpdateAction = Task<int>.Factory.StartNew(() => PerformUpdateTask(fileargs));

                // Pre-create the status form while the 'main' action starts off.
                try
                {
                    m_statusForm = new UpdateStatusForm();
                    m_statusForm.Shown += this.OnStatusForm_Shown;
                    // Blocks until the form's message loop ends. That happens when the worker's
                    // CloseStatusForm calls ExitStatusForm.
                    Application.Run(m_statusForm);
                }
                catch (Exception e)
                {
                    // If the form cannot be created or run, the gate is opened so the worker does
                    // not wait forever. The worker then runs with no form, and summary messages
                    // are dropped.
                    m_waitForStatusCreation.Set();
                    ReportException("ProcessCommand", "Uncaught exception while showing status form", e);
                }

                // Get Return value from the action (blocking calls done inside or if we
                // didn't manage to automatically close the status form, leave it up.
                try
                {
                    // Result blocks until the task ends. It wraps any task exception in an
                    // AggregateException, which ReportException flattens.
                    retVal = performUpdateAction.Result;
                }
                catch (Exception e)
                {
                    ReportException("ProcessCommand", "Uncaught execption from PerformUpdateAction", e);
                    return -1;
                }
            }
            catch (Exception e)
            {
                ReportException("ProcessCommand", "Uncaught exception", e);
                return -1;
            }

            return retVal;
        }

        /// <summary>
        /// Runs on the UI thread once the form is first displayed, and lets the worker start.
        /// </summary>
        private void OnStatusForm_Shown(object sender, EventArgs e)
        {
            m_waitForStatusCreation.Set();
        }

        /// <summary>
        /// Entry point of the worker task. It converts any exception into -1 and always closes the
        /// status form in finally, which ends Application.Run in ProcessCommand.
        /// </summary>
        private int PerformUpdateTask(string[] fileargs)
        {
            int result = 0;
            try
            {
                result = PerformUpdateAction(fileargs);
            }
            catch (Exception e)
            {
                ReportException("PerformUpdateTask", "Uncaught exception in PerformUpdateAction", e);
                result = -1;
            }
            finally
            {
                CloseStatusForm();
            }
            return result;
        }

        /// <summary>
        /// First indexes the files, then takes either the parse-only path or the full update. The
        /// full update stops the analyzer, optionally waits for the EEPROM writer, reads license
        /// options except on RSA or PXA, and updates each enabled configuration. It then logs
        /// cumulative statistics, saves configuration changes and manages the flag file. Returns
        /// the sum of the per-configuration results, so two configurations returning -1 each give
        /// -2.
        /// </summary>
        private int PerformUpdateAction(string[] fileargs)
        {
            // make sure form is available before handling the task.
            m_waitForStatusCreation.WaitOne();
            if (CreatingUpdateFilesIndex(fileargs) != 0)
            {
                return -1;
            }

            // Skip most events on the -ponly option
            if (m_parseOnly)
            {
                ReportStatusSummary(UpdateCustomerText.StatusCheckNewFPGA);
                // -ponly matches the index against synthetic assemblies built from the index and
                // returns 0. It touches no hardware, licenses or analyzer process; the full parse
                // log is then shown on the form.
                List<HWAssembly> hwAssemblies = CreateDefaultHwAssemblies(m_configInfo.FpgaFileIndex);
                FpgaAssemblyEntryList fpgaAssemblyEntryList = new FpgaAssemblyEntryList((IStatusReporter)this);
                (this as IUpdateFPGAUtils).MatchAssemblyToFpgaBitFile(m_configInfo.FpgaFileIndex, hwAssemblies, fpgaAssemblyEntryList, m_configInfo.DesiredFpgaCapabilities);

                // move full parse logging over to the status form
                if (m_statusForm != null)
                {
                    m_statusForm.ShowLogOutput("FPGA Index Parse Log");
                    m_statusForm.LogOutputWindow.AddLogEntries(FpgaFileIndex.ParseLog);
                }

                return 0;
            }

            // Skip reboot-required events while waiting for transient messages to complete
            ReportStatusSummary(UpdateCustomerText.StatusCheckingEnvironment);
            if (ProcessControl.IsProcessRunning("Agilent.SA.xSA.exe"))
            {
                ReportStatusDetail("Terminating Signal Analyzer.");
                ReportStatusDetail("Waiting for termiation to complete before starting FPGA update.");
                // Constructing TermXsa(true) is the whole action; the object is not used
                // afterwards.
                TermXsa x = new TermXsa(true);
            }

            if (m_waitForEepromWrite)
            {
                WriteLineToLogFile("Waiting 2 minutes for FrontPanelEepromWrite to start and finish.");
                ReportStatusDetail("Waiting 2 minutes for FrontPanelEepromWrite to start and finish.");
                // A fixed two-minute sleep gives the EEPROM writer time to start. After that the
                // loop polls every 5 s until the writer is gone, with no upper limit.
                Thread.Sleep(120000);
                while (ProcessControl.IsProcessRunning("FrontPanelEepromWrite.exe"))
                {
                    WriteLineToLogFile("Waiting 5 seconds for FrontPanelEepromWrite to finish.");
                    ReportStatusDetail("Waiting 5 seconds for FrontPanelEepromWrite to finish.");
                    Thread.Sleep(5 * 1000);
                }
            }

            if (PhysicsImplementationEnum.RSA != _physicsImpl && PhysicsImplementationEnum.PXA != _physicsImpl)
            {
                // Skip license service reference for the RSA platform
                ReportStatusSummary(UpdateCustomerText.StatusInitializingLicenses);
                // A nonzero result aborts with -1. GetLicenseServiceBasedHwConfiguration returns
                // the result of WaitForALS, which is 0 on every path.
                if (GetLicenseServiceBasedHwConfiguration() != 0)
                {
                    return -1;
                }
            }

            // perform updating FPGA for all enabled process instances. 
            int retVal = 0;
            IxSAConfiguration config = xSAConfiguration.Instance;
            // Each configuration gets a new updater, disposed before the next is created. The
            // statistics in SubInstrumentUpdate.m_statsData are static, so they accumulate across
            // configurations and feed the summaries below.
            foreach (string procConfigName in config.GetEnabledConfigurationNames(_physicsImpl))
            {
                int singleRetVal = 0;
                _subInstUpdate = CreateSubInstUpdate(procConfigName, _physicsImpl);
                singleRetVal = _subInstUpdate.DoUpdate();
                if (singleRetVal != 0)
                {
                    WriteLineToLogFile(procConfigName + " subInstrument updating FPGA error.");
                }
                retVal += singleRetVal;

                bool isMultiSubInstUpdate = _subInstUpdate is MultiSubInstrumentUpdate;
                _subInstUpdate.Dispose();
                _subInstUpdate = null;

                if (isMultiSubInstUpdate)
                {
                    break;                           // we only need to update FPGA once, called inside MultiSubInstUpdate.
                }
            }

            // The cumulative updated size is divided by 1024 using integer division. Time is shown
            // in minutes with one decimal, followed by the advice from GetRebootMsg.
            string msg = string.Format(UpdateCustomerText.StatusCummulativeStatsFormat, SubInstrumentUpdate.m_statsData._cummulativeUpdatedFpgaSize / 1024, SubInstrumentUpdate.m_statsData._cummulativeFpgaUpdateTime.TotalMinutes.ToString("0.0"), GetRebootMsg());
            WriteLineToLogFile(msg);
            ReportStatusDetail(msg);
            WriteLineToLogFile("Update result end.");

            IxSAConfigMaintenance maintenance = xSAConfiguration.MaintenanceInstance;
            // Writes the configuration file only if something during the run changed it. Main
            // cleared the dirty flag after selecting the default configuration, so that selection
            // alone is not written.
            if (maintenance != null && maintenance.IsDirty)
            {
                maintenance.WriteConfigFile();
            }

            // write success file if flagfile option requested
            // no impact if user did not specify it.
            if (m_flagFile && (SubInstrumentUpdate.m_statsData._cummulativeUpdatedFpgaSize > 0) && (retVal == 0))
            {
                // Created only when -flagfile was given, some FPGA data was written and every
                // configuration returned 0. An existing file is left as it is.
                if (!File.Exists(m_flagFileName))
                {
                    try
                    {
                        File.Create(m_flagFileName).Dispose();
                    }
                    catch (Exception e)
                    {
                        string flagFileMsg = string.Format("Failed to create {0} with exception: {1}", m_flagFileName, e.ToString());
                        WriteLineToLogFile(flagFileMsg);
                        ReportStatusDetail(flagFileMsg);
                    }
                }
            }
            else if (m_flagFile)
            {
                // In every other -flagfile run, a leftover marker is removed, so the file reflects
                // only the latest run.
                if (File.Exists(m_flagFileName))
                {
                    try
                    {
                        File.Delete(m_flagFileName);
                    }
                    catch (Exception e)
                    {
                        string flagFileMsg = string.Format("Failed to delete {0} with exception: {1}", m_flagFileName, e.ToString());
                        WriteLineToLogFile(flagFileMsg);
                        ReportStatusDetail(flagFileMsg);
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// RSA uses MultiSubInstrumentUpdate, which covers all configurations in one pass, so the
        /// caller's loop stops after it. Every other implementation, including PXA, gets one
        /// SubInstrumentUpdate per configuration.
        /// </summary>
        private SubInstrumentUpdate CreateSubInstUpdate(string procConfigName, PhysicsImplementationEnum physicsImpl)
        {
            SubInstrumentUpdate subInstUpdate;
            
            if (PhysicsImplementationEnum.RSA != physicsImpl)
            {
                WriteLineToLogFile("start upgrading " + procConfigName + " ...");
                subInstUpdate = new SubInstrumentUpdate(procConfigName, m_configInfo, this);
            }
            else
            {
                WriteLineToLogFile("start upgrading process...");
                subInstUpdate = new MultiSubInstrumentUpdate(procConfigName, m_configInfo, this, physicsImpl);
            }
            
            return subInstUpdate;
        }

        /// <summary>
        /// Reads the PhysicsImpl child of the root element of InstalledConfig.xml in the
        /// executable's directory and parses it case-insensitively. Any failure yields null,
        /// including a missing file, malformed XML, or a missing node that throws on InnerText.
        /// Enum.TryParse also accepts numeric text such as "2".
        /// </summary>
        private PhysicsImplementationEnum? GetPhysicsImplFromFile()
        {
            bool success = false;

            string machiInfoFilePath = "InstalledConfig.xml";
            string physicsImplStr = String.Empty;
            string currentPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            PhysicsImplementationEnum physicsImpl = PhysicsImplementationEnum.Unknown;

            XmlDocument machinInfo = new XmlDocument();
            try
            {
                machinInfo.Load(Path.Combine(currentPath, machiInfoFilePath));
                XmlNode node = machinInfo.DocumentElement.SelectSingleNode("PhysicsImpl");
                success = Enum.TryParse(node.InnerText, true, out physicsImpl);
            }
            catch
            {
            }

            if (success)
            {
                return physicsImpl;
            }

            return null;
        }


        /// <summary>
        /// Called after an FPGA failure. It reports a do-not-reboot message and cancels every
        /// pending reboot, reboot-on-change and restart, so Dispose neither reboots nor relaunches.
        /// It also keeps the form open and shows an error popup.
        /// </summary>
        void IStatusReporter.ReportFailureActions(HWAssembly hwa)
        {
            string msg = string.Format(UpdateCustomerText.FailureDoNotRebootFormat, hwa._targetDescription, hwa._targetHWIdRev);
            ReportStatusSummary(msg);
            StringBuilder popupMessage = new StringBuilder();
            popupMessage.AppendLine(string.Format(UpdateCustomerText.FailureDoNotRebootFormat, hwa._targetDescription, hwa._targetHWIdRev));
            popupMessage.AppendLine();
            popupMessage.AppendLine(UpdateCustomerText.FailureCustExplanation1);
            popupMessage.AppendLine(UpdateCustomerText.FailureCustExplanation2);
            popupMessage.AppendLine(UpdateCustomerText.FailureCustExplanation3);
            popupMessage.AppendLine(UpdateCustomerText.FailureCustExplanation4);

            if (m_rebootRequested || m_restartRequested || m_rebootOnChangeRequested)
            {
                string cancelledRequests;
                // -rb together with -rs gives the combined text. -rb or -rboc alone gives the
                // reboot text, and -rs alone gives the restart text. -rboc together with -rs gets
                // only the reboot text.
                if (m_rebootRequested && m_restartRequested)
                {
                    cancelledRequests = UpdateCustomerText.FailureRebootRestartCancelled;
                }
                else if (m_rebootRequested || m_rebootOnChangeRequested)
                {
                    cancelledRequests = UpdateCustomerText.FailureRebootCancelled;
                }
                else
                {
                    cancelledRequests = UpdateCustomerText.FailureRestartCancelled;
                }

                // emit the cancellation message
                WriteLineToLogFile(cancelledRequests);
                ReportStatusSummary(cancelledRequests);

                m_restartRequested = false;
                m_rebootRequested = false;
                m_rebootOnChangeRequested = false;
                popupMessage.AppendLine();
                popupMessage.AppendLine(cancelledRequests);
            }

            popupMessage.AppendLine();
            popupMessage.AppendLine(UpdateCustomerText.FailureContactAgilent);
            ReportStatusSummary(UpdateCustomerText.FailureContactAgilent);

            // give a popup, waiting for user, as well as abort further reboot and restart
            // options (do not auto shutdown or restart - it could be in a bad state).
            if (null != m_statusForm)
            {
                // Pause-on-exit makes CloseStatusForm wait for the user, so the popup is not
                // closed when the worker finishes.
                m_pauseOnExit = true;
                m_statusForm.ShowErrorPopup(popupMessage.ToString());
            }
        }

        #endregion

        #region Exception Handling

        /// <summary>
        /// Builds the message, then the inner exception's message and stack, then the outer stack,
        /// and publishes them with the exception. Only the two global handlers registered in the
        /// constructor call it.
        /// </summary>
        private void HandleException(Exception ex)
        {
            if (ex != null)
            {
                StringBuilder sb = new StringBuilder(ex.Message);
                sb.Append(Environment.NewLine);
                if (ex.InnerException != null)
                {
                    sb.Append(ex.InnerException.Message);
                    sb.Append(Environment.NewLine);
                    sb.Append(ex.InnerException.StackTrace);
                    sb.Append(Environment.NewLine);
                }
                sb.Append(Environment.NewLine);
                sb.Append(ex.StackTrace);

               MessageLogger.Instance.PublishException(sb.ToString(), ex);
            }
        }

        private void UnHandledExceptionCatcher(object sender, ThreadExceptionEventArgs e)
        {
            Exception ex = e.Exception;
            HandleException(ex);
        }

        private void DomainUnhandledExceptionCatcher(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception)e.ExceptionObject;
            HandleException(ex);
        }

        #endregion

        #region Implementation of IDisposable

        /// <summary>
        /// All teardown happens in Dispose(true). Main calls this from its finally block.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Teardown runs in this order: the form summary and close (which read the final
        /// statistics), the license handler, any remaining updater, the log file, and then the
        /// reboot, shutdown or restart request. The log is closed before its access rule is changed
        /// and before a reboot can end the process. m_disposed is set at the end whether or not
        /// disposing is true.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    // shut down the management form
                    CloseStatusForm();

                    // shutdown the license handler
                    CloseLicenseHandler();

                    try
                    {
                        if (_subInstUpdate != null)
                        {
                            _subInstUpdate.Dispose();
                        }
                    }
                    finally
                    {
                        if (null != m_logFile)
                        {
                            m_logFile.Close();

                            // add full permission to all users for deleting temp log file
                            // to resolve event log "access denied error"
                            try
                            {
                                // Grants Everyone (the world SID) Modify on the log file so that
                                // other accounts can later delete or overwrite it. Failures are
                                // only written to the event log.
                                FileSecurity fileSec = File.GetAccessControl(m_logFileName);
                                SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                                fileSec.AddAccessRule(new FileSystemAccessRule(everyone, FileSystemRights.Modify, AccessControlType.Allow));
                                File.SetAccessControl(m_logFileName, fileSec);
                            }
                            catch (Exception ex)
                            {
                                MessageLogger.Instance.PublishData("Dispose: Exception - " + ex.Message, EventLogEntryType.Error);
                            }
                        }

                        // Always emit the status of the reboot request on exit, so long as a reboot
                        // request is active.
                        if (m_rebootRequested || m_rebootOnChangeRequested)
                        {
                            try
                            {
                                // On RSA or PXA with at least one FPGA updated, the machine powers
                                // off instead of rebooting: shutdownThisPc becomes false and is
                                // passed as Shutdown's rebootPC argument. didUpdate is always
                                // true, so applications are force-closed.
                                bool shutdownRequired = ((PhysicsImplementationEnum.RSA == _physicsImpl || PhysicsImplementationEnum.PXA == _physicsImpl)
                                                        && SubInstrumentUpdate.m_statsData._updatedCount > 0);
                                bool didUpdate = true;
                                bool shutdownThisPc = true;
                                if (shutdownRequired)
                                {
                                    shutdownThisPc = false;
                                }
                                // -rb always acts. -rboc acts only when at least one FPGA was
                                // updated. -rb given on RSA/PXA was turned into -rboc during option
                                // parsing.
                                if (!m_rebootOnChangeRequested || SubInstrumentUpdate.m_statsData._updatedCount > 0)
                                {
                                    Shutdown(didUpdate, shutdownThisPc);           // did an update and want shutdown
                                }
                            }
                            catch (Exception ex)
                            {
                                MessageLogger.Instance.PublishData("Dispose: Exception - " + ex.Message, EventLogEntryType.Error);
                            }
                        }
                        // Alternatively, see if an exit restart is requested.
                        else if (m_restartRequested)
                        {
                            // A restart is considered only when no reboot was requested. The
                            // launcher is looked for beside this executable, then in two fixed
                            // Program Files locations. It is started with the argument "s", and
                            // the code does not wait for it.
                            string launcher = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "LaunchXSA.exe");
                            if (!File.Exists(launcher))
                            {
                                launcher = Path.Combine(UserUtil.GetProgramFilesPath(), "Agilent", "SignalAnalysis\\Infrastructure", "LaunchXSA.exe");
                            }
                            // For FW3.0 products & onwards
                            if (!File.Exists(launcher))
                            {
                                launcher = Path.Combine(UserUtil.GetProgramFilesPath(), "Keysight", "SignalAnalysis\\Infrastructure", "LaunchXSA.exe");
                            }

                            if (File.Exists(launcher))
                            {
                                ProcessStartInfo pi = new ProcessStartInfo(launcher, "s");
                                Process launcherProcess = new Process();
                                launcherProcess.StartInfo = pi;
                                ReportStatusDetail("Restarting Signal Analyzer.");
                                try
                                {
                                    bool bStarted = launcherProcess.Start();
                                    if (!bStarted)
                                    {
                                        ReportStatusDetail("Could not start xSA.");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    MessageLogger.Instance.PublishData("Dispose: Exception - " + ex.Message, EventLogEntryType.Error);
                                }
                            }
                            else
                            {
                                MessageLogger.Instance.Publish("LaunchXSA not found at : " + launcher, EventLogEntryType.Error);
                            }
                        }

                        ReportStatusDetail("\nUpdateFPGA preparing to exit, Dispose() complete");
                    }
                }

            }
            m_disposed = true;
        }

        /// <summary>
        /// Writes the final no-change, updated and failed counts with the reboot advice, waits for
        /// the user if pause-on-exit is set, then exits the form. The field is nulled in finally.
        /// The worker calls this first and Dispose calls it again, so the second call does nothing.
        /// </summary>
        private void CloseStatusForm()
        {
            try
            {
                if (null != m_statusForm)
                {
                    string msg = string.Format(UpdateCustomerText.StatusFpgaUpdateSummaryFormat,
                        SubInstrumentUpdate.m_statsData._noChangeCount,
                        SubInstrumentUpdate.m_statsData._updatedCount,
                        SubInstrumentUpdate.m_statsData._failedCount,
                        GetRebootMsg());
                    WriteLineToLogFile(msg);
                    ReportStatusSummary(msg);

                    if (m_pauseOnExit)
                    {
                        // allow the user to signal when the form is looked at.
                        m_statusForm.WaitForFormExit();
                    }
                    m_statusForm.HideFpgaUpdateInProcess();
                    m_statusForm.ExitStatusForm();
                }
            }
            catch (Exception e)
            {
                ReportException("Dispose", "Closing status form", e);
            }
            finally
            {
                m_statusForm = null;
            }
        }

        /// <summary>
        /// Disposes the handler and clears InstrumentServiceProvider, which removes every
        /// registered service, not just this handler. With no handler present it does nothing, so a
        /// second call has no effect.
        /// </summary>
        private void CloseLicenseHandler()
        {
            try
            {
                if (null != _licenseHandler)
                {
                    _licenseHandler.Dispose();
                    _licenseHandler = null;

                    InstrumentServiceProvider.Clear();
                }
            }
            catch (Exception e)
            {
                ReportException("Dispose", "Disposing the license handler", e);
            }
        }

        /// <summary>
        /// Advice by priority: any failure gives do-not-reboot; otherwise RSA or PXA with updates
        /// gives shutdown-required; otherwise any update gives reboot-required; otherwise no reboot
        /// is needed. For example, 2 updated and 1 failed yields do-not-reboot.
        /// </summary>
        private string GetRebootMsg()
        {
            bool shutdownRequired = ((PhysicsImplementationEnum.RSA == _physicsImpl || PhysicsImplementationEnum.PXA == _physicsImpl)
                                        && SubInstrumentUpdate.m_statsData._updatedCount > 0);
            string rebootMsg;
            if (SubInstrumentUpdate.m_statsData._failedCount > 0)
            {
                rebootMsg = UpdateCustomerText.StringDoNotReboot;
            }
            else if (shutdownRequired)
            {
                rebootMsg = UpdateCustomerText.StringShutdownRequired;
            }
            else if (SubInstrumentUpdate.m_statsData._updatedCount > 0)
            {
                rebootMsg = UpdateCustomerText.StringRebootRequired;
            }
            else
            {
                rebootMsg = UpdateCustomerText.StringNoRebootRequired;
            }

            return rebootMsg;
        }

        #endregion

        #region Shutdown/Reboot

        /// <summary>
        /// These are the Win32Shutdown flag values of WMI's Win32_OperatingSystem: 0 log off, 1
        /// shutdown, 2 reboot and 8 power off. Adding 4 forces applications to close, so Reboot 2 +
        /// 4 gives ForcedReboot 6 and PowerOff 8 + 4 gives ForcedPowerOff 12.
        /// </summary>
        public enum ShutDownEnum
        {
            LogOff = 0,
            Shutdown = 1,
            Reboot = 2,
            ForcedLogOff = 4,
            ForcedShutdown = 5,
            ForcedReboot = 6,
            PowerOff = 8,
            ForcedPowerOff = 12
        }

        /// <summary>
        /// Tries WMI first and logs any failure. It then calls PowerManagement with the same
        /// reboot-or-shutdown choice whether or not the WMI call succeeded.
        /// </summary>
        private void Shutdown(bool forceAppClose, bool rebootPC)
        {
            try
            {
                ShutdownWMI(forceAppClose, rebootPC);
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishData("Dispose: Exception, shutdown using WMI - " + ex.Message, EventLogEntryType.Error);
            }

            if (rebootPC)
            {
                PowerManagement.RebootSystem(forceAppClose);
            }
            else
            {
                PowerManagement.ShutdownSystem(forceAppClose);
            }
        }

        /// <summary>
        /// Invokes Win32Shutdown on each operating-system instance returned. A reboot uses
        /// ForcedReboot or Reboot; otherwise it uses ForcedPowerOff or Shutdown, so a forced
        /// request powers off while an unforced one only shuts down. A nonzero return code is
        /// thrown as a Win32Exception, which Shutdown logs.
        /// </summary>
        private int ShutdownWMI(bool forceAppClose, bool rebootPC)
        {
            ManagementClass mgmtclass = new ManagementClass("Win32_OperatingSystem");
            ManagementBaseObject inParam;
            ManagementBaseObject outParm;
            int retValue = 0;

            // EnablePrivileges enables the caller's shutdown privilege for the WMI call, which
            // Win32Shutdown requires.
            mgmtclass.Scope.Options.EnablePrivileges = true;

            // Get all Win32_OperatingSystem objects and  
            // call Win32_Shutdown on each of the Objects. 
            foreach (ManagementObject instance in mgmtclass.GetInstances())
            {
                // Get the parameters for the method
                inParam = instance.GetMethodParameters("Win32Shutdown");

                if (rebootPC)
                {
                    if (forceAppClose)
                    {
                        inParam["Flags"] = (int)ShutDownEnum.ForcedReboot;
                    }
                    else
                    {
                        inParam["Flags"] = (int)ShutDownEnum.Reboot;
                    }
                }
                else
                {
                    if (forceAppClose)
                    {
                        inParam["Flags"] = (int)ShutDownEnum.ForcedPowerOff;
                    }
                    else
                    {
                        inParam["Flags"] = (int)ShutDownEnum.Shutdown;
                    }
                }

                inParam["Reserved"] = 0;
                outParm = instance.InvokeMethod("Win32Shutdown", inParam, null);
                retValue = Convert.ToInt32(outParm["returnValue"]);
                if (retValue != 0)
                {
                    throw new Win32Exception(retValue);
                }
            }
            return retValue;
        }

        #endregion

        #region Main Entry

        /// <summary>
        /// STAThread is required for the WinForms status form. Main strips the -debug options,
        /// creates the configuration singleton that the constructor and later steps read, and runs
        /// ProcessCommand. Dispose runs in finally, so reboot or restart requests still run after
        /// an exception. The exit code stays -1 unless ProcessCommand returned.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            string[] argsWithoutDebug = WaitForDebugAttach(args);
            MessageLogger.LogEntrySource = "UpdateFPGA";

            Update update = null;
            int exitCode = -1;
            try
            {
                xSAConfiguration.CreateInstance("N/A", null, true);
                IxSAConfiguration config = xSAConfiguration.Instance;
                IxSAConfigMaintenance configMaintenance = xSAConfiguration.MaintenanceInstance;
                // In single-instance setups the process is pointed at the default configuration
                // and the dirty flag is cleared. Only changes made by the update itself then make
                // PerformUpdateAction write the file.
                if (!config.AllowMultiInstance && configMaintenance != null)
                {
                    // make sure current process config is the default configuration file
                    configMaintenance.SetCurrentProcessConfig(config.DefaultConfigName);

                    // IxSAConfiguration is updated to the default configuration name but not written to file; now clear IsDirty flag
                    configMaintenance.ClearDirty();
                }

                update = new Update();
                // Routes UpdateConfigRacHelper's status reports through this instance.
                UpdateConfigRacHelper.StatusReporter = update;
                exitCode = update.ProcessCommand(argsWithoutDebug);
            }
            catch (Exception ex)
            {
                string exceptionMsg = String.Format("{0} - Unhandled {1}: {2}", DateTime.Now.ToString(), ex.GetType().Name, ex.Message);
                Console.WriteLine(exceptionMsg);
                MessageLogger.Instance.PublishException("Error updating FPGA", ex);
                MessageBox.Show(exceptionMsg + Environment.NewLine + Environment.NewLine + "See Windows event log for details.", "Update FPGA Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (update != null)
                {
                    update.Dispose();
                }

                // 0 means success; negative values are failures, such as -2 when two
                // configurations failed.
                Environment.ExitCode = exitCode;
                string consoleMsg = "UpdateFPGA complete, exiting with return code: " + exitCode.ToString();
                Console.WriteLine(DateTime.Now.ToString() + " - " + consoleMsg);
                MessageLogger.Instance.PublishData(consoleMsg, (exitCode == 0 ? EventLogEntryType.Information : EventLogEntryType.Warning));
            }

            // Runs after all managed cleanup, including any reboot request made in Dispose.
            ForceExitIfRequired();
        }

        /// <summary>
        /// Removes every -debug token and its optional seconds value from the arguments. If any
        /// -debug was present, it sleeps one second at a time for that many seconds (default 20) so
        /// that a debugger can attach. Int32.TryParse writes 0 when it fails, so "-debug foo" keeps
        /// foo as an argument and sets the wait to 0, which still sleeps once for about one second.
        /// </summary>
        private static string[] WaitForDebugAttach(string[] args)
        {
            List<string> argsWithoutDebug = new List<string>();
            bool isDebugFlag = false;
            int debugWaitSec = 20;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-debug")
                {
                    isDebugFlag = true;
                    m_debugMode = true;
                    if (args.Length > (i + 1))
                    {
                        string next = args[i + 1];
                        if (next.Length > 0)
                        {
                            if (!(next.StartsWith("-")))
                            {
                                if (Int32.TryParse(next, out debugWaitSec))
                                {
                                    i++;
                                    // value found and consumed
                                }
                            }
                        }
                    }
                    string message = "Waiting " + debugWaitSec + " sec for debug session to attach ...";
                    Console.WriteLine(message);
                }
                else
                {
                    argsWithoutDebug.Add(args[i]);
                }
            }
            // Saved before the countdown so that ForceExitIfRequired can pass the same wait to the
            // exit helper.
            m_debugAttachWaitSec = debugWaitSec;
            while (isDebugFlag)
            {
                Thread.Sleep(1000);
                debugWaitSec--;
                if (debugWaitSec < 1)
                {
                    isDebugFlag = false;
                }
                if (!isDebugFlag)
                {
                    string message = "        ... debug attach wait complete";
                    Console.WriteLine(message);
                }
            }

            return argsWithoutDebug.ToArray();
        }

        /// <summary>
        /// Prints the usage text to the console only; it does not reach the log file, the event log
        /// or the form.
        /// </summary>
        private void ShowUsage()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Usage: UpdateFPGA [-h | -?] [-q] [-f file1 file2...] [-d z:\\] [-rs] [-rb|-rboc] [-w] [-F] [-als min] [-p]");
            sb.AppendLine();
            sb.AppendLine();
            sb.AppendLine("Meaning of the options -");
            sb.AppendLine("-h = help; -q = query assemblies; -d = directory; -f = file specification;");
            sb.AppendLine("-F = forced update; -rs = restart xSA post-update; ");
            sb.AppendLine("-rb = reboot post-update. This option is mutually exclusive with -rboc;");
            sb.AppendLine("-rboc = reboot/shutdown when there is a FPGA change. This option is mutually exclusive with -rb;");
            sb.AppendLine("-w = wait till FrontPanelEepromWrite is not running;");
            sb.AppendLine("-als min = wait for Agilent License Service for number of minutes specified (default is 10 min).");
            sb.AppendLine("-p = pause before exit until status form is manually closed");
            sb.AppendLine();
            sb.AppendLine("Sample usage -");
            sb.AppendLine("Update an assembly and reboot:");
            sb.AppendLine("UpdateFPGA -f Z:\\FEC_0008.02_00.00.01.02.xsvf -rb");
            sb.AppendLine("Wait for FPEepromWrite, Update an assembly, and reboot:");
            sb.AppendLine("UpdateFPGA -f Z:\\FEC_0008.02_00.00.01.02.xsvf -w -rb");
            sb.AppendLine("Update using all xsvf files from a folder:");
            sb.AppendLine("UpdateFPGA -d Z:");
            sb.AppendLine("Update using all xsvf files from current folder:");
            sb.AppendLine("UpdateFPGA -d .");
            sb.AppendLine("Query existing FPGA assemblies:");
            sb.AppendLine("UpdateFPGA -q");
            sb.AppendLine("Query existing FPGA assemblies and leave status form until it is closed:");
            sb.AppendLine("UpdateFPGA -q -p");
            Console.Write(sb.ToString());
        }

        #endregion

        #region "License Handler"

        /// <summary>
        /// Waits for the license service, then opens a license handler just long enough to read the
        /// hardware option list and decide the desired FPGA capabilities. Both results are stored
        /// in m_configInfo. On failure it reports the error and proceeds with whatever m_configInfo
        /// already holds; the return value is that of WaitForALS.
        /// </summary>
        private int GetLicenseServiceBasedHwConfiguration()
        {
            // Wait for some measurement of the license before considering this complete.
            int retval = WaitForALS();

            // Get the necessary information from the license service regarding license options
            try
            {
                CreateLicenseHandler();
                if (_licenseHandler != null)
                {
                    // get all hardware options
                    m_configInfo.HwOption = _licenseHandler.GetHardwareOptionList(true);
                    // A null option list is stored as an empty string, so the log line below and
                    // later readers get an empty string instead of null.
                    if (m_configInfo.HwOption == null)
                    {
                        m_configInfo.HwOption = "";
                    }

                    // get capabilities
                    string modelNumber = xSAConfiguration.Instance.ModelNumber;
                    GetPreferredFpgaCapabilities(modelNumber);
                    
                    // drop the handle - don't keep it open while writing FLASH.
                    CloseLicenseHandler();
                    
                    WriteLineToLogFile(string.Format("Instrument information: model='{0}', desired capabilities={1}, HW options='{2}'", modelNumber, m_configInfo.DesiredFpgaCapabilities, m_configInfo.HwOption));
                    ReportStatusDetail(string.Format("Instrument information: model='{0}', desired capabilities={1}, HW options='{2}'", modelNumber, m_configInfo.DesiredFpgaCapabilities, m_configInfo.HwOption));
                }
            }
            catch (Exception e)
            {
                ReportException("GetHardwareOptions", "ailed to get hardware options, proceeding anyway", e);
            }

            return retval;
        }

        /// <summary>
        /// Decides between the AIO and Open_ODC capability sets. The SA_PXE family always gets AIO.
        /// With a license conflict, the registry Preferred value decides, and Last defers to the
        /// registry Last value. Without a conflict, a TDS license gives AIO and anything else gives
        /// Open_ODC. AIO choices clear Open_ODC and add AIO, keeping other bits; Open_ODC choices
        /// replace the whole set with Open_ODC alone.
        /// </summary>
        private void GetPreferredFpgaCapabilities(string modelNumber)
        {
            ProductFamilyEnum productFamilyFromModelNumber = ProductNames.GetProductFamilyFromModelNumber(modelNumber,
                new ProductNames.OnUnknownValueDelegate(RegAndConfigHelper.OnProductNameValueAccessError));
            FpgaCapabilities fpgaCapLicenseInfo = LicenseUtil.GetLicenseInfo("FpgaCapabilities") as FpgaCapabilities;
            // The PXE Sa RTS doesn't carry a license, but will look like a license conflict because
            // it is a CXA.  Return immediately in that case.
            if (productFamilyFromModelNumber == ProductFamilyEnum.SA_PXE)
            {
                m_configInfo.DesiredFpgaCapabilities &= ~FpgaCapability.Open_ODC;
                m_configInfo.DesiredFpgaCapabilities |= FpgaCapability.AIO;
            }
            else if (fpgaCapLicenseInfo.FpgaLicenseConflict)
            {
                // Preferred defaults to Last when the registry value is absent.
                FpgaLoadingChoices preference = GetFpgaChoiceFromRegistry("Preferred", FpgaLoadingChoices.Last);
                switch (preference)
                {
                    case FpgaLoadingChoices.Default:
                    case FpgaLoadingChoices.Last:
                        GetLastRequestedFpgaCapabilities();
                        break;

                    case FpgaLoadingChoices.AIO:
                        m_configInfo.DesiredFpgaCapabilities &= ~FpgaCapability.Open_ODC;
                        m_configInfo.DesiredFpgaCapabilities |= FpgaCapability.AIO;
                        break;

                    case FpgaLoadingChoices.Open_ODC:
                        m_configInfo.DesiredFpgaCapabilities &= ~FpgaCapability.AIO;
                        m_configInfo.DesiredFpgaCapabilities = FpgaCapability.Open_ODC;
                        break;

                    default:
                        ReportException("GetPreferredFpgaCapabilities()", "Unknown FpgaLoadingChoices value, please update code. Using default preference.",
                            new ArgumentException("Unknown preference FpgaLoadingChoices." + preference.ToString()));
                        m_configInfo.DesiredFpgaCapabilities &= ~FpgaCapability.Open_ODC;
                        m_configInfo.DesiredFpgaCapabilities |= FpgaCapability.AIO;
                        break;
                }
            }
            else
            {
                // No capability conflict - just update the FPGA to support existing capabilities (superset)
                if (fpgaCapLicenseInfo.FpgaTdsLicensed)
                {
                    m_configInfo.DesiredFpgaCapabilities &= ~FpgaCapability.Open_ODC;
                    m_configInfo.DesiredFpgaCapabilities |= FpgaCapability.AIO;
                }
                else if (fpgaCapLicenseInfo.FpgaSweepLicensed)
                {
                    m_configInfo.DesiredFpgaCapabilities &= ~FpgaCapability.AIO;
                    m_configInfo.DesiredFpgaCapabilities = FpgaCapability.Open_ODC;
                }
                else
                {
                    m_configInfo.DesiredFpgaCapabilities &= ~FpgaCapability.AIO;
                    m_configInfo.DesiredFpgaCapabilities = FpgaCapability.Open_ODC;
                }
            }
        }

        /// <summary>
        /// Applies the registry Last value, defaulting to AIO. Default, AIO and Last all mean AIO,
        /// so only an explicit Open_ODC selects Open_ODC.
        /// </summary>
        private void GetLastRequestedFpgaCapabilities()
        {
            FpgaLoadingChoices lastChoice = GetFpgaChoiceFromRegistry("Last", FpgaLoadingChoices.AIO);
            switch (lastChoice)
            {
                case FpgaLoadingChoices.Default:
                case FpgaLoadingChoices.AIO:
                case FpgaLoadingChoices.Last:
                    m_configInfo.DesiredFpgaCapabilities &= ~FpgaCapability.Open_ODC;
                    m_configInfo.DesiredFpgaCapabilities |= FpgaCapability.AIO;
                    break;

                case FpgaLoadingChoices.Open_ODC:
                    m_configInfo.DesiredFpgaCapabilities &= ~FpgaCapability.AIO;
                    m_configInfo.DesiredFpgaCapabilities = FpgaCapability.Open_ODC;
                    break;

                default:
                    ReportException("GetLastRequestedFpgaCapabilities()", "Unknown FpgaLoadingChoices value, please update code. Using default.",
                        new ArgumentException("Unknown preference FpgaLoadingChoices." + lastChoice.ToString()));
                    m_configInfo.DesiredFpgaCapabilities &= ~FpgaCapability.Open_ODC;
                    m_configInfo.DesiredFpgaCapabilities |= FpgaCapability.AIO;
                    break;
            }
        }

        /// <summary>
        /// Reads a string value under the Application registry key, using defaultChoice's name as
        /// the fallback, and parses it case-sensitively. A stored Default is mapped back to
        /// defaultChoice, so Preferred=Default becomes Last.
        /// </summary>
        private static FpgaLoadingChoices GetFpgaChoiceFromRegistry(string valueName, FpgaLoadingChoices defaultChoice)
        {
            FpgaLoadingChoices enumValue = defaultChoice;
            string stringValue;
            if (RegHelper.TryGetKeyValue<string>(RegistryKeys.Application, valueName, out stringValue, defaultChoice.ToString()))
            {
                if (Enum.TryParse(stringValue, out enumValue))
                {
                    if (enumValue == FpgaLoadingChoices.Default)
                    {
                        // fallback to default
                        enumValue = defaultChoice;
                    }
                }
            }
            return enumValue;
        }

        #endregion

        #region Exceptions and Force Exit

        /// <summary>
        /// Static suffix for event-log messages that points readers to the log file. It starts with
        /// the default path, and ProcessCommand replaces it when the log is renamed.
        /// </summary>
        internal static string LogFileRef = Environment.NewLine + Environment.NewLine + "Details are also in the log file " + m_defaultLogFileName + ".";

        /// <summary>
        /// Reports a failure in three places. The log file gets the method, the task and an
        /// exception summary. The event log gets the same plus the stack trace and LogFileRef, and
        /// the console gets a short pointer to the event log. An AggregateException is flattened,
        /// and each inner exception is numbered from 0 along with one level of its own inner
        /// message.
        /// </summary>
        public void ReportException(string method, string taskDescription, Exception ex)
        {
            StringBuilder exMsgs = new StringBuilder();
            exMsgs.AppendFormat("    Exception({0}): ", ex.GetType().Name);
            exMsgs.Append(ex.Message);
            if (ex is AggregateException)
            {
                AggregateException ae = ((AggregateException)ex).Flatten();
                int number = 0;
                foreach (Exception inner in ae.InnerExceptions)
                {
                    exMsgs.AppendLine();
                    exMsgs.AppendFormat("       #{0} {1}: ", number, inner.GetType().Name);
                    exMsgs.Append(inner.Message);
                    if (inner.InnerException != null)
                    {
                        exMsgs.AppendLine();
                        exMsgs.AppendFormat("       #{0} Inner {1}: ", number, inner.InnerException.GetType().Name);
                        exMsgs.Append(inner.InnerException.Message);
                    }
                    number++;
                }
            }
            if (ex.InnerException != null)
            {
                exMsgs.AppendLine();
                exMsgs.AppendFormat("    Inner Exception({0}): ", ex.InnerException.GetType().Name);
                exMsgs.Append(ex.InnerException.Message);
            }

            string displayMsg = string.Format("{0}: {1}.", method, taskDescription);
            WriteLineToLogFile("Error - " + displayMsg);
            WriteLineToLogFile(exMsgs.ToString());
            MessageLogger.Instance.PublishData(String.Format("{0}\n{1}\n    Stack Trace:\n{2}\n\n{3}", displayMsg, exMsgs.ToString(), ex.StackTrace, Update.LogFileRef), EventLogEntryType.Error);
            ReportStatusDetail(string.Format("Error in {0} See Windows EventLog for details.", displayMsg));
        }

        /// <summary>
        /// Starts EnsureProcessExit.exe from this assembly's directory, hidden, with arguments such
        /// as "-pid 1234 -name &lt;process name&gt; -sec 10", plus "-debug 20" when -debug was
        /// used. It then sleeps 0.5 s before Main returns. A launch failure is only logged, and
        /// error dialogs appear only in debug mode.
        /// </summary>
        private static void ForceExitIfRequired()
        {
            Process currentProc = Process.GetCurrentProcess();
            string currDir = Path.GetDirectoryName(Assembly.GetAssembly(typeof(Update)).Location);

            StringBuilder parms = new StringBuilder();
            parms.Append("-pid ");
            parms.Append(currentProc.Id);
            parms.Append(" -name ");
            parms.Append(currentProc.ProcessName);
            parms.Append(" -sec 10");

            if (m_debugMode)
            {
                parms.Append(" -debug ");
                parms.Append(m_debugAttachWaitSec);
            }

            string exePath = Path.Combine(currDir, "EnsureProcessExit.exe");
            ProcessStartInfo pi = new ProcessStartInfo(exePath, parms.ToString());
            pi.WorkingDirectory = currDir;
            pi.ErrorDialog = m_debugMode;
            pi.WindowStyle = ProcessWindowStyle.Hidden;

            try
            {
                Process.Start(pi);
            }
            catch (Exception e)
            {
                string errmsg = string.Format("{0} in UpdateFPGA while trying to spawn '{1} {2}'", e.GetType().Name, pi.FileName, pi.Arguments);
                MessageLogger.Instance.PublishException(errmsg, e);
            }

            Thread.Sleep(500);
        }

        #endregion

    }
}
