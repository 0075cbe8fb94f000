/*
 * Keeps an in-memory snapshot of the licenses that the license service reports as installed and
 * usable on this machine, and answers license queries against it; a second class loads feature
 * descriptions from metadata XML files. CacheInstalledLicenses fetches the license list, filters
 * it through LicenseIsValid and wraps each entry in an InstalledLicense. CreateKeys then indexes
 * the licenses by exact key and by feature name and records the newest AUS date. Most query
 * methods first rebuild the snapshot when it is flagged stale, then consult the indexes; when
 * validation is requested they call each candidate's IsValid, which validates once and caches the
 * result. NotifyLicensesChanged marks the snapshot stale, and SetAlpDisposed stops further
 * refreshes. LicenseDescriptions works independently: its constructor merges every matching
 * metadata file into one dictionary from upper-cased feature name to description.
 */
namespace Agilent.SA.LicenseHandler
{
    using Agilent.SA.LicenseCommonInterfaces;
    using Agilent.SA.LicenseHandlerInterfaces;
    using Agilent.SA.SystemInternal;
    using Keysight.Ccl.Licensing.Api.Full;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Text;

    #region InstalledLicensesCache Class

    internal class InstalledLicensesCache : IPhysicalLicenseSource, IPhysicalLicenseProvider
    {
        #region Construction + Fields

        /// <summary>
        /// CreateKeys files every AUS license under this single key, whatever its version, so any
        /// installed AUS license can answer a query for it.
        /// </summary>
        public static readonly string AusLicenseFeature = "AUS";
        public static readonly PhysicalLicenseKey AusLicenseKey = new PhysicalLicenseKey(AusLicenseFeature, "1.000");

        /// <summary>
        /// Set once by the constructor. While it is false, NeedRefreshInstalledLicenses refuses
        /// every refresh, so the cache stays empty.
        /// </summary>
        private bool _alpInitialized;
        /// <summary>
        /// Set by SetAlpDisposed. Each InstalledLicense built here reads it through GetAlpDisposed,
        /// so after disposal those licenses return their last known validation state instead of
        /// calling the service.
        /// </summary>
        private bool _alpDisposed;
        /// <summary>
        /// Holds the current snapshot. A successful refresh replaces the whole array, and the
        /// constructor leaves it non-null.
        /// </summary>
        private InstalledLicense[] _installedLicenses;
        /// <summary>
        /// Runs parallel to _installedLicenses: element i is the index key of license i, with AUS
        /// licenses mapped to AusLicenseKey.
        /// </summary>
        private PhysicalLicenseKey[] _installedLicenseKeys;
        /// <summary>
        /// Serializes the rebuild in CacheInstalledLicenses with the AUS date read in GetAusDate.
        /// </summary>
        private object _stateLock = new object();
        /// <summary>
        /// Exact-key index. Each key holds a list because several installed licenses can share one
        /// feature and version.
        /// </summary>
        private SortedDictionary<PhysicalLicenseKey, List<InstalledLicense>> _licenseKeys;
        /// <summary>
        /// Feature-name index for any-version queries. It uses the default ordinal string comparer,
        /// so lookups here are case-sensitive, unlike the case-insensitive AUS check in CreateKeys.
        /// </summary>
        private SortedDictionary<string, List<InstalledLicense>> _licensedFeatures;
        /// <summary>
        /// Free-form text per key, written by SetInfoString and emptied on every rebuild.
        /// </summary>
        private SortedDictionary<PhysicalLicenseKey, string> _installedLicensesInfo = new SortedDictionary<PhysicalLicenseKey, string>();
        /// <summary>
        /// Newest AUS date seen so far. It is reset before each rebuild so that a removed AUS
        /// license cannot leave its date behind.
        /// </summary>
        private DateTime _ausLatestDate = DateTime.MinValue;
        /// <summary>
        /// Starts true so that the constructor's first CacheInstalledLicenses call really queries
        /// the service.
        /// </summary>
        private bool _needRefreshInstalledLicenses = true;
        /// <summary>
        /// Limits the refresh-skipped trace message to one per 30 seconds.
        /// </summary>
        private DateTime _lastNeedsRefreshWarning = DateTime.MinValue;

        public InstalledLicensesCache(bool alpInitialized)
        {
            _alpInitialized = alpInitialized;
            // Fills the cache immediately. If ALP is not initialized, the refresh is refused and
            // the cache starts, and stays, empty.
            CacheInstalledLicenses();
        }   //InstalledLicensesCache()

        #endregion

        #region Public Properties

        /// <summary>
        /// Returns true only when the stale flag is set and ALP is both initialized and not
        /// disposed. When the flag is set but a refresh is impossible, it returns false and traces
        /// the reason.
        /// </summary>
        private bool NeedRefreshInstalledLicenses
        {
            get
            {
                if (!_needRefreshInstalledLicenses)
                    return false;
                bool alpError = true;
                string showAlpMessage = string.Empty;
                if (!_alpInitialized)
                {
                    showAlpMessage = "ALP Licenses need refresh, but ALP has not been initialized - skipping refresh";
                    alpError = false;
                }
                // If both conditions hold, the disposed message is the one traced, because it is
                // assigned last.
                if (_alpDisposed)
                {
                    showAlpMessage = "ALP Licenses need refresh, but ALP has already been disposed - skipping refresh";
                    alpError = false;
                }
                if (!alpError)
                {
                    // The first skipped refresh always traces, because the last-warning time
                    // starts at MinValue. For example, skips at 0 s, 20 s and 31 s trace at 0 s
                    // and 31 s only.
                    if ((DateTime.UtcNow - _lastNeedsRefreshWarning).TotalSeconds > 30)
                    {
                        Trace.WriteLine(showAlpMessage, LicenseHandler.DebugSwitch.DisplayName);
                        _lastNeedsRefreshWarning = DateTime.UtcNow;
                    }
                    return false;
                }
                return true;
            }
            // The setter stores the raw flag; the initialization and disposal checks apply only
            // when the flag is read.
            set
            {
                _needRefreshInstalledLicenses = value;
            }
        }

        /// <summary>
        /// Calls ALP to get the updated state of all licenses on the system and stores it in _installedLicenses array.
        /// </summary>
        private void CacheInstalledLicenses()
        {
            LicenseHandler.DiagTimer diagTimer = LicenseHandler.DiagTimer.ConditionallyCreateTimer("Caching ALP Licenses", "", TraceLevel.Verbose, isBoot: false);
            try
            {
                lock (_stateLock)
                {
                    // When a refresh is not allowed, the existing snapshot is kept. A cache that
                    // was never filled gets an empty array and empty indexes so that later lookups
                    // find non-null collections.
                    if (!NeedRefreshInstalledLicenses)
                    {
                        if (_installedLicenses == null)
                        {
                            _installedLicenses = new InstalledLicense[0];
                            _installedLicensesInfo.Clear();
                            CreateKeys(_installedLicenses);
                        }
                        return;
                    }
                    List<InstalledLicense> licList = new List<InstalledLicense>();
                    IEnumerable<AgilentLicense> enumList = null;
                    try
                    {
                        // If fetching fails and a snapshot already exists, the method returns with
                        // the stale flag still set, so the next query retries. With no snapshot
                        // yet, it continues with an empty list so that the indexes still get
                        // built.
                        enumList = AgilentLicenseProvider.InstalledFeatureDefinitions();
                    }
                    catch (Exception ex)
                    {
                        MessageLogger.Instance.PublishException("Error getting licenses from the Keysight License Service, continuing to use last valid snapshot", ex);
                        if (_installedLicenses != null)
                            return;
                    }
                    if (enumList != null)
                    {
                        LicenseHandler.DiagTimer timerValidation = LicenseHandler.DiagTimer.ConditionallyCreateTimer("Validate installed licenses", "", TraceLevel.Verbose, isBoot: false);
                        // Only licenses accepted by LicenseIsValid are wrapped. Validation with
                        // the service itself waits until IsValid is first read.
                        foreach (AgilentLicense alpLicense in enumList)
                        {
                            if (LicenseIsValid(alpLicense))
                                licList.Add(new InstalledLicense(alpLicense, GetAlpDisposed));
                        }
                        timerValidation?.Stop(null);
                    }

                    // CreateKeys recomputes the AUS date from the new list through
                    // SaveLatestAusDate.
                    _ausLatestDate = DateTime.MinValue;
                    _installedLicenses = licList.ToArray();
                    if (_installedLicenses == null)
                        _installedLicenses = new InstalledLicense[0];
                    _installedLicensesInfo.Clear();
                    // CreateKeys appends to the existing index dictionaries, so they must already
                    // be empty. NotifyLicensesChanged clears them when it marks the cache stale,
                    // and that flag is what normally leads to this rebuild.
                    CreateKeys(_installedLicenses);
                    // The stale flag is cleared only after the new snapshot and its indexes are
                    // complete.
                    NeedRefreshInstalledLicenses = false;
                }
            }
            finally
            {
                diagTimer?.Stop("Count=" + _installedLicenses.Length.ToString());
            }
        }   //CacheInstalledLicenses()

        /// <summary>
        /// Keeps a license only if its expiration lies after the current local time, it is not
        /// served remotely, and it reports IsUsableLocally; every other license gives false.
        /// </summary>
        private bool LicenseIsValid(AgilentLicense alpLicense)
        {
            // The first thing ALM does to decide whether to display a license or not:
            //  - ALM does not display any license whose expiration date has passed. License entitlements that are already expired are not interesting to customers.
            if (alpLicense.ExpirationDateAsDateTime <= DateTime.Now)
                return false;

            //  - ALM does not display a license that hides behind others. License servers don't reveal licenses that are served by other remote servers
            if (alpLicense.IsServedRemotely)
                return false;

            //  - ALM does not display a count-based license if it is not the last of its kind - that is, if there are other replicates of the same feature and the same version. This indicates that another node license is being used by the same computer.
            if (alpLicense.IsUsableLocally)
                return true;

            bool isCountedLicense = alpLicense.IsCountedLicense; 
            return false;
        }   //LicenseIsValid(AgilentLicense)

        /// <summary>
        /// Returns the shared array itself. A later refresh assigns a new array rather than
        /// changing this one, so callers keep a consistent snapshot.
        /// </summary>
        public InstalledLicense[] GetInstalledLicenses()
        {
            if (NeedRefreshInstalledLicenses)
                CacheInstalledLicenses();
            return _installedLicenses;
        }   //GetInstalledLicenses()

        // These are updated each time CacheInstalledLicenses() runs
        private void CreateKeys(InstalledLicense[] licenses)
        {
            if (_licenseKeys == null)
            {
                _licenseKeys = new SortedDictionary<PhysicalLicenseKey, List<InstalledLicense>>();
                _licensedFeatures = new SortedDictionary<string, List<InstalledLicense>>();
            }
            // A new key array is built on every call so that it matches the new license array
            // index for index.
            _installedLicenseKeys = new PhysicalLicenseKey[licenses.Length];
            string feature = null;
            for (int i = 0; i < licenses.Length; i++)
            {
                // AUS is matched case-insensitively, and the constant spelling is used as the
                // feature name, so differently cased AUS licenses share one entry in each index.
                if (licenses[i].Feature.Equals(AusLicenseFeature, StringComparison.CurrentCultureIgnoreCase))
                {
                    _installedLicenseKeys[i] = AusLicenseKey;
                    feature = AusLicenseFeature;
                    SaveLatestAusDate(licenses[i]);
                }
                else
                {
                    _installedLicenseKeys[i] = new PhysicalLicenseKey(licenses[i].Feature, licenses[i].Version);
                    feature = licenses[i].Feature;
                }
                List<InstalledLicense> specificLicenseList = null;
                // Duplicate keys are allowed: a second license with the same key is appended to
                // the existing list rather than replacing it.
                if (!_licenseKeys.ContainsKey(_installedLicenseKeys[i]))
                {
                    specificLicenseList = new List<InstalledLicense>();
                    _licenseKeys.Add(_installedLicenseKeys[i], specificLicenseList);
                }
                else
                {
                    specificLicenseList = _licenseKeys[_installedLicenseKeys[i]];
                }
                specificLicenseList.Add(licenses[i]);

                List<InstalledLicense> featureLicenseList = null;
                if (!_licensedFeatures.ContainsKey(feature))
                {
                    featureLicenseList = new List<InstalledLicense>();
                    _licensedFeatures.Add(feature, featureLicenseList);
                }
                else
                {
                    featureLicenseList = _licensedFeatures[feature];
                }
                featureLicenseList.Add(licenses[i]);
            }
            // The verbose trace lists the keys eight per line. (i & 0x07) is zero at i = 0, 8, 16,
            // ..., which starts a new indented line, so ten keys print as a line of eight and a
            // line of two.
            if (LicenseHandler.DebugSwitch.TraceVerbose)
            {
                List<PhysicalLicenseKey> keyList = new List<PhysicalLicenseKey>();
                foreach (PhysicalLicenseKey key in _licenseKeys.Keys)
                    keyList.Add(key);
                keyList.Sort();
                StringBuilder sb = new StringBuilder();
                sb.Append("List of installed (not yet validated) license keys:");
                for (int i = 0; i < keyList.Count; i++)
                {
                    if ((i & 0x07) == 0)
                        sb.Append("\n      ");
                    else
                        sb.Append(", ");
                    sb.Append(keyList[i]);
                }
                Trace.WriteLine(sb, LicenseHandler.DebugSwitch.DisplayName);
            }
        }   // CreateKeys(InstalledLicense[])

        // This is called only if the feature type is AUS.
        /// <summary>
        /// Parses the given license's version to determine the AUS period and saves the later of AUS periods to the class member
        /// </summary>
        /// <param name="agilentLicense">The license in question</param>
        private void SaveLatestAusDate(InstalledLicense agilentLicense)
        {
            // Reads the first version segment as digits in the form YYYYMM and the second as a
            // day. For example, "123406.1" gives year 1234 and month 6; the day "1" is padded to
            // "10", giving day 10, while "123" would be cut to "12".
            if (!agilentLicense.Feature.Equals(AusLicenseFeature, StringComparison.CurrentCultureIgnoreCase))
                return;
            string[] ausArray = agilentLicense.Version.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            int YYYY = 0;
            if (!int.TryParse(ausArray[0], out YYYY))
                return;
            int year = YYYY / 100;
            int month = YYYY % 100;
            int day = 1;
            if (ausArray.Length > 1)
            {
                string s = ausArray[1];
                if (s.Length == 1)
                    s = s + "0";
                if (s.Length > 2)
                    s = s.Substring(0, 2);
                int.TryParse(s, out day);
            }
            DateTime ausDate = new DateTime(year, month, day);
            // Across all AUS licenses, only the latest date is kept.
            if (ausDate > _ausLatestDate)
            {
                if (LicenseHandler.DebugSwitch.TraceVerbose)
                    Trace.WriteLine(String.Format("AUS date updated from {0} to {1}", _ausLatestDate.ToShortDateString(), ausDate.ToShortDateString()), LicenseHandler.DebugSwitch.DisplayName);
                _ausLatestDate = ausDate;
            }
        }   //SaveLatestAusDate(InstalledLicense)

        /// <summary>
        /// Returns the shared key array, which parallels the array returned by
        /// GetInstalledLicenses.
        /// </summary>
        public PhysicalLicenseKey[] GetInstalledLicenseKeys()
        {
            if (NeedRefreshInstalledLicenses)
                CacheInstalledLicenses();
            return _installedLicenseKeys;
        }   //GetInstalledLicenseKeys()

        /// <summary>
        /// Exact keys are looked up in _licenseKeys, and keys with MatchAnyVersion by feature name.
        /// With validate false, being present in the index is enough; otherwise the first candidate
        /// whose IsValid is true wins, and each license contacts the service at most once before
        /// caching its state.
        /// </summary>
        public bool IsLicensed(PhysicalLicenseKey id, bool validate = true)
        {
            if (NeedRefreshInstalledLicenses)
                CacheInstalledLicenses();
            if (!id.MatchAnyVersion)
            {
                if (_licenseKeys.ContainsKey(id))
                {
                    if (!validate)
                        return true;
                    foreach (InstalledLicense license in _licenseKeys[id])
                    {
                        if (license.IsValid)
                            return true;
                    }
                }
            }
            else if (_licensedFeatures.ContainsKey(id.Feature))
            {
                if (!validate)
                    return true;
                foreach (InstalledLicense license in _licensedFeatures[id.Feature])
                {
                    if (license.IsValid)
                        return true;
                }
            }
            return false;
        }   //IsLicensed(PhysicalLicenseKey)

        public bool IsLicensed(string feature, string version, bool validate = true)
        {
            if (NeedRefreshInstalledLicenses)
                CacheInstalledLicenses();
            // An empty version means any version, so the feature index is searched.
            if (String.IsNullOrEmpty(version))
            {
                // Treat this as "any version" query
                if (_licensedFeatures.ContainsKey(feature))
                {
                    if (!validate)
                        return true;
                    foreach (InstalledLicense license in _licensedFeatures[feature])
                    {
                        if (license.IsValid)
                            return true;
                    }
                }
                return false;
            }
            else if (feature.Equals(AusLicenseFeature, StringComparison.CurrentCultureIgnoreCase))
                return IsLicensed(AusLicenseKey, validate: true);
            else
                return IsLicensed(new PhysicalLicenseKey(feature, version), validate);
        }   //IsLicensed(string, string)

        /// <summary>
        /// Given a string feature identifier (eg: "100khzfilter" or "fido"), returns a list of the available license versions (disregarding validity) as strings.
        /// </summary>
        /// <param name="feature">A string license identifier</param>
        /// <returns>All versions for the given feature in string representation</returns>
        public IEnumerable<string> GetLicenseVersions(string feature)
        {
            // Versions are gathered without checking validity. Several licenses with the same
            // version give repeated entries, and a blank feature gives an empty list.
            List<string> ret = new List<string>();
            if (NeedRefreshInstalledLicenses)
                CacheInstalledLicenses();
            if (String.IsNullOrWhiteSpace(feature))
                return ret;

            // feature is interpreted as "any version"
            if (_licensedFeatures.ContainsKey(feature))
            {
                foreach (InstalledLicense license in _licensedFeatures[feature])
                {
                    ret.Add(license.Version);
                }
            }
            return ret;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Flags the _installedLicenses member as a stale cache of the data it tracks
        /// </summary>
        public void NotifyLicensesChanged()
        {
            // Marks the cache stale and empties both indexes, so the next refresh rebuilds them
            // from scratch. If that refresh is refused because ALP is disposed or uninitialized,
            // the indexes stay empty and index lookups find nothing.
            NeedRefreshInstalledLicenses = true;
            _licenseKeys.Clear();
            _licensedFeatures.Clear();
        }   //NotifyLicensesChanged()


        public string GetInfoString(PhysicalLicenseKey id)
        {
            if (NeedRefreshInstalledLicenses)
                CacheInstalledLicenses();
            // Info strings are keyed by exact key only; an unknown key gives an empty string, not
            // null.
            if (_installedLicensesInfo.ContainsKey(id))
                return _installedLicensesInfo[id];
            else
                return string.Empty;

        }

        public void SetInfoString(PhysicalLicenseKey id, string info)
        {
            // The refresh runs before the write because a rebuild clears all info strings; this
            // order keeps a new entry from being wiped straight away.
            if (NeedRefreshInstalledLicenses)
                CacheInstalledLicenses();
            if (!_installedLicensesInfo.ContainsKey(id))
                _installedLicensesInfo.Add(id, info);
            else
                _installedLicensesInfo[id] = info;
        }

        /// <summary>
        /// For an exact key, IsLicensed validates first, which also guarantees that the key exists
        /// in _licenseKeys before it is used as an index; the newest valid license is then chosen.
        /// Any-version keys are passed to the feature-name overload.
        /// </summary>
        public InstalledLicense GetLicense(PhysicalLicenseKey key)
        {
            InstalledLicense bestLicenseMatch = null;
            if (!key.MatchAnyVersion)
            {
                if (!IsLicensed(key))
                    return null;
                bestLicenseMatch = GetLatestValidVersion(_licenseKeys[key]);
            }
            else
                bestLicenseMatch = GetLicense(key.Feature);
            return bestLicenseMatch;
        }

        /// <summary>
        /// Looks up the feature index directly, without the refresh check. It returns null for an
        /// unknown feature or when no license in the list is valid.
        /// </summary>
        public InstalledLicense GetLicense(string feature)
        {
            InstalledLicense bestLicenseMatch = null;
            if (_licensedFeatures.ContainsKey(feature))
                bestLicenseMatch = GetLatestValidVersion(_licensedFeatures[feature]);
            return bestLicenseMatch;
        }
        #endregion

        #region IPhysicalLicenseSource Methods

        /// <summary>
        /// This source only reports installed licenses: checkout and checkin always fail, and the
        /// checkout state is always Unknown.
        /// </summary>
        public bool AllowsCheckout
        {
            get { return false; }
        }
        /// <summary>
        /// Equivalent to IsLicensed with validation turned on.
        /// </summary>
        public bool IsActiveLicense(PhysicalLicenseKey licenseKey)
        {
            return IsLicensed(licenseKey);
        }

        public string Name
        {
            get
            {
                return this.ProviderSource.ToString();
            }
        }

        public LicenseSourceEnum ProviderSource
        {
            get
            {
                return LicenseSourceEnum.ALP;
            }
        }

        public bool TryCheckout(PhysicalLicenseKey licenseKey)
        {
            return false;
        }

        public bool TryCheckin(PhysicalLicenseKey licenseKey)
        {
            return false;
        }

        public PhysLicCheckoutState GetCheckoutState(PhysicalLicenseKey licenseKey)
        {
            return PhysLicCheckoutState.Unknown;
        }
        #endregion

        /// <summary>
        /// Parses a list of InstalledLicenses and returns the highest valid version
        /// </summary>
        /// <param name="list">The list of licenses to compare, must all be the same feature</param>
        /// <returns>The highest version license in the list</returns>
        private InstalledLicense GetLatestValidVersion(List<InstalledLicense> list)
        {
            // Skips invalid licenses and returns null if none is valid. The first valid license
            // always becomes the candidate, so the starting date is only a placeholder.
            if (list == null)
                return null;
            if (list.Count == 0)
                return null;
            InstalledLicense latest = null;
            DateTime latestDate = PhysicalLicenseVersion.DefaultVersionDate;
            double hackVersion = double.MinValue;
            foreach (InstalledLicense next in list)
            {
                if (next.IsValid)
                {
                    var v = PhysicalLicenseVersion.VersionStringToDouble(next.Version);
                    DateTime nextDate = PhysicalLicenseVersion.VersionDoubleToDate(v);
                    if (latest == null)
                    {
                        latest = next;
                        hackVersion = v;
                        latestDate = nextDate;
                    }
                    else if (nextDate > latestDate)
                    {
                        latest = next;
                        hackVersion = v;
                        latestDate = nextDate;
                    }
                    else if ((nextDate == latestDate) && (v > hackVersion))
                    {
                        latest = next;
                        hackVersion = v;
                        latestDate = nextDate;
                    }
                }
            }
            return latest;
        }   //GetLatestValidVersion(List<InstalledLicense>)

        internal DateTime GetAusDate()
        {
            if (NeedRefreshInstalledLicenses)
                CacheInstalledLicenses();
            // Read under the same lock that guards the rebuild, so a date that is still being
            // recomputed is never returned.
            lock(_stateLock)
                return _ausLatestDate;
        }   //GetAusDate()

        /// <summary>
        /// The flag is one-way: nothing in this class resets it to false.
        /// </summary>
        internal void SetAlpDisposed()
        {
            _alpDisposed = true;
        }   //SetAlpDisposed()
        /// <summary>
        /// Passed as a delegate to every InstalledLicense, so each one sees the flag's current
        /// value when it validates, not the value it had when it was created.
        /// </summary>
        private bool GetAlpDisposed()
        {
            return _alpDisposed;
        }   //GetAlpDisposed()
    }   //InstalledLicensesCache Class

    #endregion

    #region LicenseDescriptions Class

    /// <summary>
    /// A dictionary with a feature name and friendly text description
    /// </summary>
    public class LicenseDescriptions
    {
        private const string LicenseMetadataFile_Extension = "xml";
        private const string LicenseMetadataFile_BaseName = "LicenseMetadata";
        private const string LicenseMetadataFile_SearchPattern = "LicenseMetadata*.xml";
        /// <summary>
        /// Resolved once, when the class is first used. The load skips this folder when the value
        /// is null, empty or not an existing directory.
        /// </summary>
        private static readonly string LicenseMetadataFile_DefaultCdfDirectory = Agilent.SA.Utils.UserUtil.FindFolderInProgramFiles(@"Agilent\CDF\Bin");
        private static readonly string LicenseMetadataFile_DefaultAcclDirectory = Agilent.SA.Utils.UserUtil.FindFolderInProgramFiles(@"Agilent\ACCL\Licensing\bin");
        /// <summary>
        /// Keys are upper-cased feature names. The first file that defines a feature supplies its
        /// description.
        /// </summary>
        private Dictionary<string, string> m_licenseDictionary = new Dictionary<string, string>();
        private TraceSwitch m_debug;
        private Action<Exception, string, System.Diagnostics.EventLogEntryType> m_onException;

        /// <summary>
        /// If loading throws, the error goes to onException and the dictionary keeps the entries
        /// added before the failure.
        /// </summary>
        public LicenseDescriptions(TraceSwitch debugSwitch, Action<Exception, string, System.Diagnostics.EventLogEntryType> onException)
        {
            m_debug = debugSwitch;
            m_onException = onException;
            try
            {
                LoadLicenseMetaData();
            }
            catch (Exception ex)
            {
                FireException(ex, "LicenseMetadata Initialization", System.Diagnostics.EventLogEntryType.Error);
            }
        }   //LicenseDescriptions(TraceSwitch)

        private void FireException(Exception e, string message, System.Diagnostics.EventLogEntryType severity)
        {
            // Without a handler, reported exceptions are silently dropped.
            if (m_onException != null)
                m_onException(e, message, severity);
        }   //FireException(Exception, string)

        /// <summary>
        /// Loads a dictionary from LicenseMetadata xml in the licensing bin directory
        /// </summary>
        private void LoadLicenseMetaData()
        {
            // Files are collected from the manager's folder first, then the ACCL folder, then the
            // CDF folder; because the first description wins, earlier folders take precedence. A
            // failure while listing one folder is reported as a warning, and the remaining folders
            // are still searched.
            List<string> fileNameList = new List<string>();
            // The 3 directories below are searched for any files that match this search string: "LicenseMetadata*.xml"
            // 1) the Agilent License Manager install directory
            // 2) C:\Program Files (x86)\Agilent\CDF\Bin       (may not be present if the CDF is not installed)
            // 3) C:\Program Files (x86)\Agilent\ACCL\Licensing\Bin   (same note as above)
            string almBinPath = Agilent.SA.Utils.UserUtil.FindFileInProgramFiles(@"\Agilent\Agilent License Manager\Agilent License Manager.exe");
            if (!String.IsNullOrEmpty(almBinPath))
            {
                almBinPath = Path.GetDirectoryName(almBinPath);
                if (Directory.Exists(almBinPath))
                {
                    try
                    {
                        foreach (string fileName in Directory.GetFiles(almBinPath, LicenseMetadataFile_SearchPattern))
                        {
                            fileNameList.Add(Path.Combine(almBinPath, fileName));
                        }
                    }
                    catch (Exception e)
                    {
                        FireException(e, "LicenseMetadata Initialization, locating ALM LicenseMetadata.xml files", EventLogEntryType.Warning);
                    }
                }
            }
            // These directories may not exist
            if (!String.IsNullOrEmpty(LicenseMetadataFile_DefaultAcclDirectory) && Directory.Exists(LicenseMetadataFile_DefaultAcclDirectory))
            {
                try
                {
                    foreach (string fileName in Directory.GetFiles(LicenseMetadataFile_DefaultAcclDirectory, LicenseMetadataFile_SearchPattern))
                    {
                        fileNameList.Add(Path.Combine(LicenseMetadataFile_DefaultAcclDirectory, fileName));
                    }
                }
                catch (Exception e)
                {
                    FireException(e, "LicenseMetadata Initialization, locating ACCL LicenseMetadata.xml files", EventLogEntryType.Warning);
                }
            }
            if (!String.IsNullOrEmpty(LicenseMetadataFile_DefaultCdfDirectory) && Directory.Exists(LicenseMetadataFile_DefaultCdfDirectory))
            {
                try
                {
                    foreach (string fileName in Directory.GetFiles(LicenseMetadataFile_DefaultCdfDirectory, LicenseMetadataFile_SearchPattern))
                    {
                        fileNameList.Add(Path.Combine(LicenseMetadataFile_DefaultCdfDirectory, fileName));
                    }
                }
                catch (Exception e)
                {
                    FireException(e, "LicenseMetadata Initialization, locating CDF LicenseMetadata.xml files", EventLogEntryType.Warning);
                }
            }
            // For each file found in the 3 directories above, merge them into one friendly-name dictionary
            foreach (string s in fileNameList)
            {
                if (m_debug.TraceInfo)
                    Trace.WriteLine("Loading license metadata from file: " + s, m_debug.DisplayName);
                System.Xml.XmlDocument xmldoc = new System.Xml.XmlDocument();
                // With no resolver, the document loads without fetching any external resource it
                // refers to.
                xmldoc.XmlResolver = null;
                xmldoc.Load(s);

                System.Xml.XmlNamespaceManager xmlnsManager = new System.Xml.XmlNamespaceManager(xmldoc.NameTable);
                // Binds the "my" prefix to the namespace used by the metadata files; the XPath
                // queries and tag lookups below depend on this prefix.
                xmlnsManager.AddNamespace("my", "http://schemas.microsoft.com/office/infopath/2003/myXSD/2005-05-15T22:01:04");

                //select Hardware license info
                System.Xml.XmlNodeList nodeList = xmldoc.SelectNodes("//my:HWLicenseInfo", xmlnsManager);
                foreach (System.Xml.XmlElement element in nodeList)
                {
                    // Only the first feature-name element in each block is used, and its text is
                    // upper-cased to form the key, so "abc" is stored as "ABC".
                    System.Xml.XmlNodeList rootNodeList = element.GetElementsByTagName("my:HW_ID-FeatureName");
                    string licenseName = rootNodeList[0].Name;
                    string licenseValue = rootNodeList[0].FirstChild.Value.ToString().ToUpper();

                    // A feature that is already present keeps its description, and the description
                    // element is then not read at all.
                    if (!m_licenseDictionary.ContainsKey(licenseValue))
                    {
                        rootNodeList = element.GetElementsByTagName("my:HW_Description");
                        string licenseDescription = rootNodeList[0].FirstChild.Value.ToString();

                        m_licenseDictionary.Add(licenseValue, licenseDescription);
                    }
                }
                //select Software license info
                nodeList = xmldoc.SelectNodes("//my:SWLicenseInfo", xmlnsManager);
                foreach (System.Xml.XmlElement element in nodeList)
                {
                    System.Xml.XmlNodeList rootNodeList = element.GetElementsByTagName("my:SW_ID-FeatureName");
                    string licenseName = rootNodeList[0].Name;
                    string licenseValue = rootNodeList[0].FirstChild.Value.ToString().ToUpper();

                    if (!m_licenseDictionary.ContainsKey(licenseValue))
                    {
                        rootNodeList = element.GetElementsByTagName("my:SW_Description");
                        string licenseDescription = rootNodeList[0].FirstChild.Value.ToString();

                        m_licenseDictionary.Add(licenseValue, licenseDescription);
                    }
                }
            }
        }   //LoadLicenseMetaData()

        /// <summary>
        /// Gets the friendly text description of the feature
        /// </summary>
        /// <param name="feature">The feature name</param>
        /// <returns>Null if none found, else a friendly description</returns>
        public string GetDescription(string feature)
        {
            string ret = null;
            // The name is upper-cased to match the stored keys, so lookups ignore case. A null
            // feature throws here instead of returning null.
            feature = feature.ToUpper();
            if (m_licenseDictionary.ContainsKey(feature))
                ret = m_licenseDictionary[feature];
            return ret;
        }

        public override string ToString()
        {
            // Reports only the number of loaded descriptions.
            return $"{this.GetType().Name} count={m_licenseDictionary.Count}";
        }
    }   //LicenseDescriptions Class
    #endregion
}
