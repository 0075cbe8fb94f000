/*
 * Coordinates physical and logical license decisions. The constructor connects to
 * AgilentLicenseProvider, then builds four physical license sources (installed, module,
 * bundle-authorized and service-enabled) and registers each by its source; an early return on
 * connection failure leaves them unbuilt. Load methods fill _physicalFeatures from factory or
 * reflected assemblies and _logicalFeatures from logical license assemblies. Definitions that no
 * source authorizes wait in m_uninstalledPhysicalLicenses until one does. Most IsLicenseInstalled
 * overloads ask the sources in the order installed, module, bundle, service. Provider events are
 * held until all four caches exist, then become queued reevaluations that update license state and
 * notify subscribers.
 */
namespace Agilent.SA.LicenseHandler
{
    using Agilent.SA.InstInterfaces;
    using Agilent.SA.LicenseCommonInterfaces;
    using Agilent.SA.LicenseHandlerInterfaces;
    using Agilent.SA.LogicalLicenseInterfaces;
    using Agilent.SA.PhysicalLicenseInterfaces;
    using Agilent.SA.PhysicalLicenses;
    using Agilent.SA.SystemInternal;
    using System.Collections.Specialized;
    using Keysight.Ccl.Licensing.Api.Full;
    using Keysight.SA.InstConfInterfaces;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Security.AccessControl;
    using System.Security.Cryptography;
    using System.Security.Principal;
    using System.Text;
    using System.Threading;
    using Agilent.Sa.SystemBase;
    using Keysight.Ccl.Licensing.Api;

    /// <summary>
    /// Implements both the physical and logical handler interfaces on one object. The constructor
    /// adds handlers to static AgilentLicenseProvider events, so an instance stays reachable
    /// through those events until Dispose removes them; owners must call Dispose when they are
    /// finished with it.
    /// </summary>
    public class LicenseHandler : ILicenseHandler, ILogicalLicenseHandler, IDisposable
    {
        /// <summary>
        /// Version assumed when option text carries none and no defined or installed version is
        /// found. It is also the default version of CustomerLicenseInfo and the fixed version used
        /// by ModuleLicenseValidatorProxy.
        /// </summary>
        public const string DefaultLicenseVersion = "1.000";
        /// <summary>
        /// Expiry field written into generated license lines when the property text gives no date,
        /// and the default expiration of bundle-sourced CustomerLicenseInfo entries.
        /// </summary>
        public const string PermanentTag = "permanent";
        // This is the debug switch for all instances of the license handler.  Use 
        // System.Diagnostics.Trace.WriteLineIf(m_debug.TraceVerbose... to see all debug output.
        protected static TraceSwitch m_debug = new TraceSwitch("LicenseHandler", "Control debug output from LicenseHandler instances");

        // Allow continuation or full-length line in license file.
        private const int LicenseFile_AddContinuationLineLength = 60;
        /// <summary>
        /// Joins the wrapped pieces of a generated license line. Each piece after the first is
        /// preceded by a space, a backslash, a newline and a tab, so the pieces read back as one
        /// logical line.
        /// </summary>
        private static readonly string LicenseFile_LineContinuationString = " \\" + Environment.NewLine + "\t";

        /// <summary>
        /// Separators between feature and version in option text, so both "F1:2.0" and "F1,2.0"
        /// split into feature F1 and version 2.0.
        /// </summary>
        private static readonly char[] ParseOptionDelimiters = { ',', ':' };
        /// <summary>
        /// Separates the base id from the option code inside a feature name: "BASE-OPT" splits into
        /// "BASE" and "OPT", and the part after the first dash is taken as the option code.
        /// </summary>
        private static readonly char[] FeatureBaseFromOptionDelimiters = { '-' };

        const string m_defaultPhysicalLicenseFiles = "Agilent.SA.PhysicalLicenses";
        const string m_defaultLogicalLicenseFiles = "Agilent.SA.LogicalLicenses";

        /// <summary>
        /// Random mask drawn once per process and shared by every instance. Each instance mangles
        /// its key constants with it, and the same mask is handed to ServiceEnabledLicenseCache
        /// together with the mangled arrays.
        /// </summary>
        static int m_keyMask = Xsa.SystemConfig.KeyMangler.GenericRandomSequence.Next();

        /// <summary>
        /// Mangled key material created per instance from the static mask; its only consumer here
        /// is the ServiceEnabledLicenseCache built in CreateInstalledLicensesCache.
        /// </summary>
        int[] m_keyHI = Xsa.SystemConfig.KeyMangler.MangleIntegers(Xsa.SystemConfig.MangledKeyConstants.Key1_HI, LicenseHandler.m_keyMask);
        byte[] m_keyBF = Xsa.SystemConfig.KeyMangler.MangleBytes(Xsa.SystemConfig.MangledKeyConstants.Key1_BF, LicenseHandler.m_keyMask);

        /// <summary>
        /// Defined physical licenses keyed by feature and version. SetPhysicalLicenses writes
        /// states under its StateLock, GetInstalledCustomerLicenseInfo reads under the same lock,
        /// and Dispose unregisters the lock.
        /// </summary>
        private PhysicalLicenseTable _physicalFeatures = new PhysicalLicenseTable();
        /// <summary>
        /// Logical licenses keyed by feature name. Loading, lookups and subscriptions lock
        /// _logicalLicenseState. Reloading an assembly replaces an entry with the same feature and
        /// disposes the old one.
        /// </summary>
        private SortedDictionary<string, ILogicalLicense> _logicalFeatures = new SortedDictionary<string, ILogicalLicense>();

        private object _logicalLicenseState = new object();

        /// <summary>
        /// Raised synchronously from OnTimeRollbackDetected; callers attach through
        /// SubscribeToTimeRollbackedEvent.
        /// </summary>
        private event EventHandler TimeRollbackedEvent;

        /// <summary>
        /// Diagnostic licenses enabled through InstallDiagLicenseFile, held only in memory.
        /// GetDiagLicenseFeatureList appends their features, and HandleDiagLicenseFile drops
        /// entries when it disables a license.
        /// </summary>
        private Dictionary<PhysicalLicenseKey, ServiceEnabledLicenseInfo> m_diagLicenses = new Dictionary<PhysicalLicenseKey, ServiceEnabledLicenseInfo>();

        private TripleDESCryptoServiceProvider m_des = new TripleDESCryptoServiceProvider();

        /// <summary>
        /// Set once AgilentLicenseProvider.Init succeeds. While it is false, AlpEventInProcess
        /// reports true, so WaitForAlpEventComplete always runs out its whole timeout.
        /// </summary>
        private bool m_alpInitialized;
        /// <summary>
        /// Set first in Dispose. The delayed-event drain loop and both reevaluation callbacks stop
        /// doing work once it is true.
        /// </summary>
        private bool m_disposed;

        /// <summary>
        /// Definitions that are known but not yet authorized, sorted by key so
        /// FindPhysicalLicenseInUninstalledList can binary search them; the list is its own lock.
        /// An entry leaves the list when a source authorizes it and a physical license is created
        /// from it. Entries with version "*" stay as templates for further versions.
        /// </summary>
        private SortedList<PhysicalLicenseKey, IPhysicalLicenseCreationInfo> m_uninstalledPhysicalLicenses
                        = new SortedList<PhysicalLicenseKey, IPhysicalLicenseCreationInfo>();
        /// <summary>
        /// One provider per license source. DoSetPhysicalLicenses maps each
        /// CustomerLicenseInfo.LicenseSource to its provider through this map, and Dispose clears
        /// it first.
        /// </summary>
        private SortedDictionary<LicenseSourceEnum, IPhysicalLicenseProvider> _physicalLicenseProviders
                        = new SortedDictionary<LicenseSourceEnum, IPhysicalLicenseProvider>();

        /// <summary>
        /// The first loaded factory that implements IModelPhysicalLicenseFactory. It drives
        /// PassesModelFilter and ValidateModelNumber; while it is null, every feature passes the
        /// filter.
        /// </summary>
        private IModelPhysicalLicenseFactory _modelPhysicalLicenseFactory = null;

	    /// <summary>
	    /// Bundle whose feature equals the model number. AddPhysicalLicense keeps it here instead
	    /// of in _physicalFeatures, and SetModelBasedBundleState drives its state from
	    /// ModelNumberIsValid.
	    /// </summary>
	    private Agilent.SA.PhysicalLicenseInterfaces.IPhysicalLicense m_modelBasedBundle = null;

        const string m_name = "LicensingService";

        /// <summary>
        /// Read in the constructor after the provider connection; an early constructor return
        /// leaves it null.
        /// </summary>
        private readonly string m_modelNumber;
        /// <summary>
        /// Starts as the negation of ModelRequiresValidation, which returns false, so it starts
        /// true. Factory loads run ValidateModelNumber only while it is false.
        /// </summary>
        private bool m_modelNumberValidated;
        /// <summary>
        /// Feature descriptions for GetDescription. Dispose sets it to null, after which
        /// GetDescription returns null.
        /// </summary>
        private LicenseDescriptions m_licenseDictionary;
        private InstalledLicensesCache m_installedLicensesCache;
        private BundleAuthorizedLicenseCache m_bundleAuthorizedLicenseCache;
        private ServiceEnabledLicenseCache m_serviceEnabledLicenseCache;
        private ModularSAModuleLicenseManager m_modularSaLicenseCache;
        private List<ModularSAModuleLicenseManager> m_allModularSALicenseCaches;

        /// <summary>
        /// Guarded by m_hwPhysicalLicenseLock. Once it is set, LoadHwPhysicalLicensesViaFactory
        /// returns the stored result in m_usedHwPhysicalLicenseFactory instead of loading again.
        /// </summary>
        private bool m_hwPhysicalLicenseFactoryInvoked;
        private bool m_usedHwPhysicalLicenseFactory;
        private object m_hwPhysicalLicenseLock = new object();

        /// <summary>
        /// Receives reevaluation actions from the license event handlers and from the storage
        /// coordinator; disposed in Dispose.
        /// </summary>
        private QueuedLicenseActionManager _licenseActionQueue = new QueuedLicenseActionManager();

        /// <summary>
        /// Number of provider event handlers currently running, changed only through Interlocked.
        /// Any nonzero value makes AlpEventInProcess true.
        /// </summary>
        private long m_alpEventsInProcess = 0;
        /// <summary>
        /// Provider events that arrived before IsStartupComplete, in arrival order. The list is
        /// locked on itself, and ProcessDelayedAlpEvents removes entries from the front and replays
        /// them.
        /// </summary>
        private List<DelayedAlpEventEntry> m_delayedAlpEvents = new List<DelayedAlpEventEntry>();

        /// <summary>
        /// Selects which handler ProcessDelayedAlpEvents calls when it replays a held event.
        /// </summary>
        private enum DelayedAlpEventType
        {
            Installed = 0,
            Removed,
            Expired
        }

        /// <summary>
        /// Immutable record of one held provider event, pairing the handler to call with the
        /// license the event carried.
        /// </summary>
        private class DelayedAlpEventEntry
        {
            public DelayedAlpEventEntry(DelayedAlpEventType eventType, AgilentLicense changedLicense)
            {
                m_eventType = eventType;
                m_changedLicense = changedLicense;
            }

            public DelayedAlpEventType EventType => m_eventType;
            public AgilentLicense ChangedLicense => m_changedLicense;

            public override string ToString() => $"{m_changedLicense} - {m_eventType}";

            private DelayedAlpEventType m_eventType;
            private AgilentLicense m_changedLicense;
        }

        /// <summary>
        /// Runs the setup steps in order: connect to the license provider, subscribe to its events,
        /// sync the HostID, load descriptions, record the model number and build the license
        /// caches. Connection failures other than ArgumentException are retried every minute for
        /// ten minutes. An ArgumentException or a timeout returns early, leaving the model number,
        /// descriptions and caches unset, so IsStartupComplete never becomes true for that
        /// instance. Without initialized secure storage the provider is skipped, but the rest of
        /// setup still runs with m_alpInitialized false.
        /// </summary>
        public LicenseHandler()
        {
            // Log timing information
            DateTime t0 = DateTime.Now;

            // Track whether or not to try again and for how long (TORO 877061)
            bool tryAgain = true;
            // Retry budget of 600000 ms. If each attempt fails at once, attempts happen near
            // minutes 0, 1 and so on up to 10, and the first failure measured past 600000 ms ends
            // the loop.
            double timeout = 10 * 60 * 1000;        // ten minutes, in milliseconds

            // Created with CreateTimer instead of ConditionallyCreateTimer, so its start and stop
            // lines are traced whatever the switch level.
            DiagTimer acpInitTimer = DiagTimer.CreateTimer("AgilentLicenseProvider.Init()");
            // The configuration and its secure storage flag must both be ready before the provider
            // is touched.
            if (IsControllerSecureStorageInitialized)
            {
                do
                {
                    try
                    {
                        AgilentLicenseProvider.Init();
                        m_alpInitialized = true;
                    }
                    catch (ArgumentException ex)
                    {
                        // An ArgumentException is not retried. It is published and the constructor
                        // returns at once, skipping every later setup step.
                        MessageLogger.Instance.PublishException("LicenseHandler - ALP.Init() ArgumentException", ex);
                        acpInitTimer.Stop($"{ex.GetType().Name}, failed to connect");
                        return;
                    }
                    catch (LicenseServerConnectionFailureException connFail)
                    {
                        // RetryOnAlpInitError decides from the time elapsed since t0 whether
                        // another attempt is allowed. Connection failures and any other exception
                        // are handled alike.
                        tryAgain = RetryOnAlpInitError(t0, connFail, timeout);
                    }
                    catch (Exception ex)
                    {
                        tryAgain = RetryOnAlpInitError(t0, ex, timeout);
                    }

                    // TORO 877061: Keep retrying until ALP connects or the timeout has
                    // elapsed; after the timeout, continue with no licenses.
                    if (!m_alpInitialized)
                    {
                        if (tryAgain)
                        {
                            // The pause is a fixed minute, however long the failed attempt took.
                            Thread.Sleep(60000);            // check again in one minute
                        }
                        else
                        {
                            // On timeout the constructor returns with no licenses and skips the
                            // later setup steps, as the ArgumentException path does.
                            acpInitTimer.Stop("timed out trying to connect");
                            return;
                        }
                    }
                } while (!m_alpInitialized);

                try
                {
                    // Subscriptions are made only after a successful Init. Until all four caches
                    // exist, each handler defers its event through DelayAlpEntryProcessing.
                    AgilentLicenseProvider.LicenseRemovedEvent += OnLicenseRemoved;
                    AgilentLicenseProvider.LicenseInstalledEvent += OnLicenseInstalled;
                    AgilentLicenseProvider.LicenseExpiredEvent += OnLicenseExpired;
                    AgilentLicenseProvider.TimeRollbackEvent += OnTimeRollbackDetected;
                }
                catch (Exception ex)
                {
                    MessageLogger.Instance.PublishException("Failed to subscribe to AgilentLicenseProvider events", ex);
                }

                // The xSAConfiguration service may have been initialized late.
                // If so, we sync up the HostID here.
                try
                {
                    if (xSAConfiguration.IsLoaded)
                    {
                        var maint = xSAConfiguration.MaintenanceInstance;
                        if (maint != null)
                        {
                            // The provider's HostId overwrites the maintenance copy only when the
                            // two differ.
                            string hostId = AgilentLicenseProvider.HostId;
                            if (maint.HostId != hostId)
                            {
                                maint.HostId = hostId;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageLogger.Instance.PublishException("Failed to validate HostID after AgilentLicenseProvider.Init()", ex);
                }
            }
            else
            {
                string message = "SecureStorage has not been initialized, defaulting to no licenses available";
                MessageLogger.Instance.PublishData(message, EventLogEntryType.Warning);
                Trace.WriteLine("SecureStorage has not been initialized, defaulting to no licenses available", m_debug.DisplayName);
            }
            acpInitTimer.Stop();

            DiagTimer descLoadTimer = DiagTimer.ConditionallyCreateTimer("Load License Descriptions");
            // ReportException is passed in as the error callback for description loading.
            m_licenseDictionary = new LicenseDescriptions(m_debug, ReportException);
            if (descLoadTimer != null)
            {
                descLoadTimer.Stop();
            }

            GetIACHandle();

            m_modelNumber = Agilent.SA.SystemApplication.SystemInfo.ModelNumber;
            // Copied into the static PhysicalLicenseFactoryBase.ModelNumber before any factory is
            // loaded.
            PhysicalLicenseFactoryBase.ModelNumber = m_modelNumber;
            PhysLicFeatureTemplates.Serve();

            m_modelNumberValidated = ! ModelRequiresValidation();

            // Runs last because the caches need m_modelNumber and m_alpInitialized.
            CreateInstalledLicensesCache();
        }

        /// <summary>
        /// True only when xSAConfiguration is loaded and reports controller secure storage as
        /// initialized. The constructor and Dispose both gate their provider calls on it.
        /// </summary>
        private static bool IsControllerSecureStorageInitialized
        {
            get { return xSAConfiguration.IsLoaded && xSAConfiguration.Instance.IsControllerSecureStorageInitialized; }
        }

        /// <summary>
        /// Fixed to false, so ValidateModelNumber returns true at once and m_modelNumberValidated
        /// starts true.
        /// </summary>
        private bool ModelRequiresValidation()
        {
            // INSTR-172601 - Model validation is disabled
            return false;
        }

        /// <summary>
        /// Decides whether the constructor keeps retrying by comparing the time elapsed since
        /// startTime with timeout in milliseconds. Past the timeout, the exception is published and
        /// false is returned. Otherwise a warning with the formatted exception is published and
        /// true is returned. Elapsed time is reported in minutes with one decimal, so 150 seconds
        /// reads as 2.5.
        /// </summary>
        private static bool RetryOnAlpInitError(DateTime startTime, Exception ex, double timeout)
        {
            TimeSpan elapsed = DateTime.Now - startTime;
            string message = string.Format("LicenseHandler failed to connect to Agilent License Service after {0} minutes.", elapsed.TotalMinutes.ToString("0.0"));

            if (elapsed.TotalMilliseconds > timeout)
            {
                MessageLogger.Instance.PublishException(message, ex);
                return false;
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(message);
            sb.AppendLine("Will wait and try again.");
            sb.AppendLine();
            sb.Append(MessageLogger.ExceptionToFormattedString(ex));
            MessageLogger.Instance.Publish(sb.ToString(), EventLogEntryType.Warning);
            return true;
        }

        private void GetIACHandle()
        {
        }

        /// <summary>
        /// Tears down in a fixed order: mark disposed, clear the providers, release the caches and
        /// the action queue, and remove the provider event handlers. When secure storage is
        /// initialized, it then waits up to five seconds for events in progress and calls
        /// AgilentLicenseProvider.Finish. References are dropped last. A second call returns at
        /// once.
        /// </summary>
        public void Dispose()
        {
            if (m_disposed)
            {
                return;
            }

            // Set before anything else, so the delayed-event drain and the queued reevaluation
            // callbacks stop working during teardown.
            m_disposed = true;

            // Don't process license events during dispose
            _physicalLicenseProviders.Clear();

            if (m_installedLicensesCache != null)
            {
                // The installed cache is only told the provider is going away; it is not disposed
                // here.
                m_installedLicensesCache.SetAlpDisposed();
            }

            if (m_bundleAuthorizedLicenseCache != null)
            {
                m_bundleAuthorizedLicenseCache.Dispose();
            }

            if (m_serviceEnabledLicenseCache != null)
            {
                m_serviceEnabledLicenseCache.Dispose();
            }

            // In firmware >= C.06.00 the SA app's only allocate one instance of ModularSALicenseCache,
            // but the app's may have temporarily allocated more instances.  Cleanup them up.
            if (m_allModularSALicenseCaches != null)
            {
                // Extra module caches are disposed here, skipping the primary one, which is
                // disposed separately below so it is disposed only once.
                foreach (ModularSAModuleLicenseManager cache in m_allModularSALicenseCaches)
                {
                    if (cache != m_modularSaLicenseCache && cache != null)
                    {
                        cache.Dispose();
                    }
                }
                m_allModularSALicenseCaches = null;
            }
            
            if (m_modularSaLicenseCache != null)
            {
                m_modularSaLicenseCache.Dispose();
            }

            _licenseActionQueue.Dispose();

            // Mirrors the constructor's gate, so event handlers are removed and Finish is called
            // on the same condition under which they were set up.
            if (IsControllerSecureStorageInitialized)
            {
                try
                {
                    AgilentLicenseProvider.LicenseRemovedEvent -= OnLicenseRemoved;
                    AgilentLicenseProvider.LicenseInstalledEvent -= OnLicenseInstalled;
                    AgilentLicenseProvider.LicenseExpiredEvent -= OnLicenseExpired;
                    AgilentLicenseProvider.TimeRollbackEvent -= OnTimeRollbackDetected;
                }
                catch (Exception ex)
                {
                    MessageLogger.Instance.PublishException("Failed to unsubscribe from AgilentLicenseProvider events", ex);
                }

                // Allow several seconds for any pending notifications to complete.
                if (AlpEventInProcess)
                {
                    // Handlers are removed first, so no new event starts. WaitForAlpEventComplete
                    // then polls every 100 ms for up to five seconds.
                    WaitForAlpEventComplete(5.0);
                }

                try
                {
                    AgilentLicenseProvider.Finish();
                }
                catch (Exception ex)
                {
                    MessageLogger.Instance.PublishException("Caught exception in AgilentLicenseProvider.Finish()", ex);
                }
            }

            _modelPhysicalLicenseFactory = null;
            m_licenseDictionary = null;
            m_uninstalledPhysicalLicenses = null;

            // Detaches the table's state lock as the final step.
            _physicalFeatures.UnregisterStateLock();
        }

        /// <summary>
        /// Exposes the shared trace switch to the nested helper classes and to other code that
        /// traces under the same display name.
        /// </summary>
        public static System.Diagnostics.TraceSwitch DebugSwitch   { get { return m_debug; } }

        /// <summary>
        /// Turns option text into a PhysicalLicenseKey. The first token, trimmed and upper-cased,
        /// is the feature. The second token, when present, is the version, and "*" resolves to the
        /// latest known version. Without a version the latest known one is used, falling back to
        /// DefaultLicenseVersion. For example, "f1:*" with defined versions 1.0 and 2.0 gives
        /// F1:2.0, and "f1" with none gives F1:1.000. When checkUninstalled is true, matching
        /// uninstalled definitions are promoted before and after the version is resolved. Text with
        /// no tokens, such as "", is kept raw as the feature.
        /// </summary>
        private PhysicalLicenseKey ParseOption(string option, bool checkUninstalled)
        {
            PhysicalLicenseKey result = null;
            string[] token = option.Split(ParseOptionDelimiters, StringSplitOptions.RemoveEmptyEntries);
            string feature = option;
            string version = string.Empty;

            if (token.Length != 0)
            {
                feature = token[0].Trim().ToUpper();
            }

            if (token.Length > 1)
            {
                version = token[1].Trim().ToUpper();
                // Support * for the version.
                if (version == "*")
                {
                    version = GetPhysicalLatestVersion(feature);
                }
            }
            else
            {
                if (checkUninstalled)
                {
                    // Promoting any uninstalled "*" definition first puts the feature into
                    // _physicalFeatures, where GetPhysicalLatestVersion can find its versions.
                    CheckForUninstalledValidLicense(new PhysicalLicenseKey(feature, "*"));
                }

                version = GetPhysicalLatestVersion(feature);
            }

            // An empty or blank result from either path becomes DefaultLicenseVersion.
            if (string.IsNullOrWhiteSpace(version))
            {
                version = DefaultLicenseVersion;
            }

            result = new PhysicalLicenseKey(feature, version);

            if (checkUninstalled)
            {
                // A second promotion with the resolved version, so an explicit version also gets a
                // physical license when a source authorizes it.
                CheckForUninstalledValidLicense(result);
            }
            return result;
        }

        private string[] GetPhysicalLicenseFileList(string names)
        {
            return names.Split(';');
        }

        /// <summary>
        /// Finds the highest version of a feature among the defined physical licenses. Features are
        /// compared trimmed and case-insensitively. Versions are compared as numbers parsed with
        /// the invariant culture, so 10.0 beats 2.000 although it sorts lower as text. The winning
        /// version's original text is returned. When no defined license matches, valid installed
        /// licenses are searched the same way. A version text that does not parse as a number makes
        /// double.Parse throw.
        /// </summary>
        private string GetPhysicalLatestVersion(string feature)
        {
            string latestVer = "";
            Double doubleVer = double.MinValue;
            var keyList = GetPhysicalLicenseList();

            for (int i = 0; i < keyList.Length; i++)
            {
                if (keyList[i].Feature.Trim().ToUpper().Equals(feature.Trim().ToUpper()))
                {
                    double feat = double.Parse(keyList[i].VersionText, CultureInfo.InvariantCulture);
                    if (feat > doubleVer)
                    {
                        doubleVer = feat;
                        latestVer = keyList[i].VersionText;
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(latestVer))
            {
                latestVer = GetMissedPhysicalLicenseLatestVersion(feature);
            }
            
            return latestVer;
        }

        /// <summary>
        /// Fallback for GetPhysicalLatestVersion that looks only at valid licenses in the installed
        /// cache. A null cache list gives an empty string, and so does no match.
        /// </summary>
        private string GetMissedPhysicalLicenseLatestVersion(string featureIn)
        {
            InstalledLicense[] installedLicenses = m_installedLicensesCache.GetInstalledLicenses();
            if (installedLicenses == null)
            {
                return "";
            }

            var latestVer = "";
            double doubleVer = double.MinValue;
            for (int i = 0; i < installedLicenses.Length; i++)
            {
                if (installedLicenses[i].Feature.Trim().ToUpper().Equals(featureIn.Trim().ToUpper()) && installedLicenses[i].IsValid)
                {
                    var feat = double.Parse(installedLicenses[i].Version.Trim(), CultureInfo.InvariantCulture);
                    if (feat > doubleVer)
                    {
                        doubleVer = feat;
                        latestVer = installedLicenses[i].Version;
                    }
                }
            }
            return latestVer;
        }

        // Independent of VinD (TORO 751878)
        private void CreateInstalledLicensesCache()
        {
            DiagTimer timer = DiagTimer.ConditionallyCreateTimer("Create controller license cache");
            m_installedLicensesCache = new InstalledLicensesCache(m_alpInitialized);
            AddPhysicalLicenseProvider(m_installedLicensesCache);

            InstalledLicenseStorageCoordinator coordinator = new InstalledLicenseStorageCoordinator(this);

            m_bundleAuthorizedLicenseCache = new BundleAuthorizedLicenseCache(coordinator);
            AddPhysicalLicenseProvider(m_bundleAuthorizedLicenseCache);

            // The service cache receives the mangled key arrays together with the static mask they
            // were mangled with.
            m_serviceEnabledLicenseCache = new ServiceEnabledLicenseCache(coordinator, m_keyHI, m_keyBF, LicenseHandler.m_keyMask);
            AddPhysicalLicenseProvider(m_serviceEnabledLicenseCache);

            if (timer != null)
            {
                timer.Stop();
            }

            timer = DiagTimer.ConditionallyCreateTimer("Create modular license cache", "", TraceLevel.Verbose);

            ModularSAReporting.Setup(MessageLogger.Instance.PublishException, m_debug, null);   //TDR 62291

            // The module license manager is handed the HostID, which is a combo of the
            // controller's Model and Serial Number.

            string model = m_modelNumber;
            string serial = string.Empty;
            IxSAProcessConfiguration processConfig = null;

            if (xSAConfiguration.IsLoaded && xSAConfiguration.Instance.CurrentProcessConfigName != "N/A")
            {
                processConfig = xSAConfiguration.MaintenanceInstance.GetMaintenanceInterface(xSAConfiguration.Instance.CurrentProcessConfig);
                if (processConfig != null)
                {
                    // An empty HostIdModel falls back to the controller model. The serial is taken
                    // as configured, even when it is empty.
                    model = processConfig.HostIdModel;
                    if (string.IsNullOrEmpty(model))
                    {
                        model = m_modelNumber;
                    }
                    serial = processConfig.HostIdSerialNumber;
                }
            }
            
            // The proxy lets the module manager check installed licenses and delete module upgrade
            // features through this handler.
            m_modularSaLicenseCache = new ModularSAModuleLicenseManager(model, serial, new ModuleLicenseValidatorProxy(this));

            AddPhysicalLicenseProvider(m_modularSaLicenseCache);

            // Update the module related secure storage states if a module is connected
            if (processConfig != null && processConfig.HostIdEnabled)
            {
                // The module secure storage flag is updated from the module manager only when the
                // process configuration has HostId enabled.
                var maint = xSAConfiguration.MaintenanceInstance.GetMaintenanceInterface(processConfig);
                maint.IsModuleSecureStorageInitialized = m_modularSaLicenseCache.ModuleInitialized;
            }

            if (timer != null)
            {
                timer.Stop();
            }
        }

        /// <summary>
        /// Registers a source under its ProviderSource; a second provider for the same source is
        /// ignored. The cast assumes the source also implements IPhysicalLicenseProvider and throws
        /// InvalidCastException when it does not.
        /// </summary>
        private void AddPhysicalLicenseProvider(IPhysicalLicenseSource provider)
        {
            if (!_physicalLicenseProviders.ContainsKey(provider.ProviderSource))
            {
                _physicalLicenseProviders.Add(provider.ProviderSource, (IPhysicalLicenseProvider)provider);
            }
        }

        // Independent of VinD (TORO 751878)
        private void LoadAndCreatePhysicalLicenses(string[] nameList)
        {
            // Each assembly is loaded in its own try block, so a failing name is published and the
            // remaining names still load.
            for (int i = 0; i < nameList.Length; i++)
            {
                string filename = nameList[i];

                try
                {
                    LoadAndCreatePhysicalLicenses(filename);
                }
                catch (Exception ex)
                {
                    MessageLogger.Instance.PublishException("Failed to load the Assembly of " + filename, ex);
                }
            }
        }

        // Independent of VinD (TORO 751878)
        private void LoadAndCreatePhysicalLicenses(string filename)
        {
            // Reflection path for physical licenses. Each type that carries a
            // LicensedFeatureAttribute is checked for authorization. Unauthorized types go to the
            // uninstalled list. Authorized, concrete IPhysicalLicense types that pass the model
            // filter are created and added with replaceExisting true, so they override an earlier
            // definition with the same key. A type without the attribute yields a null creation
            // info. IsLicenseInstalled treats that as not installed and
            // AddToUninstalledPhysicalLicenses ignores it, so such types are skipped.
            Assembly myAssembly = Assembly.Load(filename);
            // The assembly's public key token is stamped on every license it supplies; the secure
            // subscribe methods compare against it.
            string token = GetPublicKeyToken(myAssembly.FullName);

            Trace.WriteLine("Loading PhysicalLicenses via Reflection from " + myAssembly.GetName() + "; deprecated, use PhysicalLicenseFactories instead", m_debug.DisplayName);

            // Loop through each class in the assembly, add each license class we find.
            Type[] types = myAssembly.GetTypes();
            foreach (Type type in types)
            {
                // Get the license creation info even before we know if it's installed.
                IPhysicalLicenseCreationInfo createInfo = MakePhysicalLicenseCreateInfo(type);

                // VinD is never required (TORO 719399)
                bool isInstalled = IsLicenseInstalled(createInfo, true);

                if (!isInstalled)
                {
                    AddToUninstalledPhysicalLicenses(createInfo);
                    continue;
                }

                // The interface is looked up by its full name, so the type must implement
                // IPhysicalLicense under exactly that name.
                Type isPhysicalLicense = type.GetInterface(typeof(IPhysicalLicense).ToString());
                if (isPhysicalLicense != null && !type.IsAbstract)
                {
                    string myClass = type.ToString();

                    // CreateInstance needs a parameterless constructor. It returns null when the
                    // type name is not found, and the next check covers that case.
                    IPhysicalLicense license = (IPhysicalLicense)myAssembly.CreateInstance(myClass);

                    // Also filter for Model number family prefix
                    if (license != null && PassesModelFilter(license.Feature))
                    {
                        AddPhysicalLicense(license, token, true);
                    }
                }
            }
        }

        /// <summary>
        /// Stamps the public key token and registers the license. Model-based bundles go to
        /// AddModelBasedBundle and never enter _physicalFeatures. Callers should keep the returned
        /// object, because the bundle path may return an already registered bundle instead of the
        /// argument.
        /// </summary>
        private IPhysicalLicense AddPhysicalLicense(IPhysicalLicense feature, string publicKeyToken, bool replaceExisting)
        {
            feature.PublicKeyToken = publicKeyToken;

            if (feature.IsModelBasedBundle)
            {
                return AddModelBasedBundle(feature, replaceExisting);
            }

            _physicalFeatures.Add(feature, replaceExisting);
            return feature;
        }

        /// <summary>
        /// Accepts a bundle only when its feature equals the model number exactly. When a bundle
        /// already exists, replaceExisting decides whether the new one replaces it or the existing
        /// one is returned unchanged. A new or replacing bundle then gets its state from
        /// SetModelBasedBundleState; a kept existing bundle is returned before that step.
        /// </summary>
        private IPhysicalLicense AddModelBasedBundle(IPhysicalLicense feature, bool replaceExisting)
        {
            if (!feature.IsModelBasedBundle)
            {
                return feature;
            }

            if (feature.Feature != m_modelNumber)
            {
                Trace.WriteLineIf(m_debug.TraceWarning, string.Format("ModelBasedBundle.Feature '{0}' does not match Model Number '{1}'. Ignoring this bundle.", feature.Feature, m_modelBasedBundle), m_debug.DisplayName);
                return feature;
            }

	        if (m_modelBasedBundle != null)
	        {
		        if (replaceExisting)
		        {
			        m_modelBasedBundle = feature;
			        Trace.WriteLineIf(m_debug.TraceInfo, "Replaced ModelBasedBundle: " + m_modelBasedBundle, m_debug.DisplayName);
		        }
		        else
		        {
			        Trace.WriteLineIf(m_debug.TraceInfo, "Keeping pre-existing ModelBasedBundle: " + m_modelBasedBundle, m_debug.DisplayName);
			        feature = m_modelBasedBundle;
			        return feature;
		        }
	        }
	        else
	        {
		        m_modelBasedBundle = feature;
		        Trace.WriteLineIf(m_debug.TraceInfo, "Added ModelBasedBundle: " + m_modelNumber, m_debug.DisplayName);
            }

            SetModelBasedBundleState();
            return feature;
        }

        /// <summary>
        /// This method searces and creates all the HwPhysicalLicense
        /// </summary>
        // Independent of VinD (TORO 751878)
        private bool LoadHwPhysicalLicensesViaFactory()
        {
            lock (m_hwPhysicalLicenseLock)
            {
                if (m_hwPhysicalLicenseFactoryInvoked)
                {
                    return m_usedHwPhysicalLicenseFactory;
                }

                string assemblyName = xSAConfiguration.Instance.Settings.AppSettings[m_modelNumber + ".PhysicalLicenseAssembly"];
                if (assemblyName == null)
                {
                    return false;
                }

                string factoryName = xSAConfiguration.Instance.Settings.AppSettings[m_modelNumber + ".PhysicalLicenseFactory"];
                if (factoryName == null)
                {
                    return false;
                }

                m_hwPhysicalLicenseFactoryInvoked = true;
                m_usedHwPhysicalLicenseFactory = LoadPhysicalLicensesViaFactory(assemblyName, factoryName, ! m_modelNumberValidated);
                return m_usedHwPhysicalLicenseFactory;
            }
        }

        /// <summary>
        /// Loads a license assembly, finds the factory type, checks that it implements
        /// IPhysicalLicenseFactory, creates it and reads its license definitions. A failing step is
        /// traced, published where it threw, and returns false. With appPath, the assembly is read
        /// from "&lt;appPath&gt;\Licenses\&lt;simple name&gt;.dll", so "Lib.X, Culture=neutral"
        /// becomes "Lib.X.dll"; otherwise it is loaded by name. The method returns true once the
        /// factory ran, even if it defined nothing.
        /// </summary>
        private bool LoadPhysicalLicensesViaFactory(string assemblyName, string factoryTypeName, bool validateModel = false, string appPath = null)
        {
            Assembly licenseAssembly = null;
            try
            {
                var licAssemblyName = new AssemblyName(assemblyName);  //Resolve partial assembly name into fully-qualified name
                if (appPath != null)
                {
                    licenseAssembly = Assembly.LoadFrom(appPath + string.Format("\\Licenses\\{0}.dll", licAssemblyName.Name));
                }
                else
                {
                    licenseAssembly = Assembly.Load(assemblyName);
                }
            }
            catch (Exception ex)
            {
                string message = string.Format("Failed to load the Assembly '{0}'", assemblyName);
                Trace.WriteLine(message + "\n     Exception: " + ex.Message, "LicenseHandler");
                MessageLogger.Instance.PublishException(message, ex);
                return false;
            }

            if (licenseAssembly == null)
            {
                return false;
            }

            string token = GetPublicKeyToken(licenseAssembly.FullName);

            Type factoryType = null;
            try
            {
                // Assembly.GetType returns null when the name is not found; the null check below
                // handles that case.
                factoryType = licenseAssembly.GetType(factoryTypeName);
            }
            catch (Exception ex)
            {
                string message = string.Format("Failed to find the FactoryType '{0}'", factoryTypeName);
                Trace.WriteLine(message + "\n     Exception: " + ex.Message, "LicenseHandler");
                MessageLogger.Instance.PublishException(message, ex);
                return false;
            }

            if (factoryType == null)
            {
                return false;
            }

            if (factoryType.GetInterface(typeof(IPhysicalLicenseFactory).ToString()) == null)
            {
                string message = string.Format("FactoryType '{0}' does not implement IPhysicalLicenseFactory", factoryTypeName);
                Trace.WriteLine(message, "LicenseHandler");
                MessageLogger.Instance.PublishData(message, EventLogEntryType.Warning);
                return false;
            }

            IPhysicalLicenseFactory physLicenseFactory = null;
            try
            {
                physLicenseFactory = (IPhysicalLicenseFactory)licenseAssembly.CreateInstance(factoryType.FullName);
            }
            catch (Exception ex)
            {
                string message = string.Format("Failed to create the FactoryType '{0}'", factoryTypeName);
                Trace.WriteLine(message + "\n     Exception: " + ex.Message, "LicenseHandler");
                MessageLogger.Instance.PublishException(message, ex);
                return false;
            }

            // The 1st factory to create an IModelPhysicalLicenseFactory obtains authoritative rights.
            // Others are ignored.
            if (_modelPhysicalLicenseFactory == null && physLicenseFactory is IModelPhysicalLicenseFactory)
            {
                IModelPhysicalLicenseFactory modelFactory = physLicenseFactory as IModelPhysicalLicenseFactory;
                if (modelFactory != null)
                {
                    _modelPhysicalLicenseFactory = modelFactory;
                    InstrumentServiceProvider.AddService<IModelPhysicalLicenseFactory>(modelFactory);
                }
            }

            // Model validation runs after the model factory is known, because ValidateModelNumber
            // reads that factory's validating license list.
            if (validateModel && ! m_modelNumberValidated)
            {
                m_modelNumberValidated = ValidateModelNumber();
            }

            Trace.WriteLineIf(m_debug.TraceInfo, $"Loading PhysicalLicenses via Factory {factoryType.Name} in {licenseAssembly.GetName()}", m_debug.DisplayName);
            // Each definition must pass the model filter. Bundles and authorized definitions
            // become physical licenses; the rest go to the uninstalled list for later promotion.
            foreach (IPhysicalLicenseCreationInfo createInfo in physLicenseFactory.LicenseList)
            {
                if (!PassesModelFilter(createInfo.Feature))
                {
                    continue;
                }

                // Bundles are created regardless of whether they are installed.
                if (createInfo.IsLicenseBundle || IsLicenseInstalled(createInfo, false))
                {
                    IEnumerable<string> installedVersions;

                    // A license with Version == "*" is cloned for every installed version.
                    if (createInfo.Version != "*")
                        installedVersions = new List<string> { createInfo.Version };
                    else
                        installedVersions = GetInstalledLicenseVersions(createInfo.Feature);

                    // A "*" definition yields one license per authorized version, so with versions
                    // 1.0 and 2.0 installed it creates two. A "*" bundle with no authorized
                    // version creates none.
                    foreach (string version in installedVersions)
                    {
                        IPhysicalLicense license = physLicenseFactory.CreatePhysicalLicense(this, createInfo, _modelPhysicalLicenseFactory, FwVersion, version);
                        if (license != null)
                        {
                            // replaceExisting is false here, so factory licenses do not override
                            // an existing definition. The returned instance is the one used for
                            // bundle handling.
                            license = AddPhysicalLicense(license, token, false);
                            if (createInfo.IsLicenseBundle && IsValidBundleFeature(license))
                            {
                                // A valid bundle hands its authorizations to the bundle cache,
                                // which can then authorize other features.
                                m_bundleAuthorizedLicenseCache.HandleBundleAuthorizations(license);
                            }
                        }
                    }
                }
                else
                {
                    AddToUninstalledPhysicalLicenses(createInfo);
                }
            }

            return true;
        }

        /// <summary>
        /// With a validated model, a model-based bundle is valid only if its feature equals the
        /// model number. Every other bundle must itself be licensed by a source.
        /// </summary>
        private bool IsValidBundleFeature(IPhysicalLicense feature)
        {
            // If the model number is validated,
            // check that the feature's base id is the model number
            if (feature.IsModelBasedBundle && m_modelNumberValidated)
            {
                return feature.Feature == m_modelNumber;
            }

            return IsLicenseInstalled(feature);
        }

        /// <summary>
        /// Independent of VinD (TORO 751878)
        /// </summary>
        /// <param name="feature"></param>
        /// <returns></returns>
        private bool PassesModelFilter(string feature)
        {
            if (_modelPhysicalLicenseFactory == null)
            {
                return true;
            }

            return _modelPhysicalLicenseFactory.PassesLicenseFilter(FwVersion, feature, false);
        }

        /// <summary>
        /// Compares the model number against licenses that only manufacturing or
        /// sales order processing can create.
        /// </summary>
        /// <returns>true if one of the model's validating licenses is installed.</returns>
        // Independent of VinD (TORO 751878)
        private bool ValidateModelNumber()
        {
            // The checks run in order: the module manager, then each validating license in the
            // installed cache, and the first success wins. A failure is traced and published as a
            // warning. Because ModelRequiresValidation returns false, this first check returns
            // true.
            if (! ModelRequiresValidation())
            {
                return true;
            }

            // Ask the module manager if the model is valid
            if (m_modularSaLicenseCache != null && m_modularSaLicenseCache.ValidateModelNumber(m_modelNumber))
            {
                return true;
            }

            if (_modelPhysicalLicenseFactory != null)
            {
                string[] validatingLicenseList = _modelPhysicalLicenseFactory.ValidatingLicenses;
                foreach (string feature in validatingLicenseList)
                {
                    // Any installed validating feature is sufficient.
                    if (m_installedLicensesCache.IsLicensed(new PhysicalLicenseKey(feature, false), true))
                    {
                        return true;
                    }
                }
            }

            string message = string.Format("Failed to validate model number '{0}' through {1} license cross-checks", m_modelNumber, _modelPhysicalLicenseFactory == null ? "<null factory>" : _modelPhysicalLicenseFactory.GetType().Name);
            Trace.WriteLine(message, m_debug.DisplayName);
            MessageLogger.Instance.PublishData(message, EventLogEntryType.Warning);
            return false;
        }

        /// <summary>
        /// Adds a definition to the uninstalled list under its lock. A duplicate key is not added;
        /// the stored definition merges the new one instead. Tracing happens after the lock is
        /// released.
        /// </summary>
        private void AddToUninstalledPhysicalLicenses(IPhysicalLicenseCreationInfo createInfo)
        {
            if (createInfo == null)
            {
                return;
            }

            PhysicalLicenseKey key = createInfo.Key;
            bool keyAdded = false;
            lock (m_uninstalledPhysicalLicenses)
            {
                if (! m_uninstalledPhysicalLicenses.ContainsKey(key))
                {
                    m_uninstalledPhysicalLicenses.Add(key, createInfo);
                    keyAdded = true;
                }
                else
                {
                    bool updated = m_uninstalledPhysicalLicenses[key].MergeDefinition(createInfo);
                    if (updated && m_debug.TraceInfo)
                    {
                        Trace.WriteLine($"AddToUninstalledPhysicalLicenses() updated {createInfo.StateSummary}", m_debug.DisplayName);
                    }
                }
            }

            if (m_debug.TraceVerbose)
            {
                if (keyAdded)
                {
                    Trace.WriteLine($"AddToUninstalledPhysicalLicenses() added {createInfo.StateSummary}", m_debug.DisplayName);
                }
                else
                {
                    Trace.WriteLine($"AddToUninstalledPhysicalLicenses() {key} already in list, did not add duplicate '{createInfo.StateSummary}'", m_debug.DisplayName);
                }
            }
        }

        /// <summary>
        /// Returns the index of the uninstalled definition that matches key, or a negative value
        /// when none does. An exact key match wins. Otherwise a binary search gives the insertion
        /// point lb as the complement of its result, and two fallbacks apply. A "*" key takes the
        /// last entry in the run of same-feature entries that starts at lb. A concrete key takes
        /// the entry just before lb when that entry is a "*" template for the same feature.
        /// </summary>
        private int FindPhysicalLicenseInUninstalledList(PhysicalLicenseKey key)
        {
            int index = -1;
            lock (m_uninstalledPhysicalLicenses)
            {
                // Fast
                if (m_uninstalledPhysicalLicenses.ContainsKey(key))
                {
                    index = m_uninstalledPhysicalLicenses.IndexOfKey(key);
                }
                else
                {
                    // SortedList.Keys offers no BinarySearch, so the keys are copied to a List.
                    // Both use the key type's default ordering, so the complement points at the
                    // insertion slot.
                    List<PhysicalLicenseKey> xyz = new List<PhysicalLicenseKey>(m_uninstalledPhysicalLicenses.Keys);
                    index = xyz.BinarySearch(key);
                }

                // Find a feature key that follows the supplied compare operator.
                if (index < 0)
                {
                    int lb = ~index;            // Index of feature with next larger feature/version, if any, or past the end of the list.

                    // TORO 1042273 - Special case: <feature>:* supplied
                    if (key.MatchAnyVersion)
                    {
                        // For example, if lb points at F1:1.0, followed by F1:2.0 and then F2:1.0,
                        // the loop sets index to the position of F1:2.0 and stops at F2.
                        for (int pos = lb; pos < m_uninstalledPhysicalLicenses.Count; pos++)
                        {
                            if (m_uninstalledPhysicalLicenses[m_uninstalledPhysicalLicenses.Keys[pos]].Feature.Equals(key.Feature))
                            {
                                index = pos;
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                    else if (lb > 0)
                    {
                        if (lb > 0)
                        {
                            // For example, searching F1:3.0 when the entry before lb is a "*"
                            // template for F1 returns that template's index, which
                            // AddPhysicalLicenseFromUninstalledList then clones for version 3.0.
                            lb = lb - 1;        // Back up to see if the prior entry has the feature embedded in the larger feature/version pair.
                        }

                        PhysicalLicenseKey smaller = m_uninstalledPhysicalLicenses.Keys[lb];
                        if (smaller.MatchAnyVersion && smaller.Feature.Equals(key.Feature))
                        {
                            index = lb;
                        }
                    }
                }
            }

            // Trace output only. With verbose tracing the whole list may be printed as well,
            // throttled by PrintUninstalledLicenseList.
            if (m_debug.TraceInfo)
            {
                if (m_debug.TraceVerbose)
                {
                    PrintUninstalledLicenseList(false);
                }

                if (index >= 0)
                {
                    var createInfo = m_uninstalledPhysicalLicenses.Values[index];
                    Trace.WriteLine($"FindPhysicalLicenseInUninstalledList({key}) returning {index}", m_debug.DisplayName);
                    Trace.WriteLine($"      Found {index} = {createInfo.Feature}:{createInfo.Version} '{createInfo.Description}'", m_debug.DisplayName);
                }
                else
                {
                    // The same complement as above, used only to name the neighbouring entry in
                    // the trace.
                    int lb = ~index;            // Index of feature with next larger feature/version, if any, or past the end of the list.
                    IPhysicalLicenseCreationInfo createInfo = lb < m_uninstalledPhysicalLicenses.Count ? m_uninstalledPhysicalLicenses.Values[lb] : null;

                    Trace.WriteLine($"FindPhysicalLicenseInUninstalledList({key}) returning {index}", m_debug.DisplayName);
                    if (createInfo != null)
                    {
                        Trace.WriteLine($"      Not found, next larger {lb} = {createInfo.Feature}:{createInfo.Version} '{createInfo.Description}'", m_debug.DisplayName);
                    }
                    else
                    {
                        Trace.WriteLine($"      Not found, larger than any in the list", m_debug.DisplayName);
                    }
                }
            }

            return index;
        }

        // This turned out to be useful for figuring out what was in the list during testing...
        private static bool _uninstalledPhysLicListDoDebugOutput = true;
        /// <summary>
        /// List size at the last print, shared by all instances.
        /// </summary>
        private static int _uninstalledPhysLicListLastOutputCount = 0;
        /// <summary>
        /// Minimum change in list size that triggers a new print.
        /// </summary>
        private static int _uninstalledPhysLicListOutputEveryN = 10;
        /// <summary>
        /// Prints the uninstalled list eight keys per line, each line led by the index of its first
        /// key, so 20 entries give lines starting [000], [008] and [016]. Unless forced, it prints
        /// only when the list size differs by at least 10 from the size at the last print.
        /// </summary>
        private void PrintUninstalledLicenseList(bool forceOutput = false)
        {
            if (! forceOutput)
            {
                if (! _uninstalledPhysLicListDoDebugOutput)
                {
                    return;
                }
                int countDiff = Math.Abs(_uninstalledPhysLicListLastOutputCount - m_uninstalledPhysicalLicenses.Count);
                if (countDiff < _uninstalledPhysLicListOutputEveryN)
                {
                    return;
                }
            }
            
            _uninstalledPhysLicListLastOutputCount = m_uninstalledPhysicalLicenses.Count;
            System.Diagnostics.Trace.WriteLine(string.Format($"Uninstalled (but valid) Physical License list, count={m_uninstalledPhysicalLicenses.Count}:"), m_debug.DisplayName);

            var outLine = new StringBuilder();
            for (int i = 0; i < m_uninstalledPhysicalLicenses.Count; ++i)
            {
                // (0x07 & i) == 0 holds on every eighth entry, which starts a new output line.
                if ((0x07 & i) == 0)
                {
                    if (outLine.Length > 0)
                    {
                        System.Diagnostics.Trace.WriteLine(outLine.ToString(), m_debug.DisplayName);
                    }

                    outLine = new StringBuilder();
                    outLine.AppendFormat($"    [{i.ToString("000")}]: {m_uninstalledPhysicalLicenses.Values[i].Key}");
                }
                else
                {
                    outLine.Append($", {m_uninstalledPhysicalLicenses.Values[i].Key}");
                }
            }
            if (outLine.Length > 0)
            {
                System.Diagnostics.Trace.WriteLine(outLine.ToString(), m_debug.DisplayName);
            }
        }

        /// <summary>
        /// Turns an uninstalled definition into a physical license for installedLicenseVersion;
        /// out-of-range indexes are ignored. A concrete entry is removed from the list, while a "*"
        /// entry stays so later versions can be created from it. The model filter runs after
        /// removal, so a filtered concrete entry leaves the list without a license being added.
        /// Multi-pack definitions produce a MultiPackPhysicalLicenseBase and the others a
        /// PhysicalLicenseBaseEx.
        /// </summary>
        private void AddPhysicalLicenseFromUninstalledList(int index, string installedLicenseVersion)
        {
            if (index < 0)
            {
                return;
            }

            if (index >= m_uninstalledPhysicalLicenses.Count)
            {
                return;
            }

            IPhysicalLicenseCreationInfo createInfo = null;
            lock (m_uninstalledPhysicalLicenses)
            {
                createInfo = m_uninstalledPhysicalLicenses.Values[index];

                // The feature with version "*" stays in the list.
                if (createInfo.Version != "*")
                {
                    m_uninstalledPhysicalLicenses.RemoveAt(index);
                }
            }

            if (! PassesModelFilter(createInfo.Feature))
            {
                return;
            }

            IPhysicalLicense license;

            if (createInfo is MultiPackPhysicalLicenseCreationInfo)
            {
                license = new MultiPackPhysicalLicenseBase(this, createInfo, installedLicenseVersion);
            }
            else
            {
                license = new PhysicalLicenseBaseEx(this, createInfo, installedLicenseVersion);
            }

            if (license != null)
            {
                // The executing assembly is this handler's own, so licenses built from uninstalled
                // definitions carry its token.
                string publicKeyToken = GetPublicKeyToken(Assembly.GetExecutingAssembly().FullName);
                license = AddPhysicalLicense(license, publicKeyToken, false);
            }

            if (m_debug.TraceInfo)
            {
                Trace.WriteLine($"Added PhysicalLicense from uninstalled list: {createInfo.Key}", m_debug.DisplayName);
            }
        }

        // Independent of VinD (TORO 751878)
        private void CheckForUninstalledValidLicense(PhysicalLicenseKey key)
        {
            try
            {
                if (_physicalFeatures.Contains(key))
                {
                    return;
                }

                // Eliminate the few licenses that should only be reported by one model number, or that should never be reported.
                if (! PassesModelFilter(key.Feature))
                {
                    return;
                }

                IEnumerable<string> versions = key.VersionText == "*" ? GetInstalledLicenseVersions(key.Feature) : new List<string>() { key.VersionText };
                foreach (string version in versions)
                {
                    // For a concrete key the only version equals key.VersionText, so the original
                    // key is searched; each expanded version gets a new key.
                    PhysicalLicenseKey verkey = version == key.VersionText ? key : new PhysicalLicenseKey(key.Feature, version);
                    int index = FindPhysicalLicenseInUninstalledList(verkey);
                    if (index >= 0)
                    {
                        AddPhysicalLicenseFromUninstalledList(index, version);
                    }
                }
            }
            catch (Exception ex)
            {
                string message = $"Exception checking for uninstalled valid physical license: {key}";
                Trace.WriteLine(message, m_debug.DisplayName);
                Trace.WriteLine("    Exception Msg: " + ex.Message, m_debug.DisplayName);
                Trace.WriteLine("    Stack Trace: " + ex.StackTrace, m_debug.DisplayName);

                // Also report it in the log
                MessageLogger.Instance.PublishException(message, ex);
            }
        }

        /// <summary>
        /// Extracts the PublicKeyToken value from an assembly full name, so "Lib, Culture=neutral,
        /// PublicKeyToken=abc123" gives "abc123". With no token part, the literal "null" is
        /// returned, which is the same text an unsigned assembly's full name carries.
        /// </summary>
        internal static string GetPublicKeyToken(string fullName)
        {
            string publicKeyToken = "null";
            string[] strs = fullName.Split(',');

            for (int i = 0; i < strs.Length; i++)
            {
                int pos = strs[i].IndexOf("PublicKeyToken=");
                if (pos >= 0)
                {
                    pos += "PublicKeyToken=".Length;
                    publicKeyToken = strs[i].Substring(pos);
                }
            }

            return publicKeyToken;
        }

        /// <summary>
        /// Load failures are published and end the call without throwing. Errors from scanning the
        /// assembly's types reach the caller.
        /// </summary>
        private void LoadLogicalLicense(string filename)
        {
            Assembly myAssembly;     //TORO 45875
            try
            {
                myAssembly = Assembly.Load(filename);
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("Failed to load the Assembly of " + filename, ex);
                return;
            }

            CreateAndAddLogicalLicenses(myAssembly); //TORO 38426
        }

        /// <summary>
        /// Same as the name overload, but loads from an AssemblyName built by
        /// LoadLogicalLicense(codebase, filename).
        /// </summary>
        private void LoadLogicalLicense(AssemblyName asmName)
        {
            Assembly myAssembly;     //TORO 45875
            try
            {
                myAssembly = Assembly.Load(asmName);
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("Failed to load the Assembly of " + asmName.FullName, ex);
                return;
            }

            CreateAndAddLogicalLicenses(myAssembly); //TORO 38426
        }

        /// <summary>
        /// Creates one logical license per concrete type that IsDerivedFromLogicalLicenseBase
        /// accepts. A creation failure is published and that type is skipped. An existing license
        /// with the same feature is disposed, if disposable, and replaced. The new license gets the
        /// assembly token and is initialized while _logicalLicenseState is held. An initialization
        /// failure is published, but the license stays registered.
        /// </summary>
        private void CreateAndAddLogicalLicenses(Assembly myAssembly)
        {
            Type[] types = myAssembly.GetTypes();
            foreach (Type type in types)
            {
                if (!type.IsAbstract && IsDerivedFromLogicalLicenseBase(type))
                {
                    ILogicalLicense license = null;
                    try
                    {
                        license = (ILogicalLicense)myAssembly.CreateInstance(type.FullName);
                    }
                    catch (Exception ex)
                    {
                        MessageLogger.Instance.PublishException("CreateAndAddLogicalLicenses - creating " + type.FullName, ex);
                    }

                    if (license != null)
                    {
                        string feature = license.Feature;
                        lock (_logicalLicenseState)
                        {
                            if (_logicalFeatures.ContainsKey(feature))
                            {
                                var item = _logicalFeatures[feature] as IDisposable;
                                if (item != null)
                                {
                                    item.Dispose();
                                }

                                _logicalFeatures.Remove(feature);
                            }

                            license.PublicKeyToken = GetPublicKeyToken(myAssembly.FullName);
                            _logicalFeatures.Add(feature, license);
                            Trace.WriteLineIf(m_debug.TraceInfo, "Added LogicalLicense: " + feature, m_debug.DisplayName);

                            try
                            {
                                InitializeLogicalLicenses(license);
                            }
                            catch (Exception ex)
                            {
                                MessageLogger.Instance.PublishException("CreateAndAddLogicalLicenses - initializing" + type.FullName, ex);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks the base-type chain by name. A direct base named in the list below marks a logical
        /// license. Otherwise the search moves up only while the base type's namespace starts with
        /// the prefix tested below; a base outside it ends the search with false. For example, C :
        /// X, where X lies under that prefix and derives from LogicalLicenseBase, is accepted on
        /// the second step.
        /// </summary>
        private bool IsDerivedFromLogicalLicenseBase(Type type1)
        {
            string directBaseName = type1.BaseType.Name;

            if (string.IsNullOrWhiteSpace(directBaseName))
            {
                return false;
            }

            if (directBaseName.Equals("LogicalLicenseBase"))
            {
                return true;
            }
            if (directBaseName.Equals("SimpleHwLogicalLicense"))
            {
                return true;
            }
            if (directBaseName.Equals("SimpleHwLogicalLicenseNoDisplayTerm"))
            {
                return true;
            }
            if (directBaseName.Equals("RevenueRecognitionLicenseN9060ABase"))
            {
                return true; // for VXA
            }
            if (directBaseName.Equals("HwLogicalLicenseWithTermination"))
            {
                return true; // for VXA
            }

            if (type1.BaseType.Namespace.StartsWith("Agilent.SA."))   //TORO 733363
            {
                return IsDerivedFromLogicalLicenseBase(type1.BaseType);
            }

            return false;
        }

        /// <summary>
        /// Builds a creation info from the first attribute whose type is exactly
        /// LicensedFeatureAttribute; derived attribute types do not match. The description is
        /// empty, no UI is enabled and all operating systems apply. Returns null when the type has
        /// no such attribute.
        /// </summary>
        private IPhysicalLicenseCreationInfo MakePhysicalLicenseCreateInfo(Type type)
        {
            // TORO 12513 - The license is declared as a LicensedFeatureAttribute on the type.
            PhysicalLicenseCreationInfo createInfo = null;

            object[] attribs = type.GetCustomAttributes(false);
            for (int i = 0; i < attribs.Length; i++)
            {
                if (attribs[i].GetType().Equals(typeof(LicensedFeatureAttribute)))
                {
                    LicensedFeatureAttribute phys = attribs[i] as LicensedFeatureAttribute;

                    createInfo = new PhysicalLicenseCreationInfo( phys.FeatureValue,
                                                                  phys.Version,
                                                                  string.Empty,
                                                                  EnablesUiType.None,
                                                                  PhysicalLicenseOS.All,
                                                                  null);
                    break;
                }
            }

            return createInfo;
        }

        /// <summary>
        /// Answers for a group id by asking the sources in order: valid installed licenses in the
        /// group, the module manager, the bundle cache, then the service cache. The first yes wins.
        /// A null or blank group id returns false.
        /// </summary>
        public bool IsLicenseInstalled(string groupId, GroupByEnum searchBy = GroupByEnum.Any)
        {
            if (string.IsNullOrWhiteSpace(groupId))
            {
                return false;
            }

            bool isActive = false;
            InstalledLicense[] installedList = m_installedLicensesCache.GetInstalledLicenses();
            foreach (InstalledLicense installedLicense in installedList)
            {
                if (installedLicense.MatchesGroup(groupId,searchBy) && installedLicense.IsValid)   // This method is "invalid" aware.
                {
                    isActive = true;
                    break;
                }
            }

            if (! isActive)
            {
                isActive = m_modularSaLicenseCache.IsFeatureLicensed(groupId);
            }

            if (! isActive)
            {
                isActive = m_bundleAuthorizedLicenseCache.IsValid(groupId, searchBy);
            }

            if (! isActive)
            {
                isActive = m_serviceEnabledLicenseCache.IsLicensed(groupId, searchBy);
            }

            return isActive;
        }

        /// <summary>
        /// Asks only the installed cache, with validation, about each LicensedFeatureAttribute on
        /// the type. The module, bundle and service sources are not consulted.
        /// </summary>
        public bool IsLicenseInstalled(Type type)
        {
            bool result = false;

            object[] attribs = type.GetCustomAttributes(false);
            for (int i = 0; i < attribs.Length; i++)
            {
                if (attribs[i].GetType().Equals(typeof(LicensedFeatureAttribute))) 
                {
                    LicensedFeatureAttribute phys = attribs[i] as LicensedFeatureAttribute;

                    PhysicalLicenseKey key = new PhysicalLicenseKey(phys.FeatureValue, phys.Version);
                    if (m_installedLicensesCache.IsLicensed(key, true))
                    {
                        result = true;
                        break;
                    }
                }
            }

            return result;
        }

        // IsLicenseInstalled is the authorization decision maker
        // for defined physical licenses.
        public bool IsLicenseInstalled(IPhysicalLicenseCreationInfo createInfo, bool validate = true)
        {
            if (createInfo == null)
            {
                return false;
            }

            bool isActive = false; 
            PhysicalLicenseKey key = createInfo.Key;

            // This is low-level from the ALP, it doesn't apply to options which are
            // authorized by options on an AuthenticationBundle.
            if (m_installedLicensesCache.IsLicensed(key, validate))
            {
                isActive = true;
            }

            // Now check the module V-file licenses
            if (! isActive)
            {
                isActive = m_modularSaLicenseCache.IsFeatureLicensed(createInfo.Feature, createInfo.Version);
            }

            if (! isActive)
            {
                isActive = m_bundleAuthorizedLicenseCache.IsValid(createInfo);
            }

            if (! isActive)
            {
                isActive = m_serviceEnabledLicenseCache.IsLicensed(createInfo);
            }

            return isActive;
        }

        /// <summary>
        /// Gathers the versions of a feature reported by all four sources into one sorted set, so
        /// each version appears once in key order even when several sources report it.
        /// </summary>
        private IEnumerable<string> GetInstalledLicenseVersions(string feature)
        {
            SortedSet<PhysicalLicenseKey> cummulativeKeys = new SortedSet<PhysicalLicenseKey>();

            BuildVersionList(feature, cummulativeKeys, m_installedLicensesCache.GetLicenseVersions(feature));
            BuildVersionList(feature, cummulativeKeys, m_modularSaLicenseCache.GetLicenseVersions(feature));
            BuildVersionList(feature, cummulativeKeys, m_bundleAuthorizedLicenseCache.GetLicenseVersions(feature));
            BuildVersionList(feature, cummulativeKeys, m_serviceEnabledLicenseCache.GetLicenseVersions(feature));

            var versions = new List<string>();
            foreach (PhysicalLicenseKey key in cummulativeKeys)
            {
                // BuildVersionList has only kept unique verion/feature key pairs
                versions.Add(key.VersionText);
            }

            return versions;
        }

        private void BuildVersionList(string feature, SortedSet<PhysicalLicenseKey> cummulativeKeys, IEnumerable<string> versionList)
        {
            foreach (string ver in versionList)
            {
                PhysicalLicenseKey key = new PhysicalLicenseKey(feature, ver);
                if (!cummulativeKeys.Contains(key))
                {
                    cummulativeKeys.Add(key);
                }
            }
        }

        public bool IsLicenseInstalled(string feature, string ver)
        {
            PhysicalLicenseKey key = new PhysicalLicenseKey(feature, ver);
            return IsLicenseInstalled(key, null);
        }

        public bool IsLicenseInstalled(IPhysicalLicense feature)
        {
            return IsLicenseInstalled(feature.Key, feature);
        }

        public bool IsLicenseInstalled(PhysicalLicenseKey key)
        {
            return IsLicenseInstalled(key, null);
        }

        /// <summary>
        /// Shared by the public key overloads; the sources are asked in order installed, module,
        /// bundle, service. The first source that authorizes the key becomes the license's
        /// Provider, provided a license object exists and is a PhysicalLicenseBase. When no license
        /// is passed, the one found in _physicalFeatures is used.
        /// </summary>
        private bool IsLicenseInstalled(PhysicalLicenseKey key, IPhysicalLicense license)
        {
            // Favor existing physical license to avoid re-instantiation
            if (license == null && _physicalFeatures.Contains(key))
            {
                license = _physicalFeatures[key];
            }

            bool isActive = false;

            if (m_installedLicensesCache.IsLicensed(key, true))
            {
                SetPhysicalLicenseProvider(license, m_installedLicensesCache);
                isActive = true;
            }

            if (!isActive)
            {
                isActive = m_modularSaLicenseCache.IsFeatureLicensed(key.Feature, key.VersionText);
                if (isActive)
                {
                    SetPhysicalLicenseProvider(license, m_modularSaLicenseCache);
                }
            }

            if (!isActive)
            {
                isActive = m_bundleAuthorizedLicenseCache.IsValid(key);
                if (isActive)
                {
                    SetPhysicalLicenseProvider(license, m_bundleAuthorizedLicenseCache);
                }
            }

            if (!isActive)
            {
                isActive = m_serviceEnabledLicenseCache.IsLicensed(key);
                if (isActive)
                {
                    SetPhysicalLicenseProvider(license, m_serviceEnabledLicenseCache);
                }
            }

            return isActive;
        }

        /// <summary>
        /// Applies source data to the defined physical licenses. Service-enabled keys are promoted
        /// first so they have license objects. Module and installed data are then gathered, and
        /// DoSetPhysicalLicenses runs under the table's write lock.
        /// </summary>
        public void SetPhysicalLicenses(bool validate = true)
        {
            foreach (PhysicalLicenseKey key in m_serviceEnabledLicenseCache.GetAuthorizedKeys())
            {
                CheckForUninstalledValidLicense(key);
            }

            // Evaluate each physical license for authorization, grouping them by
            // license source.
            SortedDictionary<PhysicalLicenseKey, CustomerLicenseInfo> allCustomerLicenseInfo = GetInstalledCustomerLicenseInfo(validate);
            // When neither the module manager nor the installed cache reports anything, the method
            // returns here, so the bundle and service passes of DoSetPhysicalLicenses do not run
            // either.
            if (allCustomerLicenseInfo.Count == 0)
            {
                return;
            }

            // Mark each physical license as authorized via HW Option, Cached License, etc.
            var keysAlreadySet = new Dictionary<PhysicalLicenseKey, bool>();
            // keysAlreadySet is shared by the three passes in DoSetPhysicalLicenses, so a key set
            // by an earlier pass is not set again by a later one.
            _physicalFeatures.StateLock.DoInWriteLock(DoSetPhysicalLicenses, allCustomerLicenseInfo, keysAlreadySet);

            if (m_debug.TraceInfo)
            {
                System.Diagnostics.Trace.WriteLine("SetPhysicalLicense() summary:", m_debug.DisplayName);
                DefinedPhysLicEntry[] definedLicenseList = GetDefinedPhysicalLicenseList(m_debug.TraceVerbose);
                foreach (var entry in definedLicenseList)
                {
                    System.Diagnostics.Trace.WriteLine("\t" + entry.ToPaddedString());
                }
            }
        }

        /// <summary>
        /// Sets license states in three passes, and each pass skips keys set earlier. The first
        /// pass uses module and installed data: the provider comes from the entry's source,
        /// expiration and key text are copied, and the state is Enabled once validated, otherwise
        /// NotCheckedOut. The second pass handles bundle-authorized keys that the installed cache
        /// does not license. The third handles service-enabled keys. Only the first pass notifies
        /// directly; the other two leave state setting to their caches.
        /// </summary>
        private void DoSetPhysicalLicenses(SortedDictionary<PhysicalLicenseKey, CustomerLicenseInfo> installedLicenses, Dictionary<PhysicalLicenseKey, bool> keysAlreadySet)
        {
            if (m_modelBasedBundle != null)
            {
                SetModelBasedBundleState();
            }

            foreach (KeyValuePair<PhysicalLicenseKey, CustomerLicenseInfo> licEntry in installedLicenses)
            {
                CustomerLicenseInfo cusLicense = licEntry.Value;
                var licKey = licEntry.Key;

                // The AUS entry is looked up under the cache's fixed AUS key, whatever version the
                // installed entry carries.
                if (cusLicense.Feature == "AUS")
                {
                    licKey = InstalledLicensesCache.AusLicenseKey;
                }

                IPhysicalLicense physLicense = _physicalFeatures.Contains(licKey) ? _physicalFeatures[licKey] : null;
                if (physLicense != null)
                {
                    Trace.WriteLineIf(m_debug.TraceVerbose, "Setting status for PhysicalLicense: " + licKey, m_debug.DisplayName);
                    if (_physicalLicenseProviders.ContainsKey(cusLicense.LicenseSource))
                    {
                        SetPhysicalLicenseProvider(physLicense, _physicalLicenseProviders[cusLicense.LicenseSource]);
                    }
                    physLicense.ExpirationDate = cusLicense.ExpirationDate;
                    physLicense.LicenseKey = cusLicense.EnabledBy;
                    physLicense.State = cusLicense.HasBeenValidated ? PhysicalLicenseState.Enabled : PhysicalLicenseState.NotCheckedOut;

                    // Recording the key makes the bundle and service passes skip it.
                    keysAlreadySet.Add(licKey, true);

                    physLicense.Notify(PhysicalLicenseEventType.None);
                }
            }

            // Check bundle authorized features that didn't get authorized via installed licenses
            var bundleAuthplKeys = m_bundleAuthorizedLicenseCache.GetKeys();
            foreach (PhysicalLicenseKey key in bundleAuthplKeys)
            {
                IPhysicalLicense physLicense = _physicalFeatures.Contains(key) ? _physicalFeatures[key] : null;

                // ALP licensed takes priority over the bundle authorized licenses.
                if (physLicense != null && !m_installedLicensesCache.IsLicensed(key, true) && !keysAlreadySet.ContainsKey(key) && m_bundleAuthorizedLicenseCache.IsValid((IPhysicalLicenseInfo)physLicense))
                {
                    // Bundle authorization applies only when the installed cache does not license
                    // the key and no earlier pass has set it.
                    keysAlreadySet.Add(key, true);
                    SetPhysicalLicenseProvider(physLicense, m_bundleAuthorizedLicenseCache);
                    m_bundleAuthorizedLicenseCache.SetBundledLicenseState(physLicense);
                }
            }

            // Check service enabled features that didn't get authorized via installed licenses
            var serviceEnableKeys = m_serviceEnabledLicenseCache.GetAuthorizedKeys();
            foreach (PhysicalLicenseKey key in serviceEnableKeys)
            {
                IPhysicalLicense physLicense = _physicalFeatures.Contains(key) ? _physicalFeatures[key] : null;

                if (physLicense != null)
                {
                    if (!keysAlreadySet.ContainsKey(key) && m_serviceEnabledLicenseCache.IsLicensed(physLicense))
                    {
                        keysAlreadySet.Add(key, true);
                        SetPhysicalLicenseProvider(physLicense, m_serviceEnabledLicenseCache);
                        m_serviceEnabledLicenseCache.SetLicenseState(physLicense);
                    }
                }
            }
        }

        /// <summary>
        /// Marks the model bundle as never expiring, with key text "Automatic with &lt;model&gt;",
        /// then sets it Enabled or NotInstalled from ModelNumberIsValid. Subscribers are notified
        /// only when the state actually changes, with a Removed event for NotInstalled. Callers
        /// must ensure m_modelBasedBundle is set.
        /// </summary>
        private void SetModelBasedBundleState()
        {
            Trace.WriteLineIf(m_debug.TraceVerbose, "Setting status for ModelBasedBundle PhysicalLicense: " + m_modelNumber, m_debug.DisplayName);

            IPhysicalLicense license = m_modelBasedBundle;
            license.ExpirationDate = DateTime.MaxValue.ToString();
            m_modelBasedBundle.LicenseKey = "Automatic with " + m_modelNumber;

            if (ModelNumberIsValid)
            {
                if (m_modelBasedBundle.State != PhysicalLicenseState.Enabled)
                {
                    m_modelBasedBundle.State = PhysicalLicenseState.Enabled;
                    m_modelBasedBundle.Notify(PhysicalLicenseEventType.None);
                }
            }
            else
            {
                if (m_modelBasedBundle.State != PhysicalLicenseState.NotInstalled)
                {
                    m_modelBasedBundle.State = PhysicalLicenseState.NotInstalled;
                    m_modelBasedBundle.Notify(PhysicalLicenseEventType.Removed);
                }
            }
        }

        /// <summary>
        /// Only PhysicalLicenseBase instances record a provider; null and other license types are
        /// left untouched.
        /// </summary>
        private void SetPhysicalLicenseProvider(IPhysicalLicense license, IPhysicalLicenseProvider provider)
        {
            if (license != null)
            {
                PhysicalLicenseBase licenseObject = license as PhysicalLicenseBase;
                if (licenseObject != null)
                {
                    licenseObject.Provider = provider;
                }
            }
        }

        /// <summary>Gets keyed data from the module and installed license sources</summary>
        /// <param name="validate">Ignore overdued time-based licenses when validate == true.</param>
        /// <returns>Sorted dictionary of keys and thier customer data</returns>
        private SortedDictionary<PhysicalLicenseKey, CustomerLicenseInfo> GetInstalledCustomerLicenseInfo(bool validate = true)
        {
            DiagTimer timer = DiagTimer.ConditionallyCreateTimer("GetInstalledCustomerLicenseInfo(" + validate.ToString() + ")");
            // The read runs under the table's StateLock, so it cannot interleave with
            // DoSetPhysicalLicenses.
            var licenses = _physicalFeatures.StateLock.DoInReadLock(GetInstalledCustLiceInfoLocked, validate);

            if (timer != null)
            {
                timer.Stop("Count=" + licenses.Count.ToString());
            }

            return licenses;
        }

        /// <summary>
        /// Module data is added first, so when the installed cache reports the same key the module
        /// entry is kept. A null installed list counts as empty. With validate false, installed
        /// licenses that are not valid are included as well.
        /// </summary>
        private SortedDictionary<PhysicalLicenseKey, CustomerLicenseInfo> GetInstalledCustLiceInfoLocked(bool validate)
        {
            var licenses = new SortedDictionary<PhysicalLicenseKey, CustomerLicenseInfo>();
            foreach (var modInfo in m_modularSaLicenseCache.LicensedInfo)
            {
                var info = new CustomerLicenseInfo(LicenseSourceEnum.Module, modInfo.Feature, modInfo.OptionCode, modInfo.EnabledBy);
                if (! licenses.ContainsKey(info.Key))
                {
                    licenses.Add(info.Key, info);
                }
            }

            InstalledLicense[] installedList = m_installedLicensesCache.GetInstalledLicenses();
            if (installedList == null)
            {
                installedList = new InstalledLicense[] {};
            }

            foreach (InstalledLicense license in installedList)
            {
                if (!validate || license.IsValid)
                {
                    var info = new CustomerLicenseInfo(license, m_modelNumber);
                    if (! licenses.ContainsKey(info.Key))
                    {
                        licenses.Add(info.Key, info);
                    }
                }
            }

            return licenses;
        }


        private void AddPhysicsReportedOptions(SortedDictionary<PhysicalLicenseKey, CustomerLicenseInfo> licenses)
        {
        }


        /// <summary>
        /// This method will add all the bundle authorized hardware to licenses
        /// </summary>
        /// <param name="includeModelBasedFeatures"></param>
        /// <param name="licenses"></param>
        private void AddBundleAuthorizedHwToCustomerLicenseInfo(bool includeModelBasedFeatures, SortedDictionary<PhysicalLicenseKey, CustomerLicenseInfo> licenses)
        {
            // Adds bundle-authorized hardware keys that are missing from licenses as Bundle
            // entries that are permanent and marked as hardware. The option code is the text after
            // the first dash in the feature, so "M1-AB1" gives "AB1" and "M1" gives none.
            PhysicalLicenseKey[] hardwares = m_bundleAuthorizedLicenseCache.GetValidAuthorizedAsHwLicenses(includeModelBasedFeatures);
            foreach (PhysicalLicenseKey hwKey in hardwares)
            {
                var bundleAuthKey = new PhysicalLicenseKey(hwKey);
                string feature = bundleAuthKey.Feature.Trim();
                string version = bundleAuthKey.VersionText.Trim();

                if (! licenses.ContainsKey(hwKey))
                {
                    // Extract the appended options (INSTR-118382)
                    string option = null;
                    // Splits the option into license feature and option code, and take if the value contains 2 elements.
                    var fea_split = feature.Split(FeatureBaseFromOptionDelimiters, StringSplitOptions.RemoveEmptyEntries);
                    if (fea_split.Length > 1)
                    {
                        option = fea_split[1];
                    }

                    string enabledBy = CreateBundleAuthorizedHwLicenseEnabledBy(hwKey);
                    var info = new CustomerLicenseInfo(
                                                    LicenseSourceEnum.Bundle,
                                                    feature,
                                                    option,
                                                    enabledBy,
                                                    version);
                    licenses.Add(hwKey, info);
                }
            }
        }

        /// <summary>
        /// This method will add all of the authorized bundle licenses.
        /// </summary>
        /// <param name="licenses"></param>
        private void AddAllBundleAuthorizedLicToCustomerLicenseInfo(SortedDictionary<PhysicalLicenseKey, CustomerLicenseInfo> licenses)
        {
            // Adds every key the bundle cache still holds valid that neither the installed cache
            // nor the module manager licenses. Each entry is permanent and takes its option code
            // from the text after the first dash. It counts as hardware when the text before the
            // dash equals the model number, ignoring case.
            PhysicalLicenseKey[] allKeys = this.m_bundleAuthorizedLicenseCache.GetKeys();
            foreach (PhysicalLicenseKey versionKey in allKeys)
            {
                if (m_installedLicensesCache.IsLicensed(versionKey, true))
                {
                    continue;
                }

                // The module check passes the whole key text as the group id.
                if (m_modularSaLicenseCache.IsFeatureLicensed(versionKey.ToString()))
                {
                    continue;
                }

                if (m_bundleAuthorizedLicenseCache.IsValid(versionKey))
                {
                    var key = new PhysicalLicenseKey(versionKey);
                    string feature = key.Feature.Trim();
                    string version = key.VersionText.Trim();

                    if (!licenses.ContainsKey(versionKey))
                    {
                        string option = null;

                        // Splits the option into license feature and option code, and take if the value contains 2 elements.
                        var fea_split = feature.Split(FeatureBaseFromOptionDelimiters, StringSplitOptions.RemoveEmptyEntries);
                        if (fea_split.Length > 1)
                        {
                            option = fea_split[1];
                        }

                        bool isHW = false;
                        // The first element of the feature is compared against the model number
                        if (fea_split.Length != 0)
                        {
                            isHW = fea_split[0].Equals(m_modelNumber, StringComparison.InvariantCultureIgnoreCase);
                        }

                        string enabledBy = CreateBundleAuthorizedLicenseEnabledBy(versionKey);

                        var info = new CustomerLicenseInfo(
                                                        LicenseSourceEnum.Bundle,
                                                        feature,
                                                        option,
                                                        enabledBy,
                                                        version,
                                                        PermanentTag,
                                                        isHW
                                                        );
                        licenses.Add(versionKey, info);
                    }
                }
            }
        }

        private string CreateBundleAuthorizedLicenseEnabledBy(PhysicalLicenseKey key)
        {
            // Returns "Enabled by <bundle>" when the bundle cache names an authorizing license
            // with a non-empty feature; otherwise returns an empty string.
            string info = string.Empty;

            var license = m_bundleAuthorizedLicenseCache.GetAuthorizedBy(key);
            if (license != null && license.Feature != null && license.Feature.Length > 0)
            {
                info = "Enabled by " + license.ToString();
            }
            return info;
        }

        private string CreateBundleAuthorizedHwLicenseEnabledBy(PhysicalLicenseKey hwLicKey)
        {
            // Returns "Enabled by <name>" for a hardware key authorized by a bundle; otherwise
            // returns an empty string.
            string info = string.Empty;

            string bundleName = m_bundleAuthorizedLicenseCache.GetAuthorizedAsHwBy(hwLicKey);
            if (!string.IsNullOrEmpty(bundleName))
            {
                info = "Enabled by " + bundleName;
            }
            return info;
        }

        private void AddServiceEnabledToCustomerLicenses(SortedDictionary<PhysicalLicenseKey, CustomerLicenseInfo> licenses)
        {
            // Adds service-enabled keys that are missing from licenses. An entry is hardware when
            // its base id contains the model number, a looser test than the bundle variant's
            // equality: for model M1, the base "M1X" counts here. The expiration from the service
            // cache is written as day, month abbreviation and year in lower case, with the month
            // named by the current culture. The checkout state is carried along.
            PhysicalLicenseKey[] cachedKeys = this.GetServiceList();
            if (cachedKeys != null)
            {
                foreach (PhysicalLicenseKey key in cachedKeys)
                {
                    if (!licenses.ContainsKey(key))
                    {
                        // Splits the option into license feature and option code, and take if the value contains 2 elements.
                        bool isHW = false;
                        var fea_split = key.Feature.Split(FeatureBaseFromOptionDelimiters, StringSplitOptions.RemoveEmptyEntries);
                        if (fea_split.Length != 0)
                        {
                            isHW = fea_split[0].Contains(m_modelNumber);
                        }

                        string optCode = string.Empty;

                        if (fea_split.Length > 1)
                        {
                            optCode = fea_split[1];
                        }

                        string enabledBy = m_serviceEnabledLicenseCache.GetEnabledBy(key);
                        // Toro 757694 NON_LIC_FEAT expiration should not be OpKey specific
                        string expDate = m_serviceEnabledLicenseCache.GetExpirationDate(key).ToString("dd-MMM-yyyy").ToLowerInvariant();

                        PhysLicCheckoutState checkoutState = m_serviceEnabledLicenseCache.GetCheckoutState(key);

                        var info = new CustomerLicenseInfo(
                                                LicenseSourceEnum.Service,
                                                key.Feature,
                                                optCode,
                                                enabledBy,
                                                key.VersionText,
                                                expDate,
                                                isHW,
                                                checkoutState);
                        licenses.Add(key, info);
                    }
                }
            }
        }

        private string RetrieveLicenseInfo(PhysicalLicenseKey key)
        {
            // Builds the detail text for a key. A "*" key or an ordinary key is answered from the
            // bundle cache when neither the installed cache nor the module manager licenses it,
            // and from the module manager when that licenses it. Otherwise a "*" key is resolved
            // to its installed version. The AUS feature returns empty unless it is installed, and
            // it is rekeyed to the installed AUS version. A non-empty cached string is returned as
            // is; otherwise the text is built from the installed license and stored.
            AgilentLicense licenseInfo = null;
            string info;
            if (key.MatchAnyVersion)
            {
                if (! m_installedLicensesCache.IsLicensed(key, true) && ! m_modularSaLicenseCache.IsFeatureLicensed(key.Feature, key.VersionText))
                {
                    // Not matched as an installed version or a module license (TORO 922205)
                    return CreateBundleAuthorizedHwLicenseEnabledBy(key);
                }

                if (m_modularSaLicenseCache.IsFeatureLicensed(key.Feature, key.VersionText))
                {
                    return m_modularSaLicenseCache.GetEnabledByText(key.Feature);
                }

                string resolvedVersion = m_installedLicensesCache.GetLicense(key.Feature).Version;
                key = new PhysicalLicenseKey(key.Feature, resolvedVersion);
            }
            else if (key.Feature.Equals(InstalledLicensesCache.AusLicenseFeature, StringComparison.CurrentCultureIgnoreCase))
            {
                if (!m_installedLicensesCache.IsLicensed(key, true))
                {
                    return "";
                }

                // The underlying data is in the InstalledLicense.
                InstalledLicense aus = m_installedLicensesCache.GetLicense(InstalledLicensesCache.AusLicenseFeature);
                if (key.VersionText != aus.Version)
                {
                    key = new PhysicalLicenseKey(InstalledLicensesCache.AusLicenseFeature, aus.Version);
                }
            }
            else
            {
                if (!m_installedLicensesCache.IsLicensed(key, true) && !m_modularSaLicenseCache.IsFeatureLicensed(key.Feature, key.VersionText))
                {
                    // Not matched as an installed version or a module license (TORO 922205)
                    return CreateBundleAuthorizedHwLicenseEnabledBy(key);
                }

                if (m_modularSaLicenseCache.IsFeatureLicensed(key.Feature, key.VersionText))
                {
                    return m_modularSaLicenseCache.GetEnabledByText(key.Feature);
                }
            }

            info = m_installedLicensesCache.GetInfoString(key);
            if (info != string.Empty)
            {
                return info;
            }

            // Fall back to ALP info for historical installed license style licenses.
            InstalledLicense alplicense = m_installedLicensesCache.GetLicense(key);
            if (alplicense != null)
            {
                licenseInfo = alplicense.License;
            }

            if (licenseInfo != null)
            {
                // A license that expires before DateTime.MaxValue carries its date.
                // Non-transportable licenses give "SIG" or "SIG,DATE". Transportable ones give
                // "SIG,DATE,SN=x" or "SIG,,SN=x", with SN=0 when no serial is recorded. Spaces are
                // removed from the signature.
                bool datelicense = licenseInfo.ExpirationDateAsDateTime < DateTime.MaxValue;
                string signature = licenseInfo.Signature.Replace(" ", "");
                if (!licenseInfo.Transportable)
                {
                    // if other license
                    if (datelicense)
                    {
                        info = signature + "," + licenseInfo.ExpirationDate;
                    }
                    else
                    {
                        info = signature;
                    }
                }
                else
                {
                    string sn = licenseInfo.SerialNumber;
                    if (string.IsNullOrWhiteSpace(sn))
                    {
                        sn = "SN=0"; // no SN
                    }
                    else
                    {
                        sn = "SN=" + sn;
                    }

                    if (datelicense)
                    {
                        info = signature + "," + licenseInfo.ExpirationDate + "," + sn;
                    }
                    else
                    {
                        info = signature + ",," + sn;
                    }
                }
            }

            // The result is cached even when empty; only a non-empty cached value short-circuits
            // later calls.
            m_installedLicensesCache.SetInfoString(key, info);
            return info;
        }

        private static string GetFileAccessInfo(string filename)
        {
            StringBuilder fileInfo = new StringBuilder();

            fileInfo.AppendLine(filename);

            fileInfo.Append("Attributes: ");
            try
            {
                System.IO.FileAttributes attribs = System.IO.File.GetAttributes(filename);
                fileInfo.AppendLine(attribs.ToString());
            }
            catch (Exception ex)
            {
                fileInfo.AppendLine($"[{ex.GetType().Name}: {ex.Message}]");
            }

            fileInfo.Append("Create Time: ");
            try
            {
                System.DateTime timestamp = System.IO.File.GetCreationTime(filename);
                fileInfo.AppendFormat($"{timestamp.ToShortDateString()} {timestamp.ToShortTimeString()}");
                fileInfo.AppendLine();
            }
            catch (Exception ex)
            {
                fileInfo.AppendLine($"[{ex.GetType().Name}: {ex.Message}]");
            }

            fileInfo.Append("Last Write: ");
            try
            {
                System.DateTime timestamp = System.IO.File.GetLastWriteTime(filename);
                fileInfo.AppendFormat($"{timestamp.ToShortDateString()} {timestamp.ToShortTimeString()}");
                fileInfo.AppendLine();
            }
            catch (Exception ex)
            {
                fileInfo.AppendLine($"[{ex.GetType().Name}: {ex.Message}]");
            }

            fileInfo.AppendLine("Access Rules: ");
            try
            {
                System.Security.AccessControl.AuthorizationRuleCollection rules = System.IO.File.GetAccessControl(filename).GetAccessRules(true, true, typeof(System.Security.Principal.NTAccount));
                foreach (System.Security.AccessControl.FileSystemAccessRule rule in rules)
                {
                    fileInfo.AppendFormat($"  {rule.IdentityReference.Value}: {rule.FileSystemRights}");
                    fileInfo.AppendLine();
                }
            }
            catch (Exception ex)
            {
                fileInfo.AppendLine($"[{ex.GetType().Name}: {ex.Message}]");
            }

            return fileInfo.ToString();
        }

        private static bool WaitForFileSync(string filename)
        {
            bool defaultKeyFileNowInstalled = System.IO.File.Exists(filename);
            if (!defaultKeyFileNowInstalled)
            {
                DateTime startWait = DateTime.Now;
                TimeSpan elapsed;
                do
                {
                    System.Threading.Thread.Sleep(250);

                    defaultKeyFileNowInstalled = System.IO.File.Exists(filename);
                    elapsed = DateTime.Now - startWait;
                } while (!defaultKeyFileNowInstalled && elapsed.TotalMinutes < 5.0);
            }
            return defaultKeyFileNowInstalled;
        }

        private string GetLicenseKey(string[] properties)
        {
            if (properties == null)
            {
                return null;
            }

            string result = "";
            for (int i = 0; i < properties.Length; i++)
            {
                if (properties[i].StartsWith("SIGN=\""))
                {
                    result = RetrieveSignature(properties, i);
                    break;
                }
                else if (properties[i].StartsWith("SIGN="))
                {
                    result = properties[i].Substring(5);
                    break;
                }
            }

            return result;
        }

        private string RetrieveSignature(string[] properties, int initialIndex)
        {
            char[] trimChars = { '\n', '\\', '\t', '\r' };

            if (properties == null)
            {
                return null;
            }

            bool foundFirstToken = false;
            StringBuilder sb = new StringBuilder(256);

            for (int i = initialIndex; i < properties.Length; i++)
            {
                char[] chars = properties[i].ToCharArray();

                int start = 0;
                int end = chars.Length - 1;

                if (!foundFirstToken)
                {
                    int pos = properties[i].IndexOf('\"');
                    if (pos >= 0)
                    {
                        foundFirstToken = true;
                        start = pos + 1;
                    }
                }

                for (int pos = start; pos < chars.Length; pos++)
                {
                    if (chars[pos] == '\\')
                    {
                        if (pos != chars.Length - 1)
                        {
                            if (chars[pos + 1] == '\"')
                            {
                                pos++;
                            }
                        }
                    }
                    else
                    {
                        if (chars[pos] == '\"')
                        {
                            if (foundFirstToken)
                            {
                                end = pos - 1;
                            }
                        }
                    }
                }

                string piece = new string(chars, start, (end - start) + 1);
                sb.Append(piece);
            }

            return sb.ToString().Trim(trimChars);
        }

        /// <summary>
        /// Returns the configured HostId. When xSAConfiguration is not loaded, it returns
        /// "&lt;model&gt;,&lt;serial&gt;" from system information instead, for example "M1,S1".
        /// </summary>
        public string GetHostId()
        {
            string hostId = null;
            if (xSAConfiguration.IsLoaded)
            {
                hostId = xSAConfiguration.Instance.HostId;
            }
            else // XSA-7548: Fall back to this in case the custom app has disabled xSAConfiguration
            {
                string model = Agilent.SA.SystemApplication.SystemInfo.ModelNumber;
                string serial = Agilent.SA.SystemApplication.SystemInfo.SerialNumber;
                hostId = model + "," + serial;
            }
            return hostId;
        }

        #region ILicenseHandler Members
        /// <summary>
        /// True once all four caches exist. An early constructor return leaves them null, and then
        /// this never becomes true for that instance.
        /// </summary>
        private bool IsStartupComplete
        {
            get
            {
                if (m_installedLicensesCache == null)
                {
                    return false;
                }
                if (m_bundleAuthorizedLicenseCache == null)
                {
                    return false;
                }
                if (m_serviceEnabledLicenseCache == null)
                {
                    return false;
                }
                if (m_modularSaLicenseCache == null)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Holds a provider event until startup completes and returns true when the event was
        /// queued, so the caller skips it for now. The first queued event schedules
        /// ProcessDelayedAlpEvents on the thread pool; later ones only join the queue. A hardware
        /// option change during startup is also published as a warning.
        /// </summary>
        private bool DelayAlpEntryProcessing(DelayedAlpEventType eventType, AgilentLicense license)
        {
            if (!IsStartupComplete)
            {
                if (m_debug.TraceInfo)
                {
                    string msg = $"Delayed processing of license event: type={eventType}, feature={license.Feature}, version={license.Version}";
                    Trace.WriteLine(msg, m_debug.DisplayName);
                }

                // Relatively rare issue:  The set of authorized physical licensed for HW options might change at boot time!
                if (this.IsHardwareOption(license.Feature))
                {
                    string msg = $"HW Option change during startup: change type={eventType}, HW option={license.Feature}";
                    MessageLogger.Instance.PublishData(msg, EventLogEntryType.Warning);
                    Trace.WriteLine(msg, m_debug.DisplayName);
                }

                lock (m_delayedAlpEvents)
                {
                    m_delayedAlpEvents.Add(new DelayedAlpEventEntry(eventType, license));
                    // Only the entry that makes the queue non-empty schedules a drain. Entries
                    // added while the queue is non-empty are picked up by that drain. Nothing is
                    // scheduled after Dispose.
                    if (!m_disposed && m_delayedAlpEvents.Count == 1)
                    {
                        Trace.WriteLineIf(m_debug.TraceVerbose, "Queueing ProcessDelayedAlpEvents() for later execution", m_debug.DisplayName);
                        ThreadPool.QueueUserWorkItem(ProcessDelayedAlpEvents);
                    }
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Thread-pool callback that polls every 500 ms until startup completes or the handler is
        /// disposed. It then replays held events in arrival order through the normal handlers.
        /// Those handlers now see IsStartupComplete as true and process the events instead of
        /// queuing them again.
        /// </summary>
        private void ProcessDelayedAlpEvents(object state)
        {
            // This delays until startup has completed.
            while (!IsStartupComplete && !m_disposed)
            {
                Thread.Sleep(500);
            }

                Trace.WriteLineIf(m_debug.TraceInfo, "Processing delayed license events, starting ...", m_debug.DisplayName);

                while (!m_disposed && m_delayedAlpEvents.Count > 0)
                {
                    DelayedAlpEventEntry entry;
                    lock (m_delayedAlpEvents)
                    {
                        entry = m_delayedAlpEvents[0];
                        m_delayedAlpEvents.RemoveAt(0);
                    }

                    switch (entry.EventType)
                    {
                        case DelayedAlpEventType.Expired:
                            OnLicenseExpired(entry.ChangedLicense);
                            break;

                        case DelayedAlpEventType.Installed:
                            OnLicenseInstalled(entry.ChangedLicense);
                            break;

                        case DelayedAlpEventType.Removed:
                            OnLicenseRemoved(entry.ChangedLicense);
                            break;
                    }
                }

                Trace.WriteLineIf(m_debug.TraceInfo, "Processing delayed license events complete", m_debug.DisplayName);

        }

        public bool ConnectedToLicenseService { get { return m_alpInitialized; } }

        /// <summary>
        /// Sets up hardware licenses in order. Physical definitions load through the factory or, if
        /// that fails, by reflection. Hardware licenses granted by bundles are then promoted, and
        /// logical licenses load from the "DefaultHardware.LogicalLicense" setting. A final
        /// SetPhysicalLicenses(false) also applies installed licenses that are not valid.
        /// </summary>
        public void InitializeHardwareLicenses()
        {
            DiagTimer timer1 = DiagTimer.ConditionallyCreateTimer("Initialize HW Licenses - Physical");
            bool factored = LoadHwPhysicalLicensesViaFactory();
            if (!factored)
            {
                LoadHwPhysicalLicensesViaReflection();
            }

            if (timer1 != null)
            {
                timer1.Stop(factored ? "Factory" : "Reflection");
            }

            DiagTimer timer2 = DiagTimer.ConditionallyCreateTimer("Initialize HW Licenses - HW Option Bundles");
            foreach (PhysicalLicenseKey key in m_bundleAuthorizedLicenseCache.GetValidAuthorizedAsHwLicenses(true))
            {
                CheckForUninstalledValidLicense(key);
            }

            if (timer2 != null)
            {
                timer2.Stop();
            }

            DiagTimer timer3 = DiagTimer.ConditionallyCreateTimer("Initialize HW Licenses - Logical");
            string[] licenseNames = new string[] { xSAConfiguration.Instance.Settings.AppSettings["DefaultHardware.LogicalLicense"] };
            LoadLogicalLicenses(licenseNames);
            if (timer3 != null)
            {
                timer3.Stop();
            }

            DiagTimer timer4 = DiagTimer.ConditionallyCreateTimer("Initialize HW Licenses - Evaluate");
            SetPhysicalLicenses(false);
            if (timer4 != null)
            {
                timer4.Stop();
            }
        }

        private void LoadHwPhysicalLicensesViaReflection()
        {
#pragma warning disable 618
            // Reads the settings section "xSA.Hardware.<model>". Each value in it is a hardware id
            // whose "<hwId>.PhysicalLicense" setting names an assembly. Names are deduplicated, so
            // two ids naming the same assembly load it once, and the list goes to
            // LoadPhysicalLicenses. A missing section loads nothing.
            IDictionary options = xSAConfiguration.Instance.Settings.GetSection("xSA.Hardware." + m_modelNumber);
            if (options != null)
            {
                Dictionary<string, int> classNames = new Dictionary<string, int>();
                IEnumerator hwIds = options.Values.GetEnumerator();
                while (hwIds.MoveNext())
                {
                    string hwId = hwIds.Current as string;  //Access the "xSA.Hardware.*Models*" in the user.config for each hardware plug-in installed
                    string asscharge = xSAConfiguration.Instance.Settings.AppSettings[hwId + ".PhysicalLicense"];  //Gather the Assembly to load for this hardware plug-in
                    if (asscharge != null && ! classNames.ContainsKey(asscharge))
                    {
                        classNames.Add(asscharge, 0);
                    }
                }

                // The list might be empty if a model has only optional licenses
                // installed.
                string[] nameList = new string[classNames.Count];
                IDictionaryEnumerator ee = (IDictionaryEnumerator)classNames.GetEnumerator();
                int i = 0;
                while (ee.MoveNext())
                {
                    nameList[i++] = ee.Key as string;
                }

                LoadPhysicalLicenses(nameList);
            }
#pragma warning restore 618
        }

        /// <summary>
        /// Returns the logical license's state for feature, or false for a null or unknown feature.
        /// It first waits, with the bound 20 passed to WaitForNotifications, for pending bundle
        /// notifications, so a recent bundle change is reflected.
        /// </summary>
        public bool IsValid(string feature)
        {
            // Hold off answering until all bundle notifications have been processed.
            if (m_bundleAuthorizedLicenseCache != null)
            {
                m_bundleAuthorizedLicenseCache.WaitForNotifications(20);
            }

            lock (_logicalLicenseState)
            {
                if (feature == null)
                {
                    return false;
                }
                else if (_logicalFeatures.ContainsKey(feature))
                {
                    ILogicalLicense license = _logicalFeatures[feature];
                    return license.State;
                }
                return false;
            }
        }

        /// <summary>
        /// Works like IsValid(feature), but the registered version text must equal version exactly,
        /// case included, so "1.0" does not match "1.000".
        /// </summary>
        public bool IsValid(string feature, string version)
        {
            if (m_bundleAuthorizedLicenseCache != null)
            {
                m_bundleAuthorizedLicenseCache.WaitForNotifications(20);
            }

            lock (_logicalLicenseState)
            {
                if (feature == null)
                {
                    return false;
                }
                else if (version == null)
                {
                    return false;
                }
                else if (_logicalFeatures.ContainsKey(feature))
                {
                    ILogicalLicense license = _logicalFeatures[feature];
                    if (license != null && license.VersionText.Equals(version))
                    {
                        return license.State;
                    }
                    return false;
                }
                return false;
            }
        }


        /// <summary>
        /// Attaches handler to a logical license's Changed event. An unknown feature is ignored
        /// without error, and a null feature makes ContainsKey throw.
        /// </summary>
        public void Subscribe(string feature, EventHandler handler)
        {
            lock (_logicalLicenseState)
            {
                if (_logicalFeatures.ContainsKey(feature))
                {
                    ILogicalLicense license = _logicalFeatures[feature];
                    license.Changed += handler;
                }
            }
        }

        public void UnSubscribe(string feature, EventHandler handler)
        {
            lock (_logicalLicenseState)
            {
                if (_logicalFeatures.ContainsKey(feature))
                {
                    ILogicalLicense license = _logicalFeatures[feature];
                    license.Changed -= handler;
                }
            }
        }

        /// <summary>
        /// Returns the logical feature names in the dictionary's sorted order.
        /// </summary>
        public string[] GetLicenseList()
        {
            int count = 0;
            int num = _logicalFeatures.Count;
            string[] list = new string[num];

            lock (_logicalLicenseState)
            {
                IDictionaryEnumerator en = (IDictionaryEnumerator)_logicalFeatures.GetEnumerator();
                while (en.MoveNext())
                {
                    string key = en.Key as string;
                    list[count++] = key;
                }
                return list;
            }
        }

        /// <summary>
        /// Returns the live registered license as its info interface, or null for an unknown
        /// feature.
        /// </summary>
        public ILogicalLicenseInfo GetLicenseInfo(string feature)
        {
            lock (_logicalLicenseState)
            {
                if (_logicalFeatures.ContainsKey(feature))
                {
                    ILogicalLicenseInfo license = _logicalFeatures[feature];
                    return license;
                }
                return null;
            }
        }

        /// <summary>
        /// Succeeds only when the license's property implements ILogicalLicenseProperty&lt;TVal&gt;
        /// for exactly the requested TVal. A property typed for int and requested as double returns
        /// false with property null.
        /// </summary>
        public bool TryGetLicenseProperty<TVal>(string feature, out ILogicalLicenseProperty<TVal> property) where TVal : IComparable
        {
            property = null;

            ILogicalLicenseInfo license = GetLicenseInfo(feature);
            if (license == null)
            {
                return false;
            }

            if (license.Property == null)
            {
                return false;
            }

            if (!typeof(ILogicalLicenseProperty<TVal>).IsAssignableFrom(license.Property.GetType()))
            {
                return false;
            }

            property = license.Property as ILogicalLicenseProperty<TVal>;
            return property != null;
        }

        /// <summary>
        /// LoadLogicalLicense already publishes assembly load failures without throwing, so this
        /// catch sees errors such as those from scanning types. It publishes and rethrows them, and
        /// the remaining names are not loaded.
        /// </summary>
        public void LoadLogicalLicenses(string[] nameList)
        {
            for (int i = 0; i < nameList.Length; i++)
            {
                string filename = nameList[i];

                try
                {
                    LoadLogicalLicense(filename);
                }
                catch (Exception ex)
                {
                    MessageLogger.Instance.PublishException("LoadLogicalLicenses", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Builds the path as codebase, a backslash and filename. Any failure is published and not
        /// thrown.
        /// </summary>
        public void LoadLogicalLicense(string codebase, string filename)
        {
            try
            {
                AssemblyName myAssemblyName = AssemblyName.GetAssemblyName(codebase + "\\" + filename);
                LoadLogicalLicense(myAssemblyName);
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("LoadLogicalLicense", ex);
            }
        }

        #endregion

        #region IPhysicalLicenseService Members

        public PhysicalLicenseState GetPhysicalLicenseState(PhysicalLicenseKey key)
        {
            // Throws KeyNotFoundException when the table yields no license for key.
            IPhysicalLicenseInfo info = _physicalFeatures[key];
            if (info == null)
            {
                throw new KeyNotFoundException(string.Format("Invalid physical license key {0}", key.ToString()));
            }
            return info.State;
        }

        public void SubscribeToPhysicalLicense(PhysicalLicenseKey key, PhysicalLicenseChangeEventDelegate handler)
        {
            // Unknown keys are ignored.
            IPhysicalLicense license = _physicalFeatures[key];
            if (license != null)
            {
                license.Changed += handler;
            }
        }

        public void SubscribeSecurelyToPhysicalLicense(PhysicalLicenseKey key, PhysicalLicenseChangeEventDelegate handler, string publicKeyToken)
        {
            // Attaches handler only when publicKeyToken matches the token stamped when the license
            // was added; for licenses from an unsigned assembly that token is "null".
            IPhysicalLicense license = _physicalFeatures[key];
            if (license != null)
            {
                if (license.PublicKeyToken.Equals(publicKeyToken))
                {
                    license.Changed += handler;
                }
            }
        }

        public void UnSubscribeFromPhysicalLicense(PhysicalLicenseKey key, PhysicalLicenseChangeEventDelegate handler)
        {
            IPhysicalLicense license = _physicalFeatures[key];
            if (license != null)
            {
                license.Changed -= handler;
            }
        }

        public void UnSubscribeSecurelyFromPhysicalLicense(PhysicalLicenseKey key, PhysicalLicenseChangeEventDelegate handler, string publicKeyToken)
        {
            IPhysicalLicense license = _physicalFeatures[key];
            if (license != null)
            {
                if (license.PublicKeyToken.Equals(publicKeyToken))
                {
                    license.Changed -= handler;
                }
            }
        }

        public void SubscribeToAllPhysicalLicenses(PhysicalLicenseChangeEventDelegate handler)
        {
            _physicalFeatures.SubscribeToAllPhysicalLicenses(handler);
        }

        public void UnSubscribeFromAllPhysicalLicenses(PhysicalLicenseChangeEventDelegate handler)
        {
            _physicalFeatures.UnSubscribeFromAllPhysicalLicenses(handler);
        }

        public void SubscribeToPhysicalLicenseGroup(string groupId, GroupByEnum groupType, PhysicalLicenseGroupChangedDelegate handler)
        {
            _physicalFeatures.SubscribeToGroup(groupId, groupType, handler);
        }

        public void UnSubscribeToPhysicalLicenseGroup(string groupId, PhysicalLicenseGroupChangedDelegate handler)
        {
            _physicalFeatures.UnSubscribeToGroup(groupId, handler);
        }

        public void SubscribeToTimeRollbackedEvent(EventHandler handler)
        {
            TimeRollbackedEvent += handler;
        }

        public void UnSubscribeFromTimeRollbackedEvent(EventHandler handler)
        {
            TimeRollbackedEvent -= handler;
        }

        public PhysicalLicenseKey[] GetPhysicalLicenseList()
        {
            return this._physicalFeatures.Keys;
        }

        public PhysicalLicenseKey[] GetPhysicalLicenseList(string groupId, GroupByEnum searchBy = GroupByEnum.Any)
        {
            return this._physicalFeatures.GetKeys(groupId, searchBy);
        }

        /// <summary>
        /// Makes sure the hardware factory has been tried, then lists module entries, valid
        /// installed licenses and bundle-authorized hardware as "feature,version,detail" lines.
        /// Returns null, not an empty array, when there is nothing to list.
        /// </summary>
        public string[] GetInstalledPhysicalLicenseList(bool includeModelBasedFeatures)
        {
            // Be sure we are initialized...
            if (! m_hwPhysicalLicenseFactoryInvoked)
            {
                LoadHwPhysicalLicensesViaFactory();
            }

            // Get the user interface list name and version
            List<string> licenseInfo = new List<string>();

            SortedDictionary<PhysicalLicenseKey, CustomerLicenseInfo> licenses = GetInstalledCustomerLicenseInfo(true);
            AddPhysicsReportedOptions(licenses);
            AddBundleAuthorizedHwToCustomerLicenseInfo(includeModelBasedFeatures, licenses);

            if (licenses.Count == 0)
            {
                return null;
            }

            // Get hardware options info- feature, version, sign, permanent/expiredate
            foreach (CustomerLicenseInfo licInfo in licenses.Values)
            {
                licenseInfo.Add(CreateLicenseInfoLine(licInfo));
            }

            return licenseInfo.ToArray();
        }

        /// <summary>
        /// Entries whose source is ALP get their detail from RetrieveLicenseInfo; other sources use
        /// their enabled-by text. For example, F1 at 1.0 with detail "SIG,,SN=0" gives
        /// "F1,1.0,SIG,,SN=0", and ", C/O Required" is appended when a checkout is required.
        /// </summary>
        private string CreateLicenseInfoLine(CustomerLicenseInfo licInfo)
        {
            string info;
            if (licInfo.LicenseSource == LicenseSourceEnum.ALP)
            {
                info = RetrieveLicenseInfo(licInfo.Key); // from vfile
            }
            else
            {
                info = licInfo.EnabledBy; // internally authorized
            }

            string expectCheckoutSummary = (licInfo.CheckoutState == PhysLicCheckoutState.CheckOutRequired) ? ", C/O Required" : string.Empty;
            return licInfo.Feature + "," + licInfo.Version + "," + info + expectCheckoutSummary;
        }

        public IPhysicalLicenseInfo GetPhysicalLicenseInfo(PhysicalLicenseKey key)
        {
            return _physicalFeatures[key];
        }

        /// <summary>
        /// Returns the hardware option codes as a comma-separated list, each code once, in key
        /// order. Only entries marked IsHW whose code is non-empty and at most three characters
        /// long count, so the codes AB1, X2, AB1 and LONG give "AB1,X2".
        /// </summary>
        public string GetHardwareOptionList(bool includeModelBasedOptions)
        {
            // Be sure we are initialized...
            if (!m_hwPhysicalLicenseFactoryInvoked)
            {
                LoadHwPhysicalLicensesViaFactory();
            }

            Dictionary<string, string> authorizedLicenses = new Dictionary<string, string>();
            SortedDictionary<PhysicalLicenseKey, CustomerLicenseInfo> licenses = GetInstalledCustomerLicenseInfo(true);
            AddPhysicsReportedOptions(licenses);
            AddBundleAuthorizedHwToCustomerLicenseInfo(includeModelBasedOptions, licenses);
            AddServiceEnabledToCustomerLicenses(licenses);

            // The return value is a comma delimited string
            StringBuilder list = new StringBuilder();

            foreach (CustomerLicenseInfo licInfo in licenses.Values)
            {
                // Want hardware option list
                if (string.IsNullOrEmpty(licInfo.OptionCode) || !licInfo.IsHW) // must check isHW here
                {
                    continue;
                }

                if (!authorizedLicenses.ContainsKey(licInfo.OptionCode) && licInfo.OptionCode.Length <= 3)
                {
                    authorizedLicenses.Add(licInfo.OptionCode, licInfo.OptionCode);
                    if (list.Length > 0)
                    {
                        list.Append(',');
                    }

                    list.Append(licInfo.OptionCode);
                }
            }

            return list.ToString();
        }

        public string GetModelNumber()
        {
            return m_modelNumber;
        }

        public string FwVersion
        {
            get
            {
                return Agilent.SA.SystemApplication.SystemInfo.FirmwareLevel;
            }
        }

        public bool ModelNumberIsValid
        {
            get { return m_modelNumberValidated; }
        }

        public string GetDescription(string feature)
        {
            // Returns null when the descriptions were never loaded or Dispose has cleared them.
            if (m_licenseDictionary == null)
            {
                return null;
            }

            return m_licenseDictionary.GetDescription(feature);
        }

        /// <summary>
        /// A feature counts as a hardware option when it contains the model number anywhere, so for
        /// model M1 both "M1-AB1" and "XM1Y" qualify.
        /// </summary>
        public bool IsHardwareOption(string feature)
        {
            if (feature.IndexOf(m_modelNumber) < 0)
            {
                return false;
            }

            return true;
        }
        #endregion

        #region ILicenseService Members
        public void LoadPhysicalLicenses(string[] nameList)
        {
            // The array overload already catches failures per assembly, so this catch sees
            // failures outside that loop, such as a null array. It publishes and rethrows them.
            try
            {
                LoadAndCreatePhysicalLicenses(nameList);
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("LoadHwPhysicalLicenses", ex);
                throw;
            }
        }
        
        // Independent of VinD (TORO 751878)
        public void LoadPhysicalLicenses(string appScpiName, string asmName, StringCollection factories, string appPath = null)
        {
            // Tries each named factory in the assembly and succeeds if any of them did. When none
            // did and the application is not BASIC, the miss is only traced. Every exception is
            // published and swallowed.
            try
            {
                bool factored = false;

                if (factories != null && factories.Count > 0)
                {
                    foreach (string factory in factories)
                    {
                        factored |= LoadPhysicalLicensesViaFactory(asmName, factory, !m_modelNumberValidated, appPath);
                    }
                }

                if (!factored && !appScpiName.Equals("BASIC", StringComparison.InvariantCultureIgnoreCase))
                {
                    string message = string.Format("LoadPhysicalLicenses({0}, '{1}', {2}, {3}) no factory found", 
                        string.IsNullOrEmpty(appScpiName) ? "<null>" : appScpiName,
                        asmName,
                        factories == null ? "<null>" : factories.Count.ToString(),
                        appPath == null ? "<null>" : appPath);
                    Trace.WriteLine(string.Format(message), m_debug.DisplayName);
                }
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("LoadPhysicalLicenses", ex);
            }
        }

        /// <summary>
        /// Calls Initialize on every registered logical license. An exception stops the loop and
        /// reaches the caller.
        /// </summary>
        public void InitializeLogicalLicenses()
        {
            foreach (ILogicalLicense license in _logicalFeatures.Values)
            {
                license.Initialize();
            }
        }

        public void InitializeLogicalLicenses(ILogicalLicense licenseIn)
        {
            licenseIn.Initialize();
        }

        private const string LicenseFileExtensionString = ".lic"; 

        /// <summary>
        /// Appends a trimmed field to the last line of a generated license. A new line is started
        /// when the last line's length plus the field's length would exceed 60; the joining space
        /// is not counted. For example, a 55-character line plus "uncounted" (9 characters) exceeds
        /// 60, so that field begins a new line.
        /// </summary>
        private void AddFeatureField(List<string> featureLines, string field)
        {
            field = field.Trim();

            string addToTail = string.Empty;
            if (featureLines.Count > 0)
            {
                addToTail = featureLines[featureLines.Count - 1];
                featureLines.RemoveAt(featureLines.Count - 1);
            }

            if (addToTail.Length + field.Length > LicenseFile_AddContinuationLineLength)
            {
                featureLines.Add(addToTail);
                addToTail = string.Empty;
            }

            if (string.IsNullOrEmpty(addToTail))
            {
                addToTail = field;
            }
            else
            {
                addToTail = addToTail + " " + field;
            }

            featureLines.Add(addToTail);
        }

        /// <summary>
        /// Removes spaces from the signature and adds it in four-character chunks so it can wrap
        /// across lines. The first chunk carries the SIGN=" prefix and the last carries the closing
        /// quote, so "ABCD EFGH IJ" becomes the fields SIGN="ABCD, EFGH and IJ". An empty signature
        /// adds no field.
        /// </summary>
        private void AddFeatureSignField(List<string> featureLines, string sign)
        {
            List<string> signChunks = new List<string>();

            sign = sign.Trim().Replace(" ", "");
            while (sign.Length > 4)
            {
                signChunks.Add(sign.Substring(0, 4));
                sign = sign.Substring(4);
            }

            if (!string.IsNullOrEmpty(sign))
            {
                signChunks.Add(sign);
            }

            for (int i = 0; i < signChunks.Count; i++)
            {
                if (i == 0)
                {
                    AddFeatureField(featureLines, "SIGN=\"" + signChunks[i]);
                }
                else if (i == signChunks.Count - 1)
                {
                    AddFeatureField(featureLines, signChunks[i] + "\"");
                }
                else
                {
                    AddFeatureField(featureLines, signChunks[i]);
                }
            }
        }

        /// <summary>
        /// Writes data as ASCII to a new file with a GUID name and the .lic extension in the
        /// provider's license path; characters outside ASCII become '?'. FileMode.CreateNew throws
        /// if the name already exists, and IO errors reach the caller.
        /// </summary>
        public bool InstallLicenseFile(string data)
        {
            byte[] buffer = new ASCIIEncoding().GetBytes(data);
            string filename = AgilentLicenseProvider.LicensePath + "\\" + Guid.NewGuid().ToString() + LicenseFileExtensionString;
            FileStream fileStream = new FileStream(filename, FileMode.CreateNew);
            fileStream.Write(buffer, 0, buffer.Length);
            fileStream.Close();
            return true;
        }

        /// <summary>
        /// Builds and writes a license line from option text and property text of the form
        /// "sign[,date[,serial]]". The thread culture is set to en-US so the date parses and
        /// formats with English month names. The fields follow a fixed order: FEATURE and name, a
        /// fixed literal, version, expiration or PermanentTag, "uncounted", HOSTID, an optional
        /// serial, TS_OK, then the signature. Without a serial, HOSTID carries the host id
        /// directly. With one, a T prefix is added, and a serial other than sn=0 becomes its own
        /// field.
        /// </summary>
        public bool InstallLicenseFile(string option, string property)
        {
            string feature = string.Empty;
            string ver = string.Empty;
            string sign = string.Empty;
            string sn = string.Empty;

            string permanent = PermanentTag;

            CultureInfo saveCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

            PhysicalLicenseKey key = ParseOption(option, true);
            feature = key.Feature;
            ver = key.VersionText;

            // Parts after the third comma-separated one are ignored. A date that does not parse
            // makes Convert.ToDateTime throw.
            string[] token = property.Split(',');
            if (token.Length == 1)
            {
                sign = token[0].Trim();
            }
            else if (token.Length == 2)
            {
                sign = token[0].Trim();
                // The date is rewritten as day, month abbreviation and year, in lower case.
                permanent = Convert.ToDateTime(token[1].Trim()).ToString("dd-MMM-yyyy").ToLower();
            }
            else
            {
                sign = token[0].Trim();
                permanent = Convert.ToDateTime(token[1].Trim()).ToString("dd-MMM-yyyy").ToLower();
                sn = token[2].Trim();
            }

            // Build feature line information
            string hostId = GetHostId();

            List<string> featureLines = new List<string>();
            AddFeatureField(featureLines, "FEATURE " + feature);
            AddFeatureField(featureLines, "agilent");
            AddFeatureField(featureLines, ver);
            AddFeatureField(featureLines, permanent);
            AddFeatureField(featureLines, "uncounted");

            // TDR 38256
            if (string.IsNullOrEmpty(sn))
            {
                AddFeatureField(featureLines, "HOSTID=VDH=" + hostId);
            }
            else if (sn.ToLower().Equals("sn=0"))
            {
                AddFeatureField(featureLines, "HOSTID=VDH=T" + hostId);
            }
            else
            {
                AddFeatureField(featureLines, "HOSTID=VDH=T" + hostId);
                AddFeatureField(featureLines, sn);
            }

            AddFeatureField(featureLines, "TS_OK");
            AddFeatureSignField(featureLines, sign);

            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < featureLines.Count; i++)
            {
                if (i > 0)
                {
                    // Pieces after the first are preceded by the continuation string, so the file
                    // holds one logical line.
                    builder.Append(LicenseFile_LineContinuationString);
                }

                builder.Append(featureLines[i]);
            }

            string combinedLicenseLines = builder.ToString();

            // Write out the license file.
            try
            {
                // Write errors are published and become false; the finally block restores the
                // saved culture.
                bool written = InstallLicenseFile(combinedLicenseLines);

                if (m_debug.TraceInfo)
                {
                    string message = $"Install of feature='{feature}', version='{ver} returned {written}";
                    Trace.WriteLine(message, m_debug.DisplayName);
                }
                return written;
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("InstallLicenseFile", ex);
                return false;
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = saveCulture;
            }
        }

        private static string DiskName(PhysicalLicenseKey key)
        {
            // Builds the path "<LicensePath>\<feature> <version>.lic", for example "F1 1.0.lic"
            // for F1:1.0.
            return AgilentLicenseProvider.LicensePath + "\\" + key.Feature + " " + key.VersionText + LicenseFileExtensionString;
        }

        public bool RemoveLicenseFile(PhysicalLicenseKey key)
        {
            // Deletes the license file named by key. Each part must be non-empty, contain no
            // character that is invalid in file names, and not consist only of dots and spaces, so
            // neither part can add a directory separator or be "." or "..". Errors are published
            // and return false.
            try
            {
                if (!IsPlainFileNamePart(key.Feature) || !IsPlainFileNamePart(key.VersionText))
                {
                    Trace.WriteLineIf(m_debug.TraceInfo, $"Delete of {key} rejected, not a license file name", m_debug.DisplayName);
                    return false;
                }

                string filename = DiskName(key);
                bool removed = DeleteFile(filename);

                if (m_debug.TraceInfo)
                {
                    string message = $"Delete of {key} returned {removed}";
                    Trace.WriteLine(message, m_debug.DisplayName);
                }
                return removed;
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("RemoveLicenseFile", ex);
                return false;
            }
        }

        private static bool IsPlainFileNamePart(string part)
        {
            return !string.IsNullOrEmpty(part)
                && part.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && part.Trim('.', ' ').Length > 0;
        }

        private static bool DeleteFile(string path)
        {
            // Tries File.Delete up to three times, pausing 500 ms after each IOException, and
            // returns whether the last attempt succeeded. File.Delete does not throw for a missing
            // file, so an absent file counts as removed. Exceptions other than IOException reach
            // the caller.
            bool success = true;
            for (int retries = 0; retries < 3; ++retries)
            {
                try 
                { 
                    File.Delete(path);
                    success = true;
                }
                catch (IOException ex)
                {
                    MessageLogger.Instance.PublishException("Delete File", ex);
                    Thread.Sleep(500);
                    success = false;
                    continue;
                }
                break;
            }
            return success;

        }

        public bool RemoveLicenseFile(string option)
        {
            // Resolves the option without promoting definitions, so "F1" targets the latest known
            // version, or 1.000 if none is known.
            PhysicalLicenseKey key = ParseOption(option, false);

            bool removed = false;
            try
            {
                removed = RemoveLicenseFile(key);
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("RemoveLicenseFile", ex);
                return false;
            }

            return removed;
        }

        /*
        * Returns the feature, version and license details (signature,
        * expiration date and serial number) for the given option.
        */
        public string GetPhysicalLicenseInfo(string option)
        {
            // The option is resolved without promoting definitions. The detail comes from
            // RetrieveLicenseInfo, so its caching applies.
            PhysicalLicenseKey key = ParseOption(option, false);
            string info = key.Feature + "," + key.VersionText + "," + RetrieveLicenseInfo(key);
            return info;
        }

        public string GetDiagPhysicalLicenseInfo(string option)
        {
            // Returns "feature,version,licenseKey" for a defined license whose state is not
            // NotInstalled; otherwise returns an empty string.
            PhysicalLicenseKey key = ParseOption(option, false);
            IPhysicalLicenseInfo license = this.GetPhysicalLicenseInfo(key);

            string info;
            if (license != null && license.State != PhysicalLicenseState.NotInstalled)
            {
                info = key.Feature + "," + key.VersionText + "," + license.LicenseKey;
            }
            else
            {
                info = "";
            }
            
            return info;
        }

        public void InstallDiagLicenseFile(string option)
        {
            // Enables a diagnostic license in memory. The option is resolved with promotion, and a
            // ServiceEnabledLicenseInfo is built under the en-US culture. The entry is recorded in
            // m_diagLicenses, where Dictionary.Add throws if the key is already present. A defined
            // license is then set Enabled with the fixed key text, and its subscribers are
            // notified.
            string feature = "";
            string ver = "";
            string interf = "000000000000";

            CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

            PhysicalLicenseKey key = this.ParseOption(option, true);
            feature = key.Feature;
            ver = key.VersionText;

            ServiceEnabledLicenseInfo licenseInfo = new ServiceEnabledLicenseInfo(feature,
                                                                                  ver,
                                                                                  (string)null);

            System.Threading.Thread.CurrentThread.CurrentCulture = culture;

            m_diagLicenses.Add(key, licenseInfo);

            IPhysicalLicense licenseObject = _physicalFeatures.Contains(key) ? _physicalFeatures[key] : null;
            if (licenseObject != null)
            {
                licenseObject.ExpirationDate = licenseInfo.ExpirationDate.ToString();
                licenseObject.LicenseKey = interf;
                licenseObject.State = PhysicalLicenseState.Enabled;
                licenseObject.Notify(PhysicalLicenseEventType.None);
            }
        }

        public void RemoveDiagLicenseFile(string option)
        {
            // Drops the diagnostic entry if there is one. Any defined license is then marked
            // NotInstalled and raises Removed, whether or not it had been enabled as a diagnostic
            // license.
            PhysicalLicenseKey key = ParseOption(option, false);
            if (m_diagLicenses.ContainsKey(key))
            {
                m_diagLicenses.Remove(key);
            }

            IPhysicalLicense licenseObject = _physicalFeatures.Contains(key) ? _physicalFeatures[key] : null;
            if (licenseObject != null)
            {
                licenseObject.State = PhysicalLicenseState.NotInstalled;
                licenseObject.Notify(PhysicalLicenseEventType.Removed);
            }
        }

        public void HandleDiagLicenseFile(string option, bool flag)
        {
            // With flag true, it finds every logical license that depends on a license of the
            // option's feature. All enabled dependents of those logical licenses are turned off
            // and their diagnostic entries removed, and then the option is enabled. For a logical
            // license L depending on P1 and P2 with P1 enabled, enabling P2 first disables P1,
            // leaving P2 the only enabled dependent. If the target is itself enabled, its own
            // entry is removed here, so the Add in InstallDiagLicenseFile does not meet its key
            // twice. With flag false, the option is removed.
            if (flag == true)
            {
                PhysicalLicenseKey key = ParseOption(option, true);

                lock (_logicalLicenseState)
                {
                    foreach (ILogicalLicense logLic in _logicalFeatures.Values)
                    {
                        bool containsLicense = false;
                        var physKeys = logLic.DependentLicenses;
                        foreach (PhysicalLicenseKey physKey in physKeys)
                        {
                            IPhysicalLicense physLic = _physicalFeatures.Contains(physKey) ? _physicalFeatures[physKey] : null;

                            if (physLic != null)
                            {
                                if (key.Feature.Equals(physLic.Feature))
                                {
                                    containsLicense = true;
                                    break;
                                }
                            }
                        }

                        if (containsLicense == true)
                        {
                            foreach (PhysicalLicenseKey physKey in physKeys)
                            {
                                IPhysicalLicense physLic = _physicalFeatures.Contains(physKey) ? _physicalFeatures[physKey] : null;

                                if (physLic != null)
                                {
                                    if (physLic.State == PhysicalLicenseState.Enabled)
                                    {
                                        PhysicalLicenseKey fullKey = physLic.Key;
                                        if (m_diagLicenses.ContainsKey(fullKey))
                                        {
                                            m_diagLicenses.Remove(fullKey);
                                        }

                                        physLic.State = PhysicalLicenseState.NotInstalled;
                                        physLic.Notify(PhysicalLicenseEventType.Removed);
                                    }
                                }
                            }
                        }
                    }
                }

                InstallDiagLicenseFile(option);
            }
            else
            {
                RemoveDiagLicenseFile(option);
            }
        }

        public string GetDiagLicenseFeatureList()
        {
            // Lists the features of module entries and valid installed licenses, then the
            // diagnostic features, comma-separated. A feature present in both appears twice.
            StringBuilder licenseInfo = new StringBuilder();

            SortedDictionary<PhysicalLicenseKey, CustomerLicenseInfo> licenses = GetInstalledCustomerLicenseInfo(true);
            AddPhysicsReportedOptions(licenses);

            int totalCount = licenses.Count;

            foreach (KeyValuePair<PhysicalLicenseKey, CustomerLicenseInfo> item in licenses)
            {
                var licInfo = item.Value;
                var licKey = item.Key;
                string featStr = licInfo.Feature.Trim();

                if (licenseInfo.Length > 0)
                {
                    licenseInfo.Append(",");
                }
                licenseInfo.Append(featStr);
            }

            foreach (ServiceEnabledLicenseInfo diagInfo in m_diagLicenses.Values)
            {
                string featStr = diagInfo.Feature.Trim();

                if (licenseInfo.Length > 0)
                {
                    licenseInfo.Append(",");
                }
                licenseInfo.Append(featStr);
            }

            return licenseInfo.ToString();

        }
        
        public string[] GetInstalledDiagPhysicalLicenseList()
        {
            // Lists module entries, valid installed licenses, every bundle-authorized license and
            // every service-enabled license as license info lines. Unlike
            // GetInstalledPhysicalLicenseList, it returns an empty array when nothing is found.
            SortedDictionary<PhysicalLicenseKey, CustomerLicenseInfo> licenses = GetInstalledCustomerLicenseInfo(true);
            AddPhysicsReportedOptions(licenses);
            AddAllBundleAuthorizedLicToCustomerLicenseInfo(licenses);
            AddServiceEnabledToCustomerLicenses(licenses);

            List<string> licenseInfo = new List<string>();
            foreach (CustomerLicenseInfo licInfo in licenses.Values)
            { 
                licenseInfo.Add(CreateLicenseInfoLine(licInfo));
            }

            return licenseInfo.ToArray();
        }

        private enum DefinedPhysLicEnum
        {
            Model = 0,
            Installed,
            Uninstalled
        }

        private class DefinedPhysLicEntry
        {
            public DefinedPhysLicEnum Source { get; private set; }
            public IPhysicalLicBaseInfo PhysLic { get; private set; }

            /// <summary>
            /// Trace entry for the summary in SetPhysicalLicenses. The padded labels are all twelve
            /// characters long, so the state summaries line up in one column. A formatting error
            /// yields "&lt;Format Error&gt;" instead of throwing.
            /// </summary>
            public DefinedPhysLicEntry(DefinedPhysLicEnum source, IPhysicalLicBaseInfo physLic)
            {
                Source = source;
                PhysLic = physLic;
            }

            private string SourceToPaddedString()
            {
                switch (Source)
                {
                    case DefinedPhysLicEnum.Uninstalled:
                        return " Uninstalled";
                    case DefinedPhysLicEnum.Model:
                        return "=====> Model";
                    case DefinedPhysLicEnum.Installed:
                        return "=> Installed";
                }
                return "Unknown";
            }

            public override string ToString()
            {
                try
                {
                    return string.Format("{0}, {1}", Source, PhysLic.StateSummary);
                }
                catch 
                {
                    return "<Format Error>";
                }
            }

            public string ToPaddedString()
            {
                try
                {
                    return string.Format("{0}, {1}", SourceToPaddedString(), PhysLic.StateSummary);
                }
                catch
                {
                    return "<Format Error>";
                }
            }
        }

        private class CustomerLicenseInfo : LicenseInfoBase, IComparable<CustomerLicenseInfo>
        {
            private InstalledLicense _installedLicense;

            /// <summary>
            /// Source-neutral view of one licensed key, used by the list and state methods. Entries
            /// built from an installed license keep it for validity checks. Entries from other
            /// sources have none and always count as valid and validated. For installed entries,
            /// the option code and base id come from TemplateData, and IsHW holds when the base id
            /// equals the model number.
            /// </summary>
            public string OptionCode { get; private set; }
            public string ExpirationDate { get; private set; }
            public string EnabledBy { get; private set; }
            public bool IsHW { get; private set; }
            public PhysLicCheckoutState CheckoutState { get; private set; }

            public bool IsValid
            {
                get { return _installedLicense == null || _installedLicense.IsValid; }
            }

            public bool HasBeenValidated
            {
                // DoSetPhysicalLicenses chooses NotCheckedOut when this is false, that is, while
                // the installed license's validity is still unknown.
                get { return _installedLicense == null || _installedLicense.ValidationState != InstalledLicenseValidationEnum.ValidityUnknown; }
            }

            public CustomerLicenseInfo(InstalledLicense alpLicense, string modelNum)
                : base(alpLicense.Key, alpLicense.LicenseSource)
            {
                _installedLicense = alpLicense;
                ExpirationDate = alpLicense.License.ExpirationDate;
                EnabledBy = alpLicense.License.Signature.Replace(" ", "");
                OptionCode = TemplateData.Option;
                IsHW = TemplateData.BaseId == modelNum;
                CheckoutState = PhysLicCheckoutState.CheckOutNotRequired;
            }

            public CustomerLicenseInfo(LicenseSourceEnum source, string feature, string optCode, string enabledBy,
                                       string version = DefaultLicenseVersion, string expirationDate = PermanentTag, bool isHw = true,
                                       PhysLicCheckoutState checkoutState = PhysLicCheckoutState.CheckOutNotRequired)
                : base(new PhysicalLicenseKey(feature, version), source)
            {
                ExpirationDate = expirationDate;
                EnabledBy = enabledBy;
                OptionCode = optCode;
                IsHW = isHw;
                CheckoutState = checkoutState;
            }

            public int CompareTo(CustomerLicenseInfo other)
            {
                // Ordering follows the key alone.
                return Key.CompareTo(other.Key);
            }

            public override string ToString()
            {
                return Key.ToString();
            }
        }

        private class InstalledLicenseStorageCoordinator : IInstalledLicenseStorageCoordinator
        {
            /// <summary>
            /// Gives the bundle and service caches controlled access to this handler's private
            /// state. Through it they can promote uninstalled definitions, ask the installed,
            /// bundle and service sources, look up defined licenses and queue actions on the shared
            /// action queue.
            /// </summary>
            private LicenseHandler _licHandler;

            public InstalledLicenseStorageCoordinator(LicenseHandler licHandler)
            {
                _licHandler = licHandler;
            }

            public void UpdatePhysicalLicenseList(PhysicalLicenseKey key)
            {
                _licHandler.CheckForUninstalledValidLicense(key);
            }

            public bool IsLicensedByALP(PhysicalLicenseKey key)
            {
                bool licensed = _licHandler.m_installedLicensesCache.IsLicensed(key, true);
                if (LicenseHandler.DebugSwitch.TraceVerbose)
                {
                    Trace.WriteLine($"IsLicensedByALP({key}) returning {licensed}", LicenseHandler.DebugSwitch.DisplayName);
                }
                return licensed;
            }

            public bool IsLicensedByBundle(PhysicalLicenseKey key)
            {
                bool licensed = _licHandler.m_bundleAuthorizedLicenseCache.IsValid(key);
                if (LicenseHandler.DebugSwitch.TraceVerbose)
                {
                    Trace.WriteLine($"IsLicensedByBundle({key}) returning {licensed}", LicenseHandler.DebugSwitch.DisplayName);
                }
                return licensed;
            }

            public bool IsLicensedByService(PhysicalLicenseKey key)
            {
                bool licensed = _licHandler.m_serviceEnabledLicenseCache.IsLicensed(key);
                if (LicenseHandler.DebugSwitch.TraceVerbose)
                {
                    Trace.WriteLine($"IsLicensedByService({key}) returning {licensed}", LicenseHandler.DebugSwitch.DisplayName);
                }
                return licensed;
            }

            public IPhysicalLicense GetPhysicalLicense(PhysicalLicenseKey key)
            {
                if (!_licHandler._physicalFeatures.Contains(key))
                {
                    return null;
                }
                return _licHandler._physicalFeatures[key];
            }

            public string ModelNumber
            {
                get { return _licHandler.m_modelNumber; }
            }

            public bool ModelIsValid
            {
                get { return _licHandler.m_modelNumberValidated; }
            }

            public void AddActionToQueue(LicenseActionBase action)
            {
                _licHandler._licenseActionQueue.Add(action);
            }
        }

        private sealed class ModuleLicenseValidatorProxy : IExternalLicenseValidator
        {
            /// <summary>
            /// Connects the module manager back to this handler. Feature checks ask the installed
            /// cache at version 1.000. Deletion removes the file "&lt;feature&gt; 1.000.lic", and
            /// only for features that contain "_MU_".
            /// </summary>
            private LicenseHandler _licHandler;

            public ModuleLicenseValidatorProxy(LicenseHandler licHandler)
            {
                _licHandler = licHandler;
            }

            public bool IsFeatureLicensed(string feature)
            {
                PhysicalLicenseKey key = new PhysicalLicenseKey(feature, DefaultLicenseVersion);
                bool licensed = _licHandler.m_installedLicensesCache.IsLicensed(key, true);
                if (LicenseHandler.DebugSwitch.TraceVerbose)
                {
                    Trace.WriteLine($"IsLicensedByALP({key}) returning {licensed}", LicenseHandler.DebugSwitch.DisplayName);
                }
                return licensed;
            }

            public void DeleteFeature(string feature)
            {
                // Only module upgrade licenses are deleted
                if (!feature.Contains("_MU_"))
                {
                    return;
                }

                if (LicenseHandler.DebugSwitch.TraceVerbose)
                {
                    Trace.WriteLine($"Deleteing module upgrade license feature {feature}", LicenseHandler.DebugSwitch.DisplayName);
                }

                _licHandler.RemoveLicenseFile(new PhysicalLicenseKey(feature, DefaultLicenseVersion));
            }
        }

        // Return a list of defined licenses
        private DefinedPhysLicEntry[] GetDefinedPhysicalLicenseList(bool includeUninstalled)
        {
            // The model bundle is entered first under its key, so a table entry with the same key
            // is traced as a duplicate instead of listed. The result comes out in key order.
            SortedList<PhysicalLicenseKey, DefinedPhysLicEntry> definedLicenses = new SortedList<PhysicalLicenseKey, DefinedPhysLicEntry>();

            if (m_modelBasedBundle != null)
            {
                definedLicenses.Add(m_modelBasedBundle.Key, new DefinedPhysLicEntry(DefinedPhysLicEnum.Model, m_modelBasedBundle));
            }

            foreach (PhysicalLicenseKey key in _physicalFeatures.Keys)
            {
                IPhysicalLicense license = _physicalFeatures[key];
                if (license != null)
                {
                    if (!definedLicenses.ContainsKey(key))
                    {
                        definedLicenses.Add(key, new DefinedPhysLicEntry(DefinedPhysLicEnum.Installed, license));
                    }
                    else
                    {
                        Trace.WriteLineIf(m_debug.TraceWarning, "Duplicate physical license in _physicalFeatures: " + key.ToString(), m_debug.DisplayName);
                    }
                }
            }

            DefinedPhysLicEntry[] list = new DefinedPhysLicEntry[definedLicenses.Count];
            definedLicenses.Values.CopyTo(list, 0);
            return list;
        }

        // TORO 7071, TORO 934914
        public void InitializeSpecialLicenses()
        {
            // Cache ServiceEnable Key
            DiagTimer timer = DiagTimer.ConditionallyCreateTimer("Initialize Special Licenses");
            // The service cache is reloaded by RecallFromRegistry before its keys are read, so the
            // promotion loop sees the stored service-enabled licenses.
            m_serviceEnabledLicenseCache.RecallFromRegistry();

            // Account for any service enabled licenses when evaluating physical licenses.
            foreach (PhysicalLicenseKey key in m_serviceEnabledLicenseCache.GetAuthorizedKeys())
            {
                CheckForUninstalledValidLicense(key);
            }

            if (timer != null)
            {
                timer.Stop();
            }
        }

        /// <summary>
        /// Calculate a number read from the firmware that can be given to the call
        /// center to return a valid authorization code.</summary>
        /// <returns>The service challenge code.</returns>
        public uint GetServiceChallengeCode()
        {
            // Delegates to the service cache, which generates the code.
            return m_serviceEnabledLicenseCache.GenerateChallengeCode();
        }

        public void EnableService(string featureVersionText, string passwd, string modifiers = null)
        {
            // Adds a service-enabled license once the service cache accepts the password. A
            // password that is not an unsigned integer skips the cache and changes nothing,
            // without error; "12x", for example, does nothing. On success the activation hook
            // runs. A failed authentication raises an InstrumentException with CommandError, and
            // any other result is ignored.
            PhysicalLicenseKey key = ParseOption(featureVersionText, true);

            // Get the service authorization password in order to enable or modify the service enabled entry.
            ServiceEnabledLicenseCache.LicenseActionResult result = ServiceEnabledLicenseCache.LicenseActionResult.NoChange;
            uint passwordParameter = 0; 
            if (uint.TryParse(passwd, out passwordParameter))
            {
                result = m_serviceEnabledLicenseCache.AddLicense(key.Feature, key.VersionText, passwordParameter, modifiers);
            }

            if (result == ServiceEnabledLicenseCache.LicenseActionResult.Success)
            {
                ActivateBackdoorLicensedSWApp(featureVersionText);
            }
            else if (result == ServiceEnabledLicenseCache.LicenseActionResult.FailedAuthentication)
            {
                throw new Keysight.Ccl.Api.InstrumentException(
                    Keysight.Ccl.Api.ScpiStatusNumber.CommandError,
                    new InvalidDataException("Invalid authentication code"));
            }
        }

        public void DisableService(string option, string passwd)
        {
            // Mirror of EnableService for removal. The option is resolved without promotion, and
            // the same password parsing and error rules apply.
            PhysicalLicenseKey key = ParseOption(option, false);
            ServiceEnabledLicenseCache.LicenseActionResult result = ServiceEnabledLicenseCache.LicenseActionResult.NoChange;
            uint myPasswd = 0;

            if (uint.TryParse(passwd, out myPasswd))
            {
                result = m_serviceEnabledLicenseCache.RemoveLicense(key.Feature, key.VersionText, myPasswd);
            }

            if (result == ServiceEnabledLicenseCache.LicenseActionResult.Success)
            {
                DeactivateBackdoorLicensedSWApp(option);
            }
            else if (result == ServiceEnabledLicenseCache.LicenseActionResult.FailedAuthentication)
            {
                throw new Keysight.Ccl.Api.InstrumentException(
                    Keysight.Ccl.Api.ScpiStatusNumber.CommandError,
                    new InvalidDataException("Invalid authentication code"));
            }
        }

        public PhysicalLicenseKey[] GetServiceList()
        {
            return m_serviceEnabledLicenseCache.GetAuthorizedKeys();
        }

        internal bool CheckOutServiceLicense(string featureVersion, string client)
        {
            // The checkout calls for service-enabled licenses build the key from one
            // feature-and-version string and let the service cache track the client.
            PhysicalLicenseKey key = new PhysicalLicenseKey(featureVersion, true);
            return m_serviceEnabledLicenseCache.CheckOutToClient(key, client);
        }

        internal bool CheckInServiceLicense(string featureVersion, string client)
        {
            PhysicalLicenseKey key = new PhysicalLicenseKey(featureVersion, true);
            return m_serviceEnabledLicenseCache.CheckInForClient(key, client);
        }

        internal bool IsServiceLicenseCheckedOut(string featureVersion, string client)
        {
            PhysicalLicenseKey key = new PhysicalLicenseKey(featureVersion, true);
            return m_serviceEnabledLicenseCache.IsCheckedOutToClient(key, client);
        }

        internal string GetServiceCheckoutSummary(PhysicalLicenseKey key)
        {
            return m_serviceEnabledLicenseCache.GetCheckoutSummary(key);
        }

        /// <summary> Activate BACKDOOR application after authorization
        /// </summary>
        /// <param name="featureVersionText">Do not use "*" for the Version</param>
        private void ActivateBackdoorLicensedSWApp(string featureVersionText)
        {
        }

        /// <summary> Deactivate BACKDOOR application after authorization
        /// </summary>
        /// <param name="featureVersionText">Do not use "*" for the Version</param>
        private void DeactivateBackdoorLicensedSWApp(string featureVersionText)
        {
        }

        public bool IsServiceEnabled(string featureVersionText)
        {
            // Resolves the option without promotion and asks only the service cache.
            PhysicalLicenseKey key = ParseOption(featureVersionText, false);
            return m_serviceEnabledLicenseCache.IsLicensed(key);
        }

        // END TORO 7071
        #endregion

        #region ACP Licensing handlers (TORO 660899, TORO 610899) 

        public DateTime GetAusDate()
        {
            // Delegates to the installed cache.
            return m_installedLicensesCache.GetAusDate();
        }

        public void OnLicenseRemoved(AgilentLicense license)
        {
            // Handles a removal event from the provider; before startup completes, the event is
            // queued and replayed later. Otherwise the in-process counter is raised for the
            // duration of the handler. An event for an undefined license is ignored. For a defined
            // one, the installed cache is told its data changed, and a reevaluation to
            // NotInstalled with a Removed event is queued.
            if (DelayAlpEntryProcessing(DelayedAlpEventType.Removed, license))
            {
                return;
            }

            DiagTimer timer = DiagTimer.ConditionallyCreateTimer("License removed", license, TraceLevel.Info);
            try
            {
                // The counter is raised inside try and lowered in finally, so early returns keep
                // the count balanced.
                System.Threading.Interlocked.Increment(ref m_alpEventsInProcess);

                string planningFeatureKey = license.Feature;
                string version = license.Version;
                PhysicalLicenseKey key = new PhysicalLicenseKey(planningFeatureKey, version);
                IPhysicalLicense physicalLicense = _physicalFeatures[key];
                if (physicalLicense == null)
                {
                    return;
                }

                m_installedLicensesCache.NotifyLicensesChanged();
                _licenseActionQueue.Add(new LicenseRemovedExpiredAction(
                                                RevaluateRemovedExpiredPhysicalLicense,
                                                physicalLicense, 
                                                PhysicalLicenseState.NotInstalled, 
                                                PhysicalLicenseEventType.Removed));

            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("OnLicenseRemoved()", ex);
            }
            finally
            {
                System.Threading.Interlocked.Decrement(ref m_alpEventsInProcess);

                if (timer != null)
                {
                    timer.Stop();
                }
            }
        }

        public void OnLicenseInstalled(AgilentLicense license)
        {
            // Handles an install event. Promotion runs first so a newly authorized definition has
            // a license object. The expiration is then copied and the prior state captured, so the
            // queued reevaluation notifies subscribers only when validation changes the state.
            if (DelayAlpEntryProcessing(DelayedAlpEventType.Installed, license))
            {
                return;
            }

            DiagTimer timer = DiagTimer.ConditionallyCreateTimer("License installed", license, TraceLevel.Info);
            try
            {
                System.Threading.Interlocked.Increment(ref m_alpEventsInProcess);
                PhysicalLicenseKey key = new PhysicalLicenseKey(license.Feature, license.Version);
                PhysicalLicenseState priorState = PhysicalLicenseState.NotCheckedOut;

                CheckForUninstalledValidLicense(key);

                IPhysicalLicense physicalLicense = _physicalFeatures[key];
                if (physicalLicense == null)
                {
                    return;
                }
                physicalLicense.ExpirationDate = license.ExpirationDate;
                priorState = physicalLicense.State;

                m_installedLicensesCache.NotifyLicensesChanged();
                _licenseActionQueue.Add(new LicenseInstallAction(ReevaluateInstalledPhysicalLicense, priorState, physicalLicense));
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("OnLicenseInstalled()", ex);
            }
            finally
            {
                System.Threading.Interlocked.Decrement(ref m_alpEventsInProcess);

                if (timer != null)
                {
                    timer.Stop();
                }
            }
        }

        public void OnLicenseExpired(AgilentLicense license)
        {
            // Handles an expiry like a removal, except that the reevaluation targets the Expired
            // state and event.
            if (DelayAlpEntryProcessing(DelayedAlpEventType.Expired, license))
            {
                return;
            }

            DiagTimer timer = DiagTimer.ConditionallyCreateTimer("License expired", license, TraceLevel.Info);
            try
            {
                System.Threading.Interlocked.Increment(ref m_alpEventsInProcess);

                string planningFeatureKey = license.Feature;
                string version = license.Version;
                PhysicalLicenseKey key = new PhysicalLicenseKey(planningFeatureKey, version);
                IPhysicalLicense physicalLicense = _physicalFeatures[key];
                if (physicalLicense == null)
                {
                    return;
                }

                m_installedLicensesCache.NotifyLicensesChanged();
                _licenseActionQueue.Add(new LicenseRemovedExpiredAction(
                                                RevaluateRemovedExpiredPhysicalLicense,
                                                physicalLicense,
                                                PhysicalLicenseState.Expired,
                                                PhysicalLicenseEventType.Expired));
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("OnLicenseExpired()", ex);
            }
            finally
            {
                System.Threading.Interlocked.Decrement(ref m_alpEventsInProcess);

                if (timer != null)
                {
                    timer.Stop();
                }
            }
        }

        public void OnTimeRollbackDetected()
        {
            // Not deferred during startup. TimeRollbackedEvent is raised synchronously, and a
            // subscriber's exception is published instead of reaching the provider.
            DiagTimer timer = DiagTimer.ConditionallyCreateTimer("Time Rollback Detected");
            try
            {
                System.Threading.Interlocked.Increment(ref m_alpEventsInProcess);

                if (TimeRollbackedEvent != null)
                {
                    TimeRollbackedEvent.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("OnTimeRollbackDetected()", ex);
            }
            finally
            {
                System.Threading.Interlocked.Decrement(ref m_alpEventsInProcess);

                if (timer != null)
                {
                    timer.Stop();
                }
            }
        }

        public bool AlpEventInProcess
        {
            // True while work could still change license state: there is no provider connection, a
            // handler is running, events are held for startup, or bundle notifications are
            // pending, the last probed by WaitForNotifications(0).
            get
            {
                if (! m_alpInitialized)
                {
                    return true;
                }

                long eventsInProcess = System.Threading.Interlocked.Read(ref m_alpEventsInProcess);
                if (eventsInProcess > 0)
                {
                    return true;
                }

                if (m_delayedAlpEvents.Count > 0)
                {
                    return true;
                }

                // If WaitForNotifications succeeds, there are no pending notifications.
                return ! m_bundleAuthorizedLicenseCache.WaitForNotifications(0);
            }
        }

        public bool WaitForAlpEventComplete(double timeoutSec = 10.0)
        {

            // Polls AlpEventInProcess every 100 ms until it turns false or timeoutSec passes, so
            // the default ten seconds allows about 100 polls. With info tracing, waits longer than
            // 50 ms and timeouts are traced.
            DateTime startTime = DateTime.Now;
            DateTime endTime = startTime.AddSeconds(timeoutSec);
            bool success = false;

            do
            {
                if ( ! AlpEventInProcess)
                {
                    success = true;
                    break;
                }
                Thread.Sleep(100);
            }
            while (DateTime.Now < endTime);

            TimeSpan ellapsed = DateTime.Now - startTime;
            if (m_debug.TraceInfo)
            {
                if (ellapsed.TotalMilliseconds > 50 || !success)
                {
                    string info = success ? $"ALP events completed in {ellapsed.TotalSeconds.ToString("0.0##")} seconds" : $"Timed out after {ellapsed.TotalSeconds.ToString("0.0##")} seconds waiting for ALP events to complete";
                    Trace.WriteLine(info, m_debug.DisplayName);
                }
            }
            return success;
        }
        #endregion

        private void ReevaluateInstalledPhysicalLicense(PhysicalLicenseState priorState, IPhysicalLicense physicalLicense)
        {
            // Queued action for an install; it returns at once after Dispose. The license is
            // validated and notified only if its state now differs from priorState. The bundle
            // cache is then told to re-evaluate, so features it grants through bundles are
            // updated. Exceptions are published.
            if (m_disposed)
            {
                return;
            }
            
            try
            {
                if (physicalLicense != null)
                {
                    physicalLicense.Validate();
                    if (physicalLicense.State != priorState)
                    {
                        physicalLicense.Notify(PhysicalLicenseEventType.None);
                    }
                }

                m_bundleAuthorizedLicenseCache.NotifyOfChanges();
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("ReevaluateInstalledPhysicalLicense()", ex);
            }
        }

        private void RevaluateRemovedExpiredPhysicalLicense(IPhysicalLicense physicalLicense, PhysicalLicenseState notActiveState, PhysicalLicenseEventType notActiveEvent)
        {
            // Queued action for a removal or expiry; it returns at once after Dispose. A license
            // that is still valid after validation is held by another source, and its bundle or
            // service provider, matched by Name, restates it. A license that is neither valid nor
            // in an active state takes notActiveState and raises notActiveEvent. The bundle cache
            // is notified in every case that reaches it.
            if (m_disposed)
            {
                return;
            }

            try
            {
                if (physicalLicense != null)
                {
                    PhysicalLicenseState priorState = physicalLicense.State;

                    physicalLicense.Validate();
                    if (physicalLicense.IsValid())
                    {
                        PhysicalLicenseBase licBase = physicalLicense as PhysicalLicenseBase;
                        if (licBase != null)
                        {
                            if (licBase.Provider.Name == m_bundleAuthorizedLicenseCache.Name)
                            {
                                m_bundleAuthorizedLicenseCache.SetBundledLicenseState(physicalLicense);
                            }
                            else if (licBase.Provider.Name == m_serviceEnabledLicenseCache.Name)
                            {
                                m_serviceEnabledLicenseCache.SetLicenseState(physicalLicense);
                            }
                        }
                    }
                    else if (! physicalLicense.IsActiveState)
                    {
                        physicalLicense.State = notActiveState;
                        physicalLicense.Notify(notActiveEvent);
                    }
                }

                // Update authorization by other, non-ALP licenses
                m_bundleAuthorizedLicenseCache.NotifyOfChanges();
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("RevaluateRemovedExpiredPhysicalLicense()", ex);
            }
        }

        public void InitializeSourceWaveformLicense()
        {
            // Loads the source waveform physical licenses through the configured factory. Only
            // when that succeeded and "<model>.SourceWaveformLogicalLicense" is set does it also
            // load the named logical license assembly.
            DiagTimer timer = DiagTimer.ConditionallyCreateTimer("Initialize Source Waveform Licenses", "", TraceLevel.Verbose);
            bool factored = LoadSourceWaveformPhysicalLicensesViaFactory();
            if (factored)
            {
                string[] licenseNames = new string[1];
                var licname = xSAConfiguration.Instance.Settings.AppSettings[m_modelNumber + ".SourceWaveformLogicalLicense"];
                if (string.IsNullOrEmpty(licname))
                {
                    return;
                }
                licenseNames[0] = licname;
                LoadLogicalLicenses(licenseNames);
            }

            if (timer != null)
            {
                timer.Stop();
            }
        }

        private bool LoadSourceWaveformPhysicalLicensesViaFactory()
        {
            // Reads "<model>.SourceWaveformPhysicalLicenseAssembly" and
            // "<model>.SourceWaveformPhysicalLicenseFactory"; if either is missing it returns
            // false. This load does not request model validation.
            string asmName = xSAConfiguration.Instance.Settings.AppSettings[m_modelNumber + ".SourceWaveformPhysicalLicenseAssembly"];
            if (asmName == null)
            {
                return false;
            }
            string typeName = xSAConfiguration.Instance.Settings.AppSettings[m_modelNumber + ".SourceWaveformPhysicalLicenseFactory"];

            if (typeName == null)
            {
                return false;
            }

            return LoadPhysicalLicensesViaFactory(asmName, typeName, false);
        }


        public string Name
        {
            // Fixed service name, "LicensingService".
            get { return m_name; }
        }

        // A central point to report and handle exceptions.  Errors are published,
        // anything else is only traced; nothing is re-thrown.
        internal static void ReportException(Exception ex, string msg, EventLogEntryType severity)
        {
            // For Error severity only the exception is published, under a fixed label, so msg
            // appears only in the traced output for other severities.
            if (severity == EventLogEntryType.Error)
            {
                MessageLogger.Instance.PublishException("LicenseHandler", ex);
            }
            else
            {
                Trace.WriteLine(string.Format("{0}; caught {1}: {2}", msg, ex.GetType().Name, ex.Message), m_debug.DisplayName);
            }
        }

        internal static void AssertWarning(string key, bool condition, string message)
        {
            // Traces key and message only when condition is false.
            if (condition)
            {
                return;
            }

            Trace.WriteLine(string.Format("{0} - {1}", key, message), LicenseHandler.DebugSwitch.DisplayName);
        }

        /// <summary>
        /// Gives code in this assembly the live table, not a copy.
        /// </summary>
        internal PhysicalLicenseTable PhysicalLicenseLookupTable => _physicalFeatures;

        // Conditional diagnostic timer
        internal class DiagTimer
        {
            private DateTime m_startTime;
            private string m_codeContext;
            private string m_paramInfo;

            /// <summary>
            /// Records the start time and context that Stop reports against.
            /// ConditionallyCreateTimer returns null unless info tracing is on, so callers
            /// null-check before calling Stop; CreateTimer always traces.
            /// </summary>
            public DiagTimer(string codeContext, string paramInfo)
            {
                m_startTime = DateTime.Now;
                m_codeContext = codeContext;
                m_paramInfo = paramInfo;
            }

            internal static DiagTimer ConditionallyCreateTimer(string codeContext, AgilentLicense license, TraceLevel startLevel = TraceLevel.Info, bool isBoot = false)
            {
                // Formats the license as "feature=..., version=..." for the trace.
                return ConditionallyCreateTimer(codeContext, $"feature={license.Feature}, version={license.Version}", startLevel, false);
            }

            internal static DiagTimer ConditionallyCreateTimer(string codeContext, string paramInfo = "", TraceLevel startLevel = TraceLevel.Info, bool isBoot = false)
            {
                if (!m_debug.TraceInfo)
                {
                    return null;
                }
                return CreateTimer(codeContext, paramInfo, startLevel, false);
            }

            internal static DiagTimer CreateTimer(string codeContext, string paramInfo = "", TraceLevel startLevel = TraceLevel.Info, bool isBoot = false)
            {
                DiagTimer timer = new DiagTimer(codeContext, paramInfo);
                Trace.WriteLine($"{codeContext} starting ...{(string.IsNullOrEmpty(paramInfo) ? "" : ", ")}{paramInfo}", m_debug.DisplayName);
                return timer;
            }

            public void Stop(string paramInfo = null)
            {
                // Traces the elapsed milliseconds rounded to a whole number, for example "Load
                // License Descriptions complete in 42 ms". The creation parameters are used when
                // none are given.
                if (string.IsNullOrEmpty(paramInfo))
                {
                    paramInfo = m_paramInfo;
                }
                Trace.WriteLine($"{m_codeContext} complete in {(DateTime.Now - m_startTime).TotalMilliseconds.ToString("0")} ms{(string.IsNullOrEmpty(paramInfo) ? "" : ", ")}{paramInfo}", m_debug.DisplayName);
            }


        }
    }
}
