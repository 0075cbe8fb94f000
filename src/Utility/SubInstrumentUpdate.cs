/*
 * Runs the FPGA query-and-update sequence for one process configuration. It builds a hardware
 * control factory and an in-process physics server, asks the physics layer which target assemblies
 * exist, matches them to bit files, and sends one update request per matched assembly. Requests
 * complete asynchronously. The completion handlers, or a thread-pool simulation, store their
 * results in instance fields and signal AutoResetEvents that the sending method waits on, so each
 * instance has at most one request outstanding. Pass, skip, fail, size and time totals go into a
 * static UpdateFpgaStatsData object shared by every instance. DoUpdate is the entry point and
 * fixes the call order, Dispose shuts the factory and server down, and protected virtual hooks let
 * derived classes change reporting, licences, factory construction and sub-instrument naming.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Agilent.Physics;
using Agilent.SA.SystemInternal;
using Agilent.Sa.SystemBase;
using Agilent.Sa.Utility;
using Agilent.SAPhysics.AssemblyUpdate;
using Keysight.SA.InstConfInterfaces;
using Xsa.InstConfiguration;

/// <summary>
/// Running totals for FPGA updates. SubInstrumentUpdate keeps one static instance, so results from
/// every instance in the process add up here. The counters are changed with Interlocked, and the
/// time total is changed under SubInstrumentUpdate's static lock because a TimeSpan cannot be added
/// atomically.
/// </summary>
class UpdateFpgaStatsData
{
    public readonly Object _statsLock = new Object();
    public int _failedCount = 0;
    /// <summary>
    /// Counts assemblies that got no request: those with no matched bit file, and those whose
    /// installed revision already equals the file's and no forced update is set.
    /// </summary>
    public int _noChangeCount = 0;
    /// <summary>
    /// Sum of bit file lengths in bytes, added by AccumulateFpgaUpdateStats once a real update
    /// succeeds or a simulated one finishes.
    /// </summary>
    public long _cummulativeUpdatedFpgaSize = 0;
    /// <summary>
    /// Incremented for each request sent and decremented again for each failed attempt. Two
    /// failures on one assembly therefore leave it unchanged, and a success on the retry leaves it
    /// one higher.
    /// </summary>
    public long _updatedCount = 0;
    public TimeSpan _cummulativeFpgaUpdateTime = new TimeSpan(0);
    public int _retriedCount = 0;
}
namespace Agilent.SA.Utility
{
    /// <summary>
    /// Holds the per-run state that the request-sending methods share with the physics completion
    /// callbacks. One instance serves one process configuration name.
    /// </summary>
    internal class SubInstrumentUpdate
    {
        private IxSAProcessConfiguration m_xsaProcConfig;
        private PhysicsImplementationEnum m_physicsImpl;
        protected IUpdateFPGAUtils m_updateFPGAUtils;

        private string m_procConfigName;
        private InstrumentConfigInfo m_configInfo;

        private FpgaAssemblyEntryList m_fpgaAssemblyEntryList;

        private PhysicsRequestFactory m_physicsRequestFactory;
        protected SAHardwareControlFactory m_controlFactory;
        private PhysicsServer m_server;
        private AssemblyUpdateRequest m_assemblyUpdateRequest;

        private List<HWAssembly> m_hwAssemblies;
        /// <summary>
        /// Result of the most recent query, kept only while OnAssemblyQueryRequestCompleted builds
        /// m_hwAssemblies from it.
        /// </summary>
        private CompleteEventArgs m_queryrequestResults;
        /// <summary>
        /// Set before each send so that failure messages in the completion handler can name the
        /// assembly, because the handler receives only the result.
        /// </summary>
        private TargetAssembly m_currentTarget;
        /// <summary>
        /// Position in m_hwAssemblies of the assembly being updated. The completion handler and
        /// SimulatedUpdateProcess use it to find which assembly a result belongs to.
        /// </summary>
        private int m_currentHwAssemblyIndex = 0;

        /// <summary>
        /// Set by OnAssemblyQueryRequestCompleted and waited on by DoAssemblyQueryRequest. It is
        /// auto-reset, so each Set releases one wait.
        /// </summary>
        private AutoResetEvent m_waitForQueryComplete = new AutoResetEvent(false);
        /// <summary>
        /// Set by OnAssemblyUpdateRequestCompleted or SimulatedUpdateProcess and waited on by
        /// SendAssemblyUpdateRequest after every send.
        /// </summary>
        private AutoResetEvent m_waitForUpdateComplete = new AutoResetEvent(false);
        private DateTime m_startAssemblyUpdateTime = DateTime.Now;
        /// <summary>
        /// Written by the update completion handler and read by DoAssemblyUpdateRequest after the
        /// wait returns. UpdateSubInstrument clears it before each attempt.
        /// </summary>
        private bool m_updateError = false;
        private string m_updateErrorMsg = "";

        /// <summary>
        /// Static, so every instance in the process adds to the same totals.
        /// </summary>
        internal static global::UpdateFpgaStatsData m_statsData = new global::UpdateFpgaStatsData();
        /// <summary>
        /// Static lock that guards the TimeSpan addition on the shared statistics. It is static
        /// because the statistics object is static too.
        /// </summary>
        private static object _stateLock = new object();
        /// <summary>
        /// Source of the random choice made in CreateSimulatedTargetRevision.
        /// </summary>
        private Random _randomGenerator = new Random();

        public SubInstrumentUpdate(
            string procConfigName,
            InstrumentConfigInfo configInfo,
            IUpdateFPGAUtils fpgaUtils)
        {
            m_procConfigName = procConfigName;
            m_configInfo = configInfo;
            m_updateFPGAUtils = fpgaUtils;

            // PXI SA does not have pre-bootup processconfig, there is no need to check that.
            m_xsaProcConfig = xSAConfiguration.Instance.GetConfiguration(procConfigName);
            // A physics implementation registered for this configuration name takes precedence.
            // When there is none, the global setting is used.
            PhysicsImplementationEnum? physicsImplemental = xSAConfiguration.MaintenanceInstance.GetPhysicsImplViaConfigName(procConfigName);
            if (!physicsImplemental.HasValue)
            {
                m_physicsImpl = xSAConfiguration.Instance.PhysicsImplementation;
            }
            else
            {
                m_physicsImpl = physicsImplemental.Value;
            }
            // An invalid implementation is only reported. The constructor still finishes, and
            // DoUpdate does not check the value again.
            if (!ValidatePhysicsImplementation())
            {
                m_updateFPGAUtils.ReportStatusSummary(String.Format("{0}: {1} is not a valid value",       this.GetType().Name, PhysicsImplementation));
            }
            // DoUpdate passes this list to MatchAssemblyToFpgaBitFile, and DoAssemblyUpdateRequest
            // later iterates the same list.
            m_fpgaAssemblyEntryList = new FpgaAssemblyEntryList(m_updateFPGAUtils);

        }

        public void Dispose()
        {
            // CleanUpPhysics logs its exceptions instead of throwing them, so Dispose does not
            // fail while shutting the physics objects down.
            CleanUpPhysics();
        }
        /// <summary>
        /// Returns -1 if any step throws or an assembly fails to update, and 0 otherwise.
        /// UpgradeHWStatus runs only when no step threw. In QueryOnly mode the run stops after the
        /// query.
        /// </summary>
        public int DoUpdate()
        {
            int updateResult = 0;
            try
            {
                // Checked here rather than in the constructor, so the failure goes through the
                // catch below, gets logged with the configuration name and yields -1.
                if (this.m_xsaProcConfig == null)
                {
                    throw new Exception(this.m_procConfigName + ": XsaProcConfig is null");
                }

                ReportStartingConfigUpdate();

                m_updateFPGAUtils.ReportStatusSummary(UpdateCustomerText.StatusInitializingHW);
                // Currently returns 0 without doing anything. The status text above is still
                // shown.
                ConfigureNetworking();

                // Must run before the query, because it creates m_physicsRequestFactory, which
                // both request methods depend on.
                ConstructInProcessPhysicsServer();

                m_updateFPGAUtils.ReportStatusSummary(UpdateCustomerText.StatusQueryFPGA);
                // Blocks until the query callback has rebuilt m_hwAssemblies.
                DoAssemblyQueryRequest();

                // If Update all, do the Updates now.
                if (!m_configInfo.QueryOnly)
                {
                    // An empty assembly list is fatal only on real hardware. When the update or
                    // the physics is simulated, the run continues with the empty list.
                    if (m_hwAssemblies == null || m_hwAssemblies.Count < 1)
                    {
                        if (!m_configInfo.SimulateUpdate &&
                            m_physicsImpl != PhysicsImplementationEnum.Simulated)
                        {
                            m_updateFPGAUtils.WriteLineToLogFile("Error - No target assemblies returned by Physics.");
                            Agilent.SA.SystemInternal.MessageLogger.Instance.PublishData("Assembly update process failed. No target assemblies returned by Physics." + Update.LogFileRef, EventLogEntryType.Error);
                            m_updateFPGAUtils.ReportStatusDetail("Assembly update process failed. No target assemblies returned by Physics.");
                            throw new Exception("Error - No target assemblies returned by Physics.");
                        }
                    }

                    m_updateFPGAUtils.ReportStatusSummary(UpdateCustomerText.StatusCheckNewFPGA);

                    // Any non-zero return is treated as a failure to find bit files and ends the
                    // run through the catch.
                    if (0 != m_updateFPGAUtils.MatchAssemblyToFpgaBitFile(m_configInfo.FpgaFileIndex, m_hwAssemblies, m_fpgaAssemblyEntryList, m_configInfo.DesiredFpgaCapabilities))
                    {
                        throw new Exception("Error - can't find fpga bit files");
                    }

                    // A -1 here means at least one assembly failed both attempts. It is returned
                    // rather than thrown, so UpgradeHWStatus still runs.
                    updateResult = DoAssemblyUpdateRequest();
                }
            }
            catch (Exception e)
            {
                // Every exception ends here, including the one rethrown by
                // ConstructInProcessPhysicsServer. It is logged with the configuration name and
                // turned into -1.
                this.m_updateFPGAUtils.WriteLineToLogFile(this.m_procConfigName + ": " + e.ToString());
                return -1;
            }

            // Also reached in QueryOnly mode and when DoAssemblyUpdateRequest returned -1.
            UpgradeHWStatus();

            return updateResult;
        }

        #region Methods - AssemblyUpdateRequest
        private int ConfigureNetworking()
        {
            // requires much overhead, not really nessrary now.
            return 0;
        }

        /// <summary>
        /// Construct the in Process Physics Server
        /// </summary>
        /// <returns></returns>
        private int ConstructInProcessPhysicsServer()
        {
            // When a host ID is enabled, the configuration's host-ID model number replaces the
            // global model number.
            String modelToUse = m_xsaProcConfig.HostIdEnabled ? m_xsaProcConfig.HostIdModel : xSAConfiguration.Instance.ModelNumber;
            string path = m_xsaProcConfig.PhysicsPath;
            string physicsFamily = m_xsaProcConfig.PhysicsConfigurationName;

            ProductFamilyEnum productFamily = ProductNames.GetProductFamilyFromModelNumber(modelToUse, RegAndConfigHelper.OnProductNameValueAccessError);
            // Append the PhysicsConfigurationName only when we need it, when PhysicsConfigurationName
            // contains a "#" and the path not ends with the PhysicsConfigurationName.
            if (PhysicsImplementationEnum.Simulated == m_physicsImpl && physicsFamily.Contains("#") && !path.EndsWith(physicsFamily))
            {
                // Example: with path "C:\Phys" and a simulated family "A#B", the path becomes
                // "C:\Phys\A#B". If the path already ends with "A#B", nothing is appended.
                if (!path.EndsWith("\\"))
                {
                    path += "\\";
                }
                path += physicsFamily;
            }

            // A model number or physics family that is missing or empty stops construction, and
            // DoUpdate turns it into -1.
            if (string.IsNullOrEmpty(modelToUse) || string.IsNullOrEmpty(physicsFamily))
            {
                throw new Exception(this.m_procConfigName + ": modelNumber or  physicsFamily is null");
            }

            // Get Hardware Option and License
            // cl = Cal Library, dp = Digitial If Presel, ml = mmHead Library
            SortedSet<string> HardwareLics = new SortedSet<string>();
            // The option string is split on commas and duplicates are dropped. For example,
            // "BBA,B5X,BBA" becomes the sorted set {B5X, BBA}, and an empty option string leaves
            // the set empty.
            if (m_configInfo.HwOption.Length > 0)
            {
                string[] hwOptions = m_configInfo.HwOption.Split(',');
                foreach (string option in hwOptions)
                {
                    if (!HardwareLics.Contains(option))
                    {
                        HardwareLics.Add(option);
                    }
                }
            }

            // A derived class may change the option set by product family. The base hook returns
            // the same set unchanged.
            HardwareLics = GetHWLicenses(productFamily, HardwareLics);

            string[] licenses;
            if (HardwareLics.Count > 0)
            {
                licenses = new string[HardwareLics.Count];
                HardwareLics.CopyTo(licenses);
            }
            else
            {
                // With no options, a single empty string is passed, so Construct always receives
                // an array with at least one element.
                licenses = new string[1] { "" };
            }

            // Construct Hardware Control Factory
            try
            {
                // Shuts down any factory and server left from an earlier construction before new
                // ones are built.
                CleanUpPhysics();
                SAHardwareControlFactoryConstruct(path, physicsFamily, licenses, modelToUse);

                // check the result
                bool hardwareVerified = m_controlFactory.HardwareVerified;
                char[] trimChars = { '\r', '\n', '\t', ' ' };

                string constructErrors = m_controlFactory.ConstructionErrors;
                string constructErrorsTrimmed = constructErrors.Trim(trimChars);

                // A failed hardware verification is fatal. It is shown to the user and thrown to
                // the catch below.
                if (false == hardwareVerified)
                {
                    string errString = string.Format("{0}: Hardware verification is failed.", this.m_procConfigName);
                    m_updateFPGAUtils.ReportStatusDetail(errString);
                    throw new Exception(errString);
                }

                // Construction errors are only logged and shown. They do not stop the run once
                // verification has passed.
                if (constructErrorsTrimmed != null && constructErrorsTrimmed.Length > 0)
                {
                    string str = string.Format("From Physics construction: " + constructErrorsTrimmed);
                    this.m_updateFPGAUtils.WriteLineToLogFile(str);
                    m_updateFPGAUtils.ReportStatusDetail(str + Environment.NewLine);
                }

                // Start up the in process server
                Hashtable algorithmBuilders = m_controlFactory.AlgorithmBuilders;
                // The server is built from the factory's algorithm builders and must be
                // initialised before any request is created.
                m_server = new PhysicsServer(algorithmBuilders);
                m_server.Init();
            }
            catch (Exception e)
            {
                string err = this.m_procConfigName + ": Failed to Construct InProcessPhysicsServer";
                m_updateFPGAUtils.ReportException("ConstructInProcessPhysicsServer", err, e);
                // Rethrows the original exception, so DoUpdate logs it and returns -1. In that
                // case m_physicsRequestFactory is not created.
                throw;
            }
            // Server is now ready for requests, pass the server object to the request factory
            m_physicsRequestFactory = new PhysicsRequestFactory(m_server);
            // The request factory is created only after the server has started, so
            // DoAssemblyQueryRequest never sees a factory without a server.
            return 0;
        }

        /// <summary>
        /// Shuts down the factory and then stops the server. The server is stopped only when a
        /// factory exists. Both references are set to null, so a second call does nothing.
        /// Exceptions are logged to the message logger and swallowed.
        /// </summary>
        private void CleanUpPhysics()
        {
            try
            {
                if (m_controlFactory != null)
                {
                    m_controlFactory.Shutdown();
                    m_controlFactory = null;

                    if (m_server != null)
                    {
                        m_server.Stop();
                        m_server = null;
                    }
                }
            }
            catch (Win32Exception ex)
            {
                MessageLogger.Instance.PublishData("CleanUpPhysics: Win32Exception - " + ex.Message, EventLogEntryType.Error);
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishData("CleanUpPhysics: Exception - " + ex.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Virtual hook. The base reports the configuration's display name as the start of its
        /// update.
        /// </summary>
        protected virtual void ReportStartingConfigUpdate()
        {
            m_updateFPGAUtils.ReportStatusSummary(String.Format(UpdateCustomerText.StatusStartingProcConfigFormat, m_xsaProcConfig.DisplayName));
        }

        /// <summary>
        /// Runs at the end of every DoUpdate that did not throw. Only a configuration whose
        /// HWStatus is NeedUpdate moves to PreBoot_InProgress, and any other status is left alone.
        /// </summary>
        protected virtual void UpgradeHWStatus()
        {
            // If this is the last config upgrade, update the global status so applications know to expect FPGA dumps and such
            if (m_xsaProcConfig.HWStatus == HWStatusEnum.NeedUpdate)
            {
                xSAConfiguration.MaintenanceInstance.GetMaintenanceInterface(m_xsaProcConfig).HWStatus = HWStatusEnum.PreBoot_InProgress;
            }
        }

        /// <summary>
        /// Virtual hook that can extend or replace the hardware option set for a product family.
        /// The base returns the set it was given, the same object.
        /// </summary>
        protected virtual SortedSet<string> GetHWLicenses(ProductFamilyEnum prodFamily, SortedSet<string> hwOptionList)
        {
            return hwOptionList;
        }

        /// <summary>
        /// Gets the factory singleton and runs Construct on thread-pool tasks, and the caller
        /// blocks until each task finishes. Exceptions from either task therefore arrive wrapped in
        /// an AggregateException, which ConstructInProcessPhysicsServer reports and rethrows.
        /// </summary>
        protected virtual void SAHardwareControlFactoryConstruct(string fullHadsPath, string physicsFamily, string[] hwOptions, string modelNumber)
        {
            // specific process platform needs special process.
            if ((m_xsaProcConfig != null) && (m_xsaProcConfig.ProductFamily == ProductFamilyEnum.M937x))
            {
                List<ConstructionSpecifier> constructionSpecifier = new List<ConstructionSpecifier>();
                constructionSpecifier.Add(new ConstructionSpecifier((ushort)m_xsaProcConfig.ChassisNumber, (ushort)m_xsaProcConfig.SlotNumber));

                //SAHardwareControlFactory file locked, crash if we call it twice in different process.
                m_controlFactory = Task<SAHardwareControlFactory>.Factory.StartNew(() => { return SAHardwareControlFactory.Instance; }).Result;
                Task.Factory.StartNew(() =>
                m_controlFactory.Construct(
                Path.Combine(fullHadsPath, physicsFamily),
                modelNumber,
                physicsFamily,
                hwOptions,
                m_xsaProcConfig.HostIdSerialNumber,
                constructionSpecifier,
                0)).Wait();
            }
            else
            {
                m_controlFactory = Task<SAHardwareControlFactory>.Factory.StartNew(() => { return SAHardwareControlFactory.Instance; }).Result;
                Task.Factory.StartNew(() =>
                m_controlFactory.Construct(
                fullHadsPath,
                modelNumber,
                physicsFamily,
                hwOptions,
                0)).Wait();
            }
        }
        /// <summary>
        /// Virtual hook. The base labels every target with the configuration's display name, so all
        /// assemblies share one sub-instrument label.
        /// </summary>
        protected virtual string GetTargetSubInstrument(TargetAssembly target)
        {
            return m_xsaProcConfig.DisplayName;
        }
       #endregion

        #region Methods - UpdateRequest

        /// <summary>
        /// Creates a new request, attaches the query callback, starts it and blocks until
        /// OnAssemblyQueryRequestCompleted signals, so m_hwAssemblies is ready on return. A null
        /// request from the factory throws into DoUpdate's catch.
        /// </summary>
        private int DoAssemblyQueryRequest()
        {
            AssemblyUpdateRequest queryRequest = (AssemblyUpdateRequest)m_physicsRequestFactory.ConstructRequest("AssemblyUpdate");

            if (queryRequest == null)
            {
                m_updateFPGAUtils.WriteLineToLogFile("Error - SetupAssemblyQueryRequest: Failed to create Physics AssemblyUpdateRequest.");
                MessageLogger.Instance.PublishData("SetupAssemblyQueryRequest: Failed to create Physics AssemblyUpdateRequest." + Update.LogFileRef, EventLogEntryType.Error);
                m_updateFPGAUtils.ReportStatusDetail("Failed to create Physics AssemblyUpdateRequest.");
                throw new Exception("Failed to create Physics AssemblyUpdateRequest");
            }

            queryRequest.Complete += AssemblyUpdateShim.Create(new CompleteHandler(OnAssemblyQueryRequestCompleted));
            queryRequest.Command = CommandEnum.Query;
            queryRequest.Process();
            // The callback sets this event on both its early error return and its normal exit.
            m_waitForQueryComplete.WaitOne();
            return 0;
        }

        /// <summary>
        /// Uses one request object for every target. The completion handler is attached once, and
        /// only DataFileName and TargetLocation change per send. Returns -1 if any assembly failed
        /// both attempts, otherwise 0. A failure does not stop the loop.
        /// </summary>
        private int DoAssemblyUpdateRequest()
        {
            // create Assembly Update Request
            m_assemblyUpdateRequest = (AssemblyUpdateRequest)m_physicsRequestFactory.ConstructRequest("AssemblyUpdate");
            if (m_assemblyUpdateRequest == null)
            {
                m_updateFPGAUtils.WriteLineToLogFile("Error - DoAssemblyUpdateRequest: Failed to create Physics AssemblyUpdateRequest.");
                MessageLogger.Instance.PublishData("DoAssemblyUpdateRequest: Failed to create Physics AssemblyUpdateRequest." + Update.LogFileRef, EventLogEntryType.Error);
                m_updateFPGAUtils.ReportStatusDetail("Failed to create Physics AssemblyUpdateRequest.");
                throw new Exception("Failed to create Physics AssemblyUpdateRequest");
            }
            m_assemblyUpdateRequest.Complete += AssemblyUpdateShim.Create(new CompleteHandler(OnAssemblyUpdateRequestCompleted));
            m_assemblyUpdateRequest.Command = CommandEnum.Update;

            int retVal = 0;
            m_updateFPGAUtils.ReportStatusSummary(UpdateCustomerText.StatusUpdatingFPGA);
            m_updateFPGAUtils.WriteLineToLogFile("Update result begin.");

            // Pin ADC root module flashing for all sub instruments
            ModuleLedControl.Instance.LedBlink(ModularLEDStatus.QuickBlink, m_xsaProcConfig);

            foreach (var index in m_fpgaAssemblyEntryList.FpgaAssemblyEntryIndex)  // Update all needed sub-instruments
            {
                HWAssembly hwAssm = index.PhysicsAssembly;
                // Set before the skip check as well, so it always names the entry being handled.
                m_currentTarget = hwAssm._targetAssembly;
                // No bit file is set for this assembly, so it counts as unchanged and no request
                // is sent.
                if (string.IsNullOrEmpty(hwAssm._filename))
                {
                    Interlocked.Increment(ref m_statsData._noChangeCount);
                    continue;
                }

                int moduleNum = 0;
                bool hasModule = false;
                // A leading digit in the target specifier names the module whose LED blinks during
                // the update. For example, a specifier starting with "3" blinks module 3, while a
                // simulated specifier starting with "Simulated" blinks none.
                if (int.TryParse(hwAssm._targetSpecifier.Substring(0, 1), out moduleNum))
                {
                    ModuleLedControl.Instance.LedBlink(ModularLEDStatus.QuickBlink, moduleNum);
                    hasModule = true;
                }

                // _index is the assembly's position in m_hwAssemblies, assigned by the query
                // callback.
                UpdateSubInstrument(hwAssm._index);

                if (m_updateError)
                {
                    // Undoes the increment that SendAssemblyUpdateRequest made for the failed
                    // attempt. The retry increments the counter again when it sends.
                    Interlocked.Decrement(ref m_statsData._updatedCount);

                    UpdateSubInstrument(hwAssm._index);   // try again
                    if (m_updateError)
                    {
                        Interlocked.Decrement(ref m_statsData._updatedCount);
                        // The second attempt failed too, so its increment is undone and the
                        // assembly is counted as failed instead.
                        Interlocked.Increment(ref m_statsData._failedCount);

                        m_updateFPGAUtils.WriteLineToLogFile("Error - " + hwAssm._targetDescription + " update retry failed. Exiting assembly update process.");
                        MessageLogger.Instance.PublishData("Assembly update of " + hwAssm._targetDescription + " failed twice. The assembly update process is terminating." + Update.LogFileRef, EventLogEntryType.Error);

                        m_updateFPGAUtils.ReportStatusDetail(hwAssm._targetDescription + " updated retry failed. Exiting assembly update process.");
                        m_updateFPGAUtils.WriteLineToLogFile("Update result end.");

                        m_updateFPGAUtils.ReportFailureActions(hwAssm);
                        retVal = -1;
                        // The loop moves on to the remaining targets after a double failure. The
                        // -1 marks the result.
                        continue;
                    }
                }

                // Turns the module LED off only on the paths that reach this point, that is a
                // success or a successful retry.
                if (hasModule)
                {
                    ModuleLedControl.Instance.LedBlink(ModularLEDStatus.Off, moduleNum);
                }
            }

            // Report status before reset relay
            if (xSAConfiguration.Instance.IsProcessConfigDisplayable(m_xsaProcConfig))
            {
                m_updateFPGAUtils.ReportStatusSummary(String.Format(UpdateCustomerText.StatusProcConfigCompletedFormat, this.m_procConfigName));
            }

            // Turns off the configuration-wide blinking started before the loop.
            ModuleLedControl.Instance.LedBlink(ModularLEDStatus.Off, m_xsaProcConfig);
            return retVal;
        }

        /// <summary>
        /// Sends a request when the installed revision differs from the bit file's revision, or
        /// when a forced update is set. Otherwise it counts the assembly as unchanged and reports
        /// NotNeeded. Clearing m_updateError first means a skipped assembly never reads as failed,
        /// so the caller retries only after a real failure.
        /// </summary>
        private void UpdateSubInstrument(int index)
        {
            this.m_updateError = false;

            HWAssembly hwa = this.m_hwAssemblies[index];
            // Read by the completion callback and the simulation to find this assembly.
            m_currentHwAssemblyIndex = index;

            // check if the newed target assembly revision is different from the installed revision - 
            // if so update, if not skip update

            if (0 != string.Compare(hwa._targetRevision, hwa._targetRevInFile))
            {
                SendAssemblyUpdateRequest(hwa);
            }
            else
            {
                if (m_configInfo.ForcedUpdate)
                {
                    SendAssemblyUpdateRequest(hwa);
                }
                else
                {
                    Interlocked.Increment(ref m_statsData._noChangeCount);
                    m_updateFPGAUtils.WriteLineToLogFile(hwa._targetDescription + " update was skipped. The installed version (" + hwa._targetRevision + ") is the same as that in the input file.");
                    MessageLogger.Instance.PublishData("UpdateSubInstrument: Update not required for " + hwa._targetDescription + ". Installed version (" + hwa._targetRevision + ") is the same as that in the target file." + Update.LogFileRef, EventLogEntryType.Information);
                    m_updateFPGAUtils.ReportStatusDetail("Update not required for " + hwa._targetDescription + ". Installed version (" + hwa._targetRevision + ") is the same as that in the target file.");
                    m_updateFPGAUtils.ReportFpgaStatus(hwa, FpgaUpdateStatusEnum.NotNeeded);
                }
            }
        }

        /// <summary>
        /// Starts one update, real or simulated, then blocks until the matching completion signals
        /// m_waitForUpdateComplete. The outcome is left in m_updateError for the caller. Always
        /// returns true.
        /// </summary>
        private bool SendAssemblyUpdateRequest(HWAssembly hwa)
        {
            MessageLogger.Instance.PublishData("SendAssemblyUpdateRequest: Starting update for " + hwa._targetDescription + ". Updating from installed version (" + hwa._targetRevision + ") to " + hwa._targetRevInFile + ".", EventLogEntryType.Information);
            m_updateFPGAUtils.ReportStatusDetail("Updating " + hwa._targetDescription + " assembly...");
            m_updateFPGAUtils.ReportFpgaStatus(hwa, FpgaUpdateStatusEnum.InProgress);
            // Start time that AccumulateFpgaUpdateStats subtracts to measure this update.
            m_startAssemblyUpdateTime = DateTime.Now;

            // update the pass/fail report structure
            Interlocked.Increment(ref m_statsData._updatedCount);

            // SimulateUpdate replaces the physics request with SimulatedUpdateProcess on a
            // thread-pool thread, which signals the same event when it finishes.
            if (m_configInfo.SimulateUpdate)
            {
                ThreadPool.QueueUserWorkItem(new WaitCallback(SimulatedUpdateProcess));
            }
            else
            {
                // The shared request object is pointed at this assembly's bit file and target
                // before each Process call.
                this.m_assemblyUpdateRequest.DataFileName = hwa._filename;
                this.m_assemblyUpdateRequest.TargetLocation = hwa._targetAssembly;
                this.m_assemblyUpdateRequest.Process();
            }

            m_waitForUpdateComplete.WaitOne();
            return true;
        }

        /// <summary>
        /// Simulates an update for the assembly at m_currentHwAssemblyIndex. It sleeps for a time
        /// scaled to the bit file size, records statistics, logs the outcome, reports the status
        /// and then releases the waiting SendAssemblyUpdateRequest.
        /// </summary>
        private void SimulatedUpdateProcess(object state)
        {
            HWAssembly hwa = this.m_hwAssemblies[m_currentHwAssemblyIndex];

            // adjust KB per Second based on size of target file.
            const int DEFAULT_UPDATE_SECONDS = 3;
            int maxSeconds = DEFAULT_UPDATE_SECONDS + 1;
            int updateSeconds = DEFAULT_UPDATE_SECONDS;
            try
            {
                if (File.Exists(hwa._filename))
                {
                    FileInfo fileInfo = new FileInfo(hwa._filename);
                    int fileKbytes = (int)(fileInfo.Length / 1024);
                    int kbPerSecond = 105;
                    // Example: for a 2048 KB file, 2048/105 gives 19 seconds, which exceeds the
                    // 4-second limit. The loop doubles the rate to 210 (9 s, limit 5) and then to
                    // 420 (4 s, limit 6) and stops there.
                    int seconds = (fileKbytes / kbPerSecond);

                    if (seconds > maxSeconds)
                    {
                        do
                        {
                            kbPerSecond = kbPerSecond * 2;
                            maxSeconds++;
                            // The limit grows by one per doubling but stops at 10, so the loop
                            // ends once the time is 10 seconds or less.
                            if (maxSeconds > 10)
                                maxSeconds = 10;
                            seconds = (fileKbytes / kbPerSecond);
                        }
                        while (seconds > maxSeconds);
                    }

                    // Only times above 3 seconds replace the default. In the 2048 KB example, 4
                    // seconds is used and the displayed rate becomes 2048/4 = 512 KB/s. A 100 KB
                    // file gives 0 seconds, so it keeps 3 seconds and shows 33 KB/s.
                    if (seconds > DEFAULT_UPDATE_SECONDS)
                    {
                        updateSeconds = seconds;
                    }

                    kbPerSecond = fileKbytes / updateSeconds;
                    // Files under 3 KB would show a rate of 0, so the rate is floored at 1.
                    if (kbPerSecond < 1)
                    {
                        kbPerSecond = 1;
                    }
                    UpdateInProcessForm.KBytesPerSecond = kbPerSecond;
                }
            }
            catch
            {
            }
            // If the file is missing or cannot be read, the empty catch leaves the 3-second
            // default and no rate is published.
            Thread.Sleep(updateSeconds * 1000);


            // Statistics are accumulated before the outcome is reported, using the start time set
            // by SendAssemblyUpdateRequest.
            AccumulateFpgaUpdateStats(hwa);

            if (m_updateError)
            {
                m_updateFPGAUtils.WriteLineToLogFile("Simulated Fail - " + m_currentTarget.TargetDescription + " update failed. Error: simulated error.");
                MessageLogger.Instance.PublishData("SimulatedUpdateProcess: Simulated " + m_currentTarget.TargetDescription + " update failed. Error: " + this.m_updateErrorMsg + "." + Update.LogFileRef, EventLogEntryType.Error);
                m_updateFPGAUtils.ReportStatusDetail("Simulated: " + hwa._targetDescription + " update failed due to simulated failure.");
            }
            else
            {
                m_updateFPGAUtils.WriteLineToLogFile("Simulated: Pass - " + hwa._targetDescription + " updated to " + hwa._targetRevInFile);
                MessageLogger.Instance.PublishData("SimulatedUpdateProcess: " + hwa._targetDescription + " updated to " + hwa._targetRevInFile + "." + Update.LogFileRef, EventLogEntryType.Information);
                m_updateFPGAUtils.ReportStatusDetail("Simulated: " + hwa._targetDescription + " updated to " + hwa._targetRevInFile + ".");
            }
            m_updateFPGAUtils.ReportFpgaStatus(this.m_hwAssemblies[m_currentHwAssemblyIndex], (this.m_updateError ? FpgaUpdateStatusEnum.Failed : FpgaUpdateStatusEnum.Succeeded));
            // Releases SendAssemblyUpdateRequest, which is blocked waiting for this result.
            m_waitForUpdateComplete.Set();

        }

        /// <summary>
        /// Query callback. It rebuilds m_hwAssemblies from the returned target assemblies,
        /// assigning each one its list position as _index, and signals m_waitForQueryComplete
        /// before it returns.
        /// </summary>
        private void OnAssemblyQueryRequestCompleted(object sender, object msvc)
        {
            // The list is cleared rather than appended to, so a repeated query does not accumulate
            // entries.
            if (m_hwAssemblies == null)
            {
                m_hwAssemblies = new List<HWAssembly>();
            }
            else
            {
                m_hwAssemblies.Clear();
            }

            bool outputMessages = false;
            m_queryrequestResults = msvc as CompleteEventArgs;

            // A missing result or any entry in ResultInformation counts as a physics error. Only
            // the first entry is shown.
            if (m_queryrequestResults == null || m_queryrequestResults.ResultInformation.Length != 0)
            {
                string resultInfo = m_queryrequestResults == null ? "no query result" : m_queryrequestResults.ResultInformation[0].ToString();
                m_updateFPGAUtils.ReportStatusDetail("Physics error: " + resultInfo);
                // On a real update, the error ends the query with an empty list. DoUpdate then
                // treats the empty list as fatal unless the physics is simulated.
                if (!m_configInfo.SimulateUpdate)
                {
                    m_queryrequestResults = null;

                    outputMessages = true;
                    m_waitForQueryComplete.Set();
                    return;
                }
                else
                {
                    m_updateFPGAUtils.ReportStatusDetail("Simulation: ignoring Physics error and creating simulated assembly data");
                    // In simulation, the error is ignored and an empty Query result is created,
                    // which LoadSimulatedHwAssemblies fills below.
                    m_queryrequestResults = new CompleteEventArgs();
                    m_queryrequestResults.CommandExecuted = CommandEnum.Query;
                }
            }

            StringBuilder hwaStr = new StringBuilder();
            if (!outputMessages && m_queryrequestResults.CommandExecuted == CommandEnum.Query)
            {
                // Under SimulateUpdate, simulated assemblies are merged in when the physics itself
                // is simulated or the query returned no targets.
                if (this.m_configInfo.SimulateUpdate &&
                    (xSAConfiguration.Instance.IsSimulatedPhysics ||
                    m_queryrequestResults.TargetAssemblies == null || 
                    m_queryrequestResults.TargetAssemblies.Count == 0))
                {
                    m_updateFPGAUtils.ReportStatusDetail("Creating simulated HW Assemblies");

                    m_queryrequestResults.TargetAssemblies = LoadSimulatedHwAssemblies(m_queryrequestResults.TargetAssemblies);
                }

                if (1 <= m_queryrequestResults.TargetAssemblies.Count)
                {
                    m_updateFPGAUtils.ReportStatusDetail("Following is the description of the " + m_queryrequestResults.TargetAssemblies.Count + " FPGA assemblies found:");
                    // Log the summary details
                    string procName = m_xsaProcConfig.DisplayName;
                    // Generic, any platform.
                    foreach (object passedObject in m_queryrequestResults.TargetAssemblies)
                    {
                        TargetAssembly target = passedObject as TargetAssembly;
                        HWAssembly hwa = new HWAssembly();
                        hwa._targetAssembly = target;
                        hwa._targetSubInstrument = GetTargetSubInstrument(target);
                        hwa._targetDescription = target.TargetDescription;
                        hwa._targetHWIdRev = target.TargetHardwareIdRev;
                        hwa._targetRevision = target.TargetRevision;
                        hwa._targetSpecifier = target.TargetSpecifier;
                        // The filename and file revision start empty. DoAssemblyUpdateRequest
                        // skips any assembly whose filename is still empty.
                        hwa._filename = "";
                        hwa._targetRevInFile = "";
                        // The index equals the list position, which UpdateSubInstrument relies on
                        // when it indexes m_hwAssemblies.
                        hwa._index = m_hwAssemblies.Count;

                        m_hwAssemblies.Add(hwa);
                        // In QueryOnly mode no update follows, so assemblies are reported as Idle
                        // rather than Queued.
                        m_updateFPGAUtils.ReportFpgaStatus(hwa, m_configInfo.QueryOnly ? FpgaUpdateStatusEnum.Idle : FpgaUpdateStatusEnum.Queued);

                        hwaStr.Append(target.TargetDescription);
                        hwaStr.Append("- HWId: " + target.TargetHardwareIdRev);
                        hwaStr.Append(", Rev: " + target.TargetRevision);
                        hwaStr.Append(", Specifier: " + target.TargetSpecifier);
                        hwaStr.AppendLine();
                    }
                    m_updateFPGAUtils.WriteLineToLogFile("Query result begin.");
                    this.m_updateFPGAUtils.WriteToLogFile(hwaStr.ToString());
                    m_updateFPGAUtils.WriteLineToLogFile("Query result end.");
                    m_updateFPGAUtils.ReportStatusDetail(hwaStr.ToString());
                }
                else
                {
                    // No assemblies were found. Only warnings are written, and the empty list
                    // reaches DoUpdate's check.
                    outputMessages = true;
                    m_updateFPGAUtils.WriteLineToLogFile("Query result begin.");
                    m_updateFPGAUtils.WriteLineToLogFile("No FPGA assemblies were found in the query.");
                    m_updateFPGAUtils.WriteLineToLogFile("Query result end.");
                    MessageLogger.Instance.PublishData("OnAssemblyQueryRequestCompleted: No FPGA assemblies found." + Update.LogFileRef, EventLogEntryType.Warning);
                    m_updateFPGAUtils.ReportStatusDetail("No FPGA assemblies detected.");
                }
            }

            m_waitForQueryComplete.Set();

        }

        /// <summary>
        /// Physics calls this when an update request completes. A missing result or a non-empty
        /// ResultInformation means failure, and only its first entry is reported.
        /// </summary>
        private void OnAssemblyUpdateRequestCompleted(object sender, object msvc)
        {
            CompleteEventArgs updaterequestResults = msvc as CompleteEventArgs;

            if (updaterequestResults == null || 0 != updaterequestResults.ResultInformation.Length)
            {
                // m_currentTarget was set by DoAssemblyUpdateRequest before the send, so these
                // messages name the assembly being updated.
                m_updateError = true;
                this.m_updateErrorMsg = updaterequestResults == null ? "no update result" : updaterequestResults.ResultInformation[0].ToString();

                this.m_updateFPGAUtils.WriteLineToLogFile("Fail - " + m_currentTarget.TargetDescription + " update failed. Error: " + this.m_updateErrorMsg);
                MessageLogger.Instance.PublishData("OnAssemblyUpdateRequestCompleted: " + m_currentTarget.TargetDescription + " update failed. Error: " + this.m_updateErrorMsg + "." + Update.LogFileRef, EventLogEntryType.Error);
                m_updateFPGAUtils.ReportStatusDetail(m_currentTarget.TargetDescription + " update failed due to Physics error: " + this.m_updateErrorMsg);
            }
            else
            {
                // Success clears the error state, so the caller's retry check and later reports
                // see a pass.
                m_updateError = false;
                this.m_updateErrorMsg = "";

                HWAssembly hwa = this.m_hwAssemblies[m_currentHwAssemblyIndex];
                string revision = hwa._targetRevInFile;
                string description = hwa._targetDescription;

                // Statistics are accumulated only on success, so failed attempts add neither size
                // nor time.
                AccumulateFpgaUpdateStats(hwa);

                m_updateFPGAUtils.WriteLineToLogFile("Pass - " + description + " updated to " + revision + ". Please reboot the instrument.");
                MessageLogger.Instance.PublishData("OnAssemblyUpdateRequestCompleted: " + description + " updated to " + revision + ". Please reboot the instrument." + Update.LogFileRef, EventLogEntryType.Information);
                m_updateFPGAUtils.ReportStatusDetail(description + " updated to " + revision + ".");
            }
            m_updateFPGAUtils.ReportFpgaStatus(this.m_hwAssemblies[m_currentHwAssemblyIndex], (this.m_updateError ? FpgaUpdateStatusEnum.Failed : FpgaUpdateStatusEnum.Succeeded));
            // Releases SendAssemblyUpdateRequest, which reads m_updateError once its wait returns.
            m_waitForUpdateComplete.Set();
        }

        /// <summary>
        /// Builds the simulated assembly list. Real targets are kept when their hardware ID parses
        /// as a number of at least 0.001, and then fixed entries are added for IDs not already
        /// present. keyList holds the IDs seen so far, which keeps default entries from being added
        /// twice.
        /// </summary>
        private ArrayList LoadSimulatedHwAssemblies(ArrayList originalAssemblyList)
        {
            SortedSet<string> keyList = new SortedSet<string>();
            ArrayList retVal = new ArrayList();
            int numCentaur = 0;
            if (originalAssemblyList != null)
            {
                foreach (object item in originalAssemblyList)
                {
                    TargetAssembly target = item as TargetAssembly;
                    if (target != null &&
                        !String.IsNullOrEmpty(target.TargetHardwareIdRev))
                    {
                        double hwIncrement = 0;
                        // Example: "0000.00" parses to 0 and is dropped, while a target whose ID
                        // parses to 41.01 is kept.
                        if (Double.TryParse(target.TargetHardwareIdRev, out hwIncrement) &&
                            hwIncrement >= 0.001) // only include non-reserved Hw Increments
                        {
                            retVal.Add(target);
                            // numCentaur counts entries with this ID. The blocks below add one
                            // only while the count is zero, or while it is below two for the
                            // option-driven entry.
                            if (target.TargetHardwareIdRev == "0040.01")
                            {
                                numCentaur++;
                            }

                            if (!keyList.Contains(target.TargetHardwareIdRev))
                            {
                                keyList.Add(target.TargetHardwareIdRev);
                            }
                        }
                    }
                }
            }

            AddSimulatedAssembly(keyList, retVal, "Front End Controller", "0041.01");
            AddSimulatedAssembly(keyList, retVal, "LO Synthesizer", "0029.04");
            AddSimulatedAssembly(keyList, retVal, "Digital IF", "0034.03");
            AddSimulatedAssembly(keyList, retVal, "Reference Main", "0036.01");
            AddSimulatedAssembly(keyList, retVal, "Reference Daughter", "0037.01");

            // The larger set of entries is added only for these two model names.
            if (xSAConfiguration.Instance.ModelName == "PXA" || xSAConfiguration.Instance.ModelName == "UXA")
            {
                AddSimulatedAssembly(keyList, retVal, "T2 Digital IF", "0035.02");

                if (numCentaur == 0)  // if one in library ... 
                {
                    AddSimulatedAssembly(keyList, retVal, "Feldspar WBDIF", "0040.01"); // Factory version
                    numCentaur++;
                }

                // BBIQ
                if (this.m_configInfo.HwOption.Contains("BBA"))
                {
                    AddSimulatedAssembly(keyList, retVal, "BBIQ_Digital_0072", "0013.00");
                    AddSimulatedAssembly(keyList, retVal, "BBIQ", "0018.02");
                }

                // CenauriB - Fs in which we have 2
                if (this.m_configInfo.HwOption.Contains("B5X") && numCentaur < 2)
                {
                    // This entry uses specifier "1" and allowDuplicate, so it is added even though
                    // the earlier entry used the same ID.
                    AddSimulatedAssembly(keyList, retVal, "Feldspar WBDIF", "0040.01", true, "1");
                    numCentaur++;
                }

                // All five entries share one ID and pass allowDuplicate, so each one is added.
                AddSimulatedAssembly(keyList, retVal, "AIF255 PSoCA", "0089.03", true);
                AddSimulatedAssembly(keyList, retVal, "AIF255 PSoCMA", "0089.03", true);
                AddSimulatedAssembly(keyList, retVal, "AIF255 PSoCMD", "0089.03", true);
                AddSimulatedAssembly(keyList, retVal, "AIF255 PSoCD", "0089.03", true);
                AddSimulatedAssembly(keyList, retVal, "AIF255 S6 PROM", "0089.03", true);

                // Below is to test  "not available"
                AddSimulatedAssembly(keyList, retVal, "NoFile", "0089.99");
            }

            return retVal;
        }

        /// <summary>
        /// Adds a simulated target unless its ID is already in keyList, and allowDuplicate adds it
        /// anyway. The ID is recorded either way, so later calls for it without allowDuplicate are
        /// skipped.
        /// </summary>
        private void AddSimulatedAssembly(SortedSet<string> keyList, ArrayList retVal, string description, string hwId, bool allowDuplicate = false, string specifier = "")
        {
            TargetAssembly target = CreateSimulatedAssembly(description, hwId, specifier);

            string key = target.TargetHardwareIdRev;

            if (allowDuplicate || !keyList.Contains(key))
            {
                retVal.Add(target);
                if (!keyList.Contains(key))
                    keyList.Add(key);
            }
        }

        /// <summary>
        /// Builds a TargetAssembly with no hardware object. Its specifier is "Simulated" plus the
        /// given suffix, for example "Simulated1".
        /// </summary>
        private TargetAssembly CreateSimulatedAssembly(string description, string hwId, string specifier = "")
        {
            TargetAssembly hwa = new TargetAssembly();
            hwa.TargetHw = null;        //AssemblyUpdateRequest object.
            hwa.UpdateFormat = "xsfv";  //This is the Format that Assembly Update understands
            hwa.TargetDescription = description;
            hwa.TargetHardwareIdRev = hwId;
            hwa.TargetRevision = CreateSimulatedTargetRevision(hwId, description);
            hwa.TargetSpecifier = "Simulated" + specifier;
            return hwa;
        }

        /// <summary>
        /// Chooses the installed revision that a simulated assembly reports. Forced updates always
        /// get 00.00.00.00. Otherwise, in about 70% of calls, the first FpgaFileIndex entry with
        /// the same hardware ID supplies its revision, provided its assembly name is empty or
        /// matches the description. All other calls keep 00.00.00.00.
        /// </summary>
        private string CreateSimulatedTargetRevision(string hwId, string description)
        {
            string ret = "00.00.00.00";

            if (this.m_configInfo.ForcedUpdate)
            {
                return ret;
            }

            if (_randomGenerator.NextDouble() > 0.3)
            {
                foreach (FpgaIndexEntry ie in this.m_configInfo.FpgaFileIndex.FpgaIndex)
                {
                    if (ie.HardwareId == hwId)
                    {
                        if (!string.IsNullOrEmpty(ie.AssemblyName) &&
                            (ie.AssemblyName != description)) continue;

                        ret = ie.Revision;
                        break;
                    }
                    else if (0 < String.Compare(ie.HardwareId, hwId))
                    {
                        // The scan stops at the first entry whose ID sorts after hwId, so it
                        // assumes FpgaIndex is ordered by hardware ID. A matching entry placed
                        // after a larger ID is not found.
                        break;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Adds the bit file's byte length and the time elapsed since m_startAssemblyUpdateTime to
        /// the shared totals. If the file is missing or unreadable, FileInfo.Length throws and the
        /// error is reported, leaving both totals unchanged.
        /// </summary>
        private void AccumulateFpgaUpdateStats(HWAssembly hwa)
        {
            try
            {
                FileInfo fi = new FileInfo(hwa._filename);
                Interlocked.Add(ref m_statsData._cummulativeUpdatedFpgaSize, fi.Length);

                lock (_stateLock)
                {
                    TimeSpan updateFpgaTime = DateTime.Now - this.m_startAssemblyUpdateTime;
                    m_statsData._cummulativeFpgaUpdateTime = m_statsData._cummulativeFpgaUpdateTime.Add(updateFpgaTime);
                }
            }
            catch (Exception err)
            {
                m_updateFPGAUtils.ReportException("AccumulateFpgaUpdateStats", "Accumulate FPGA update stats", err);
            }
        }

        /// <summary>
        /// The physics implementation chosen in the constructor, readable by derived classes.
        /// </summary>
        protected PhysicsImplementationEnum PhysicsImplementation
        {
            get { return m_physicsImpl; }
            private set { m_physicsImpl = value; }
        }
        #endregion

        #region Methods - Can be configurable or different in derived class for migration.

        /// <summary>
        /// Virtual hook. The base accepts every implementation except Legacy.
        /// </summary>
        protected virtual bool ValidatePhysicsImplementation()
        {
            return (PhysicsImplementationEnum.Legacy != PhysicsImplementation);  //Update do not support legacy mode
        }

        #endregion
    }
}
