/*
 * Tracks which feature and version entries are authorized by registered license bundles, and tells
 * the matching physical licenses when they become installed or expired. HandleBundleAuthorizations
 * registers bundles and marks the cache stale. Any later query rebuilds the tables in Validate
 * before answering; a bundle's Changed event also marks them stale. Validate compares old and new
 * authorization flags and sends installed or expired notices through the storage coordinator. Each
 * notice is queued to the thread pool and tracked in a pending table until its handler finishes,
 * so callers can wait for them to drain. Table state is guarded by _lockState; the pending table
 * has its own lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Reflection;
using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.LicenseHandlerInterfaces;
using Agilent.SA.PhysicalLicenseInterfaces;

namespace Agilent.SA.LicenseHandler
{
    /// <summary>
    /// Serves as a read-only bundle license source: it answers validity and key queries but refuses
    /// all checkout and checkin requests.
    /// </summary>
    internal class BundleAuthorizedLicenseCache : IPhysicalLicenseSource, IPhysicalLicenseProvider
    {
        /// <summary>
        /// Prefix written into a bundle-enabled license's LicenseKey; SetBundledLicenseState also
        /// reads it to tell whether a license has already been marked.
        /// </summary>
        const string EnabledByText = "enabled by ";
        private bool _disposed;
        private object _lockState = new object();
        private string _publicKeyToken;
        private IInstalledLicenseStorageCoordinator _licenseStorageCoordinator;
        /// <summary>
        /// Starts true so the first query always runs Validate before reading the empty tables.
        /// </summary>
        private bool _validationRequired = true;
        /// <summary>
        /// Static, so notification ids are counted across all instances rather than per cache.
        /// </summary>
        private static int _nextNotificationId;
        /// <summary>
        /// Timestamp, list and flag form the cache used by GetValidAuthorizedAsHwLicenses; Clear
        /// resets all three, which forces a recompute on the next call.
        /// </summary>
        private System.DateTime _authHwLicCacheTime = System.DateTime.MinValue;
        private List<PhysicalLicenseKey> _authorizedHwLicensesCache;
        private bool _authHwLicCacheIncludesModel;

        // Keyed by PhsicalLicenseBundleInfo, enumerated using built-in sorting order
        private SortedList<PhysicalLicenseBundleEntryInfo, bool> _authorizedFeatures = new SortedList<PhysicalLicenseBundleEntryInfo, bool>();

        // Keyed by Feature&Version in the 'bundle' entry, enumerated using built-in sorting order
        private SortedList<PhysicalLicenseKey, PhysicalLicenseBundleEntryInfo> _bundleEntryInfoLookup = new SortedList<PhysicalLicenseKey, PhysicalLicenseBundleEntryInfo>();

        // Keyed by PhsicalLicenseBundleInfo, enumerated using build-in sorting order
        private SortedDictionary<PhysicalLicenseBundleEntryInfo, IPhysicalLicense> _authorizedByTable = new SortedDictionary<PhysicalLicenseBundleEntryInfo, IPhysicalLicense>();

        // Keyed by Authorizing License 
        private List<IPhysicalLicense> _authorizingLicenses = new List<IPhysicalLicense>();

        // Keyed by a hardware option key (Feature+Version) that may be activated by a model-based license bundle
        // The value is a set of other license bundles that may also authorize it
        private SortedDictionary <PhysicalLicenseKey, List<IPhysicalLicense>> _hwBundledLicenseTable = 
                 new SortedDictionary <PhysicalLicenseKey, List<IPhysicalLicense>>();

        // Keyed by _Feature_, enumerated using built-in sorting order
        // Secondary lookup index for fetching all _authorized_ Version entries, so that the user
        // can match on a Feature name alone.
        private SortedDictionary<string, SortedSet<PhysicalLicenseKey>> _featureToKeyLookup = new SortedDictionary<string, SortedSet<PhysicalLicenseKey>>();

        // Pending notifications are queued so that evaluations in one place
        // don't slow the return of the notification function.
        private Dictionary<int, IPhysicalLicense> _pendingNotifications = new Dictionary<int, IPhysicalLicense>();

        /// <summary>
        /// The public key token of this assembly is captured once and later compared against each
        /// bundle's assembly token. The coordinator may be null; in that case GetPhysicalLicense
        /// returns null and Validate sends no notices.
        /// </summary>
        public BundleAuthorizedLicenseCache(IInstalledLicenseStorageCoordinator licStorageCoordinator)
        {
            _publicKeyToken = LicenseHandler.GetPublicKeyToken(this.GetType().Assembly.FullName);
            _licenseStorageCoordinator = licStorageCoordinator;
        }

        /// <summary>
        /// Registers a bundle without evaluating it: non-bundles, bundles already registered and
        /// bundles from assemblies with another public key token are ignored. Evaluation is
        /// deferred to the next query through _validationRequired.
        /// </summary>
        public void HandleBundleAuthorizations(IPhysicalLicense physicalLicense)
        {
            if (!physicalLicense.IsLicenseBundle)
                return;

            if (_authorizingLicenses.Contains(physicalLicense))
                return;

            // if license assembly's PublicKeyToken is different
            // than the one for this assembly, then skip this license
            if (!_publicKeyToken.Equals(LicenseHandler.GetPublicKeyToken(((object)physicalLicense).GetType().Assembly.FullName)))
                return;

            // Subscribing here means any later change to the bundle marks the cache stale, so its
            // entries are re-evaluated on the next query.
            physicalLicense.Changed += AuthorizingLicense_Changed;
            var key = ((IPhysicalLicenseId)physicalLicense).Key;

            if (LicenseHandler.DebugSwitch.TraceInfo)
                Trace.WriteLine(string.Format("BundleAuthorizedLicenseCache._authorizingLicenses adding '{0}'", key), LicenseHandler.DebugSwitch.DisplayName); 
                
            lock (_lockState)
            {
                try
                {
                    // Make sure this license hasn't already been checked
                    _authorizingLicenses.Add(physicalLicense);

                    // Set up the inverted lookup tables
                    var bundledLics = physicalLicense.BundledHwLicenses;
                    // Builds the reverse index from each hardware Feature+Version to the bundles
                    // that list it. A key enabled by several bundles gets them appended in
                    // registration order, and GetAuthorizedAsHwBy returns the first one that
                    // qualifies.
                    if (bundledLics != null)
                        foreach (var entry in bundledLics)
                        {
                            var lKey = new PhysicalLicenseKey(entry.Feature, entry.Version);
                            if (!_hwBundledLicenseTable.ContainsKey(lKey))
                                _hwBundledLicenseTable.Add(lKey, new List<IPhysicalLicense>());

                            _hwBundledLicenseTable[lKey].Add(physicalLicense);

                            if (LicenseHandler.DebugSwitch.TraceInfo)
                                Trace.WriteLine(string.Format("BundleAuthorizedLicenseCache._hwBundledLicenseTable adding '{0}' enables HW Feature '{1}'", key, lKey), LicenseHandler.DebugSwitch.DisplayName); 
                        }

                    // Only flags the rebuild; the tables built by Validate stay stale until a
                    // query or NotifyOfChanges triggers it.
                    _validationRequired = true;
                }
                finally
                {
                }
            }
        }


        /// <summary>
        /// Does no evaluation on the event thread; it just marks the tables stale so the next query
        /// rebuilds them.
        /// </summary>
        private void AuthorizingLicense_Changed(PhysicalLicenseKey key, PhysicalLicenseChangedEventArgs args)
        {
            lock (_lockState)
            {
                _validationRequired = true;
            }
        }

        /// <summary>
        /// Rebuilds all authorization tables from the registered bundles, then fires notices for
        /// entries whose state flipped. It returns at once when disposed or when nothing is stale.
        /// </summary>
        private void Validate()
        {
            if (_disposed)
                return;

            if (!_validationRequired)
                return;

            // The running firmware level; IsValidForRelease compares it with each entry's earliest
            // supported firmware.
            var systemFwVersion = new FirmwareVersionIdentifier(SA.SystemApplication.SystemInfo.FirmwareLevel, null, null);

            // Snapshot of the previous pass. Entries authorized before go into newlyExpired as
            // true, meaning they are candidates for expiry. Entries unauthorized before go into
            // newlyEnabled as false. An entry first seen in this pass is in neither list, so this
            // pass sends no notice for it.
            var newlyExpired = new SortedList<PhysicalLicenseBundleEntryInfo, bool>();
            var newlyEnabled = new SortedList<PhysicalLicenseBundleEntryInfo, bool>();

            lock (_lockState)
                try
                {
                    // Copy the last authorization states,
                    // so that we can determine what has become newly authorized or expired.
                    foreach (var feature in _authorizedFeatures.Keys)
                    {
                        if (_authorizedFeatures[feature])
                        {
                            newlyExpired.Add(feature, true);
                        }
                        else
                        {
                            newlyEnabled.Add(feature, false);
                        }
                    }

                    // Empties the derived tables but keeps _authorizingLicenses and
                    // _hwBundledLicenseTable. Clear takes _lockState again, which is allowed
                    // because Monitor locks are re-entrant on the same thread.
                    Clear();
                    foreach (var l in _authorizingLicenses)
                    {
                        var bundledlicenses = l.BundledLicenses;
                        if (bundledlicenses != null)
                        {

                            if (LicenseHandler.DebugSwitch.TraceVerbose)
                                Trace.WriteLine(string.Format("BundleAuthorizedLicenseCache.Validate() evaluating license bundle: {0}", ((IPhysicalLicenseId)l).Key),
                                                LicenseHandler.DebugSwitch.DisplayName);

                            foreach (var info in bundledlicenses)
                            {
                                // Validate whether the license's lic file is current
                                var lvalid = l.IsValid();

                                // Determine whether the FW version supports licensing for this hardware
                                if (lvalid && 
                                    !this.IsValidForRelease(l, systemFwVersion, info)
                                    )
                                {
                                    lvalid = false;
                                    if (LicenseHandler.DebugSwitch.TraceWarning)
                                        Trace.WriteLine(string.Format("BundleAuthorizedLicenseCache.Validate() {0} requires {1} for {2}, but running {3}, so not yet enabled",
                                                                      l.ToString(), info.EarliestFirmwareVersion.ToString(), info.ToString(), systemFwVersion.ToString()), LicenseHandler.DebugSwitch.DisplayName);
                                }


                                // The list is in increasing versions, so the most current entry is the one that sticks
                                if (!_authorizedFeatures.ContainsKey(info))
                                {
                                    if (LicenseHandler.DebugSwitch.TraceVerbose)
                                        Trace.WriteLine(string.Format("BundleAuthorizedLicenseCache.Validate() setting {0}={1}", info.ToString(), lvalid), LicenseHandler.DebugSwitch.DisplayName);
                                    _authorizedFeatures.Add(info, lvalid);
                                    // The authorizer is recorded even when lvalid is false, so
                                    // GetAuthorizedBy can return a bundle whose entry is not
                                    // authorized.
                                    _authorizedByTable.Add(info, l);
                                }
                                // If update is newer, then make sure the newer license is the one that authorizes the features
                                else if (lvalid && !_authorizedFeatures[info])
                                {
                                    if (LicenseHandler.DebugSwitch.TraceVerbose)
                                        Trace.WriteLine(string.Format("BundleAuthorizedLicenseCache.Validate() setting {0}={1}", info.ToString(), lvalid), LicenseHandler.DebugSwitch.DisplayName);
                                    _authorizedFeatures[info] = true;
                                    _authorizedByTable[info] = l;
                                }
                            }
                        }
                    }

                    // Validate all license info entries
                    foreach (var k in _authorizedFeatures.Keys)
                    {
                        // Builds the Feature+Version index and the per-feature version sets.
                        // SortedList.Add throws if the key already exists, so no two entry keys
                        // may share the same Feature and Version.
                        var pkey = new PhysicalLicenseKey(k.Feature, k.Version);
                        _bundleEntryInfoLookup.Add(pkey, k);
                        SortedSet<PhysicalLicenseKey> ks;
                        if (_featureToKeyLookup.ContainsKey(k.Feature))
                        {
                            ks = _featureToKeyLookup[k.Feature];
                        } else
                        {
                            ks = new SortedSet<PhysicalLicenseKey>();
                            _featureToKeyLookup.Add(k.Feature, ks);
                        }

                        if (!ks.Contains(pkey))
                        {
                            ks.Add(pkey);
                        }

                        // After looping through all the licenses, any entry that was found newly authorized "wins"
                        if (_authorizedFeatures[k])
                        {
                            if (newlyExpired.ContainsKey(k))
                                newlyExpired[k] = false;
                            if (newlyEnabled.ContainsKey(k))
                                newlyEnabled[k] = true;
                        }
                    }

                    // Cleared only after a full rebuild. If an exception escapes earlier, Clear
                    // has already set the flag true, so the next query retries.
                    _validationRequired = false;
                }
                finally
                {
                }

            // Prints the table three entries per line. Padding widths are running maxima, so
            // columns line up only after the widest entry seen so far.
            if (LicenseHandler.DebugSwitch.TraceInfo)
            {
                Trace.WriteLine(string.Format("List of Bundle Authorized Licenses, system FW Rev={0}, count={1}:", 
                                              systemFwVersion.ToString(), _authorizedFeatures.Count), 
                                LicenseHandler.DebugSwitch.DisplayName);
                var sb = new StringBuilder();
                int i = 0;
                int maxvers = 0;
                int maxname = 0;
                foreach (var k in _authorizedFeatures.Keys)
                {
                    // i counts entries on the current line. After the third entry, a new line is
                    // started and i resets to 0, which also selects the four-space indent instead
                    // of the "; " separator.
                    if (i > 2)
                    {
                        if (sb.Length > 0)
                            sb.AppendLine();
                        i = 0;
                    }
                    if (i == 0)
                    {
                        sb.Append("    ");
                    }
                    else
                    {
                        sb.Append("; ");
                    }

                    var lkey = new PhysicalLicenseKey(k.Feature,k.Version);
                    int lkeylen = lkey.ToString().Length;
                    if (lkeylen > maxname)
                        maxname = lkeylen;
                    var swver = k.EarliestFirmwareVersion.ToString();
                    if (swver.Length > maxvers)
                        maxvers = swver.Length;
                    sb.AppendFormat("{0}, {1}, Auth={2}", lkey.ToString().PadRight(maxname), swver.PadRight(maxvers), _authorizedFeatures[k] ? "Y" : "N");

                    ++i;
                }
                Trace.WriteLine(sb.ToString());
            }

            // Notices are sent after the lock is released: expirations first, then enables.
            if (_licenseStorageCoordinator != null)
            {
                FireExpirationNotices(newlyExpired);
                FireEnabledNotices(newlyEnabled);
            }
        }


        /// <summary>
        /// Evaluate whether the license can be validated, even though it may have been created for a subsequent firmware rev
        /// </summary>
        /// <param name="authorizingLicense"></param>
        /// <param name="systemFwVersion"></param>
        /// <param name="lic"></param>
        /// <returns></returns>
        private bool IsValidForRelease(IPhysicalLicense authorizingLicense, FirmwareVersionIdentifier systemFwVersion, PhysicalLicenseBundleEntryInfo lic)
        {
            // Model-based licenses can be authorized for future releases
            // since they are based on hardware model numbers
            if (authorizingLicense.IsModelBasedBundle)
                return true;

            // A negative result means the system firmware is older than the entry requires.
            // Example: system 2.0 against earliest 2.1 returns false; an equal version gives 0 and
            // returns true.
            var relDelta = systemFwVersion.CompareTo(lic.EarliestFirmwareVersion);

            // systemVersion < licVersion, so this license can't be used yet
            if (relDelta < 0)
                return false;
            else
                return true;
        }


        /// <summary>
        /// Handles only entries that Validate marked true, meaning they went from unauthorized to
        /// authorized. Entries whose physical license is licensed through ALP are skipped, so the
        /// bundle does not override that state.
        /// </summary>
        private void FireEnabledNotices(SortedList<PhysicalLicenseBundleEntryInfo, bool> enabledEntries)
        {
            // Since there may be multiple license "packs" that specify 
            // the features to enable/expire, we need to go back and re-scan the licenses
            // to make sure this feature is in none of the others.
            // So, start with optimistic assessment that everything has been newly enabled
            foreach (var k in enabledEntries.Keys)
            {
                if (enabledEntries[k])
                {
                    var key = new PhysicalLicenseKey(k.Feature, k.Version);

                    // Add any of the secondary license file sources to the physical license list
                    _licenseStorageCoordinator.UpdatePhysicalLicenseList(key);

                    var pl = GetPhysicalLicense(key);

                    if (pl != null && 
                        !_licenseStorageCoordinator.IsLicensedByALP(key))
                    {
                        if (LicenseHandler.DebugSwitch.TraceVerbose)
                            Trace.WriteLine(string.Format("BundleAuthorizedLicenseCache.Validate() firing {0}.Notify(Installed)", pl.Key), LicenseHandler.DebugSwitch.DisplayName);

                        // Stamps the license as bundle-enabled and queues its Installed
                        // notification.
                        SetBundledLicenseState(pl);
                    }
                }
            }
        }
        /// <summary>
        /// Handles only entries still true after Validate: those authorized before that are now
        /// unauthorized or no longer listed. The state is set to Expired before the notification is
        /// queued, so handlers see the new state.
        /// </summary>
        private void FireExpirationNotices(SortedList<PhysicalLicenseBundleEntryInfo, bool> expiredEntries)
        {
            // Since there may be multiple license "packs" that specify 
            // the features to enable/expire, we need to go back and re-scan the licenses
            // to make sure this feature is in none of the others.
            // So, start with optimistic assessment that everything has been newly enabled
            foreach (var k in expiredEntries.Keys)
            {
                if (expiredEntries[k])
                {
                    var key = new PhysicalLicenseKey(k.Feature, k.Version);
                    var pl = GetPhysicalLicense(key);

                    if (pl != null && 
                        !_licenseStorageCoordinator.IsLicensedByALP(key))
                    {
                        pl.State = PhysicalLicenseState.Expired;

                        if (LicenseHandler.DebugSwitch.TraceVerbose)
                            Trace.WriteLine(string.Format("BundleAuthorizedLicenseCache.Validate() firing {0}.Notify(Expired)", pl.Key), LicenseHandler.DebugSwitch.DisplayName);

                        QueueNotification(pl, PhysicalLicenseEventType.Expired);
                    }
                }
            }
        }

        /// <summary>
        /// Polls the pending table every 100 ms and returns true once it drains, or false when the
        /// timeout passes. Because the loop is do-while, a timeout of zero or less still sleeps
        /// once and checks once before returning.
        /// </summary>
        public bool WaitForNotifications(int timeoutSeconds)
        {
            if (_pendingNotifications.Count == 0)
                return true;

            var bResult = false;
            double timeout = timeoutSeconds;
            var startTime = System.DateTime.Now;
            var delta = new TimeSpan();
            do
            {
                Thread.Sleep(100);
                if (_pendingNotifications.Count == 0)
                {
                    bResult = true;
                    break;
                }

                delta = System.DateTime.Now - startTime;
            } while (delta.TotalSeconds < timeout);
            if (LicenseHandler.DebugSwitch.TraceVerbose)
                Trace.WriteLine(string.Format("WaitForNotifications() returning {0} after {1} seconds", bResult, delta.TotalSeconds.ToString("0.00")),
                                LicenseHandler.DebugSwitch.DisplayName);

            return bResult;
        }

        /// <summary>
        ///  Dispatche notification event via thread queue.
        /// </summary>
        /// <param name="physicalLicense"></param>
        /// <param name="evtType"></param>
        private void QueueNotification(IPhysicalLicense physicalLicense, PhysicalLicenseEventType evtType)
        {
            int notificationId;
            lock (_pendingNotifications)
            {
                notificationId = _nextNotificationId++;
                _pendingNotifications.Add(notificationId, physicalLicense);
            }

            if (LicenseHandler.DebugSwitch.TraceVerbose)
                Trace.WriteLine(string.Format("BundleAuthorizedLicense notification #{0} queued: {1}, {2}", notificationId, physicalLicense.Key, evtType), LicenseHandler.DebugSwitch.DisplayName);

            ThreadPool.QueueUserWorkItem(new WaitCallback(FireNotification), new object[] { notificationId, physicalLicense, evtType });
        }

        /// <summary>
        /// Remove the pending notification from the notification queue
        /// </summary>
        /// <param name="notificationId"></param>
        private void MarkPendingNotificationComplete(int notificationId)
        {
            var physicalLicense = (IPhysicalLicense)null;
            var remainingNotifications = 0;

            lock (_pendingNotifications)
            {
                if (_pendingNotifications.ContainsKey(notificationId))
                {
                    physicalLicense = _pendingNotifications[notificationId];
                    _pendingNotifications.Remove(notificationId);
                    remainingNotifications = _pendingNotifications.Count;
                }
            }

            if (LicenseHandler.DebugSwitch.TraceVerbose)
                Trace.WriteLine(string.Format("BundleAuthorizedLicense notification #{0} complete: {1}, remaining: {2}", notificationId, physicalLicense.Key, remainingNotifications), LicenseHandler.DebugSwitch.DisplayName);
        }

        /// <summary>
        /// Runs on a thread-pool thread and unpacks the id, license and event type built by
        /// QueueNotification. If the id itself is missing or not an int, it returns without
        /// removing anything, because it has no id to remove.
        /// </summary>
        private void FireNotification(object state)
        {
            if (state is object[])
            {
                var parms = state as object[];
                if (parms.Length < 3)
                    return;
                if (!(parms[0] is int))
                    return;

                var notificationId = (int)parms[0];

                // The id is known here, so a bad payload still clears its pending entry; otherwise
                // WaitForNotifications would wait for it until its timeout.
                if (!(parms[1] is IPhysicalLicense))
                {
                    MarkPendingNotificationComplete(notificationId);
                    return;
                }

                if (!(parms[2] is PhysicalLicenseEventType))
                {
                    MarkPendingNotificationComplete(notificationId);
                    return;
                }

                var physicalLicense = parms[1] as IPhysicalLicense;
                var evtType = (PhysicalLicenseEventType)parms[2];

                try
                {
                    physicalLicense.Notify(evtType);
                }
                catch (Exception ex)
                {
                    var msg = string.Format("{0} while firing {1}.Notify({2})", ex.GetType().Name, physicalLicense.Feature, evtType);
                    Trace.WriteLine(string.Format("{0}:\nMessage:{1}\nStackTrace:\n{2}", msg, ex.Message, ex.StackTrace),
                                    LicenseHandler.DebugSwitch.DisplayName);

                    if (ex.InnerException != null)
                        Trace.WriteLine(string.Format("Inner Message: {0}\nInner StackTrace:\n{1}", ex.InnerException.Message, ex.InnerException.StackTrace));
                }

                MarkPendingNotificationComplete(notificationId);
            }
        }

        #region Implementation 


        /// <summary>
        /// Returns null when no coordinator was supplied, so callers must check for null.
        /// </summary>
        private IPhysicalLicense GetPhysicalLicense(PhysicalLicenseKey key)
        {
            if (_licenseStorageCoordinator == null)
            {
                return null;
            }
            
            var lic = _licenseStorageCoordinator.GetPhysicalLicense(key);
            return lic;
        }

        /// <summary>
        /// Resets every table that Validate builds, plus the hardware cache, and marks the cache
        /// stale. Registered bundles and the hardware reverse index are kept.
        /// </summary>
        private void Clear()
        {
            lock (_lockState)
                try
                {
                    _authorizedFeatures.Clear();
                    _bundleEntryInfoLookup.Clear();
                    _featureToKeyLookup.Clear();
                    _authorizedByTable.Clear();
                    _validationRequired = true;
                    _authorizedHwLicensesCache = null;
                    _authHwLicCacheIncludesModel = false;
                    _authHwLicCacheTime = System.DateTime.MinValue;
                }
                finally
                {
                }
        }

        #endregion

        /// <summary>
        /// Public trigger for a pending rebuild. It is what lets bundle changes produce notices
        /// without waiting for some other query.
        /// </summary>
        public void NotifyOfChanges()
        {
            if (!_validationRequired)
            {
                return;
            }
            Validate();
        }

        #region ILicenseSource methods

        /// <summary>
        /// The list of keys in this license source.
        /// </summary>
        public PhysicalLicenseKey[] GetKeys()
        {
            if (_validationRequired)
            {
                Validate();
            }

            PhysicalLicenseKey[] keyList;
            lock (_lockState)
                try
                {
                    keyList = new PhysicalLicenseKey[_bundleEntryInfoLookup.Count];
                    _bundleEntryInfoLookup.Keys.CopyTo(keyList, 0);
                }
                finally
                {
                }

            return keyList;
        }

        /// <summary>
        /// Maps a Feature+Version to its entry, then to the bundle recorded for it in the last
        /// Validate. It returns that bundle whether or not the entry is authorized, and null when
        /// either lookup misses.
        /// </summary>
        public IPhysicalLicense GetAuthorizedBy(PhysicalLicenseKey bundledLicEntryKey)
        {
            if (bundledLicEntryKey is null)
                return null;

            if (_validationRequired)
                Validate();

            IPhysicalLicense pl = null;
            lock (_lockState)
                try
                {
                    // Check the main list for a pre-validated copy.  
                    if (!_bundleEntryInfoLookup.ContainsKey(bundledLicEntryKey))
                        return null;

                    var info = _bundleEntryInfoLookup[bundledLicEntryKey];

                    if (!_authorizedByTable.ContainsKey(info))
                        return null;

                    pl = _authorizedByTable[info];
                }
                finally
                {
                }

            return pl;
        }


        /// <summary>
        /// Return the name of the license that authorizes this hardware license bundle entry
        /// </summary>
        /// <param name="bundledLicEntryKey"></param>
        /// <returns></returns>
        public string GetAuthorizedAsHwBy(PhysicalLicenseKey bundledLicEntryKey)
        {
            if (bundledLicEntryKey == null)
                return null;

            string retValue = null;
            lock(_lockState)
            {
				// Provide a list of license bundles that would authorize this HW option
				if (_hwBundledLicenseTable.ContainsKey(bundledLicEntryKey))
				{
					foreach(var auth in _hwBundledLicenseTable[bundledLicEntryKey])
					{
						var lKey = auth.Key;
						if (auth.IsModelBasedBundle)
						{
							if (!_licenseStorageCoordinator.ModelIsValid)
								continue;
							retValue = _licenseStorageCoordinator.ModelNumber;
							break;
						}
						else
						{
							if (_licenseStorageCoordinator.IsLicensedByALP(lKey))
							{
								retValue = lKey.ToString();
								break;
							}
						}
					}
				}
            }
            
            if (LicenseHandler.DebugSwitch.TraceVerbose)
                Trace.WriteLine($"BundleAuthorizedLicenseCache.GetAuthorizedAsHwBy({bundledLicEntryKey}) returning {(string.IsNullOrEmpty(retValue) ? "<null>" : retValue)}", LicenseHandler.DebugSwitch.DisplayName);

            return retValue;
        }

        /// <summary>
        /// Lists every hardware key for which at least one registered bundle qualifies under the
        /// same rules as GetAuthorizedAsHwBy. Model-based bundles count only when requested.
        /// </summary>
        public PhysicalLicenseKey[] GetValidAuthorizedAsHwLicenses(bool includeModelBasedAuthorizations)
        {
            var retValue = new List<PhysicalLicenseKey>();
            lock(_lockState)
            {
                // The cached list is reused only if it exists, nothing is stale, the include flag
                // matches, and it is at most 30 seconds old. Example: a call with true at t=0 is
                // reused by a call with true at t=10, but rebuilt at t=31 or by a call with false.
                if (_authorizedHwLicensesCache == null || 
                    _validationRequired || 
                    _authHwLicCacheIncludesModel != includeModelBasedAuthorizations ||
                    (System.DateTime.Now - _authHwLicCacheTime).TotalSeconds > 30)
                {
                    
                    foreach (var k in _hwBundledLicenseTable.Keys)
                    {
                        var lics = _hwBundledLicenseTable[k];
                        foreach (var l in lics)
                        {
                            if (l.IsModelBasedBundle)
                            {
                                if (!includeModelBasedAuthorizations || !_licenseStorageCoordinator.ModelIsValid)
                                    continue;
                                retValue.Add(k);
                                break;
                            }
                            else
                            {
                                if (_licenseStorageCoordinator.IsLicensedByALP(l.Key))
                                {
                                    retValue.Add(k);
                                    break;
                                }
                            }
                        }
                    }

                    _authorizedHwLicensesCache = retValue;
                    _authHwLicCacheIncludesModel = includeModelBasedAuthorizations;
                    _authHwLicCacheTime = System.DateTime.Now;
                    if (LicenseHandler.DebugSwitch.TraceVerbose && retValue.Count > 0)
                    {
                        Trace.WriteLine(
                            string.Format("BundleAuthorizedLicenseCache.GetValidAuthorizedAsHwLicenses({0} model based) returning:",
                            (includeModelBasedAuthorizations ? "include" : "exclude")),
                            LicenseHandler.DebugSwitch.DisplayName);
                        foreach (var k in retValue)
                            Trace.WriteLine("    " + k, LicenseHandler.DebugSwitch.DisplayName);
                    }

                }
                else
                {
                    retValue = _authorizedHwLicensesCache;

                    if (LicenseHandler.DebugSwitch.TraceVerbose && retValue.Count > 0)
                        Trace.WriteLine(
                            string.Format("BundleAuthorizedLicenseCache.GetValidAuthorizedAsHwLicenses({0} model based) returning cached results",
                            (includeModelBasedAuthorizations ? "include" : "exclude")),
                            LicenseHandler.DebugSwitch.DisplayName);
                    
                }
            }

            // ToArray returns a copy, so callers cannot change the cached list.
            return retValue.ToArray();
        }
        /// <summary>
        /// Marks a physical license as enabled by its recorded bundle and always queues an
        /// Installed notification when such a bundle exists. If the license is already Installed
        /// with the "enabled by " prefix, its fields are left alone and the notification is sent
        /// again.
        /// </summary>
        public void SetBundledLicenseState(IPhysicalLicense physicalLicense)
        {
            var key = ((IPhysicalLicenseId)physicalLicense).Key;
            var authLic = GetAuthorizedBy(key);
            if (authLic != null)
            {
                // Setting the license status will trigger firing the license notification
                if (!string.IsNullOrEmpty(physicalLicense.LicenseKey) &&
                    physicalLicense.LicenseKey.StartsWith(EnabledByText) && physicalLicense.State == PhysicalLicenseState.Installed)
                {
                    Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceVerbose, "Status already set, firing notification for PhysicalLicense: " + key, LicenseHandler.DebugSwitch.DisplayName);
                }
                else
                {
                    Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceVerbose, "Setting status for PhysicalLicense: " + key, LicenseHandler.DebugSwitch.DisplayName);

                    // Copies the bundle's expiration and writes the marker. Example: an
                    // authorizing bundle whose Feature is "X" produces the LicenseKey "enabled by
                    // X".
                    physicalLicense.ExpirationDate = authLic.ExpirationDate;
                    physicalLicense.LicenseKey = EnabledByText + ((IPhysicalLicenseId)authLic).Feature; // Feature ~ "Enabler" here
                    //                                                                      //  used to indicate license bundle auth
                    physicalLicense.State = PhysicalLicenseState.Installed;
                }

                QueueNotification(physicalLicense, PhysicalLicenseEventType.Installed);
            }
        }

        #endregion

        #region IPhysicalLicenseProvider implementation

        public bool AllowsCheckout
        {
            get { return false; }
        }

        /// <summary>
        /// A key counts as active exactly when IsValid(PhysicalLicenseKey) reports it authorized.
        /// </summary>
        public bool IsActiveLicense(PhysicalLicenseKey licenseKey)
        {
            return IsValid(licenseKey);
        }

        public string Name { get { return this.ProviderSource.ToString(); } }

        public LicenseSourceEnum ProviderSource { get { return LicenseSourceEnum.Bundle; } }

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
            return PhysLicCheckoutState.NotFound;
        }
        #endregion

        /// <summary>
        /// Returns true if the license is valid.
        /// If the access (IsValidates) is True, sets a flag to revalidate for subsequent access, 
        /// and signals events to trigger the "Installed()" listeners, where applicable.
        /// </summary>
        /// <param name="licInfo"></param>
        /// <returns></returns>
        public bool IsValid(IPhysicalLicenseInfo licInfo)
        {
            if (licInfo == null)
                return false;

            return IsValid(licInfo.Key);
        }

        public bool IsValid(IPhysicalLicenseCreationInfo createInfo)
        {
            if (createInfo == null)
                return false;

            return IsValid(createInfo.Key);
        }

        /// <summary>
        /// An empty feature is rejected. A blank version is replaced by "*" before the key is
        /// built.
        /// </summary>
        public bool IsValid(string feature, string version)
        {
            // Match Any feature name
            if (string.IsNullOrEmpty(feature))
                return false;
            if (string.IsNullOrWhiteSpace(version))
                version = "*";
            var key = new LicenseCommonInterfaces.PhysicalLicenseKey(feature, version);
            return IsValid(key);
        }

        /// <summary>
        /// An exact key is resolved through _bundleEntryInfoLookup to its entry flag. A key
        /// matching any version returns true as soon as one version recorded for that feature is
        /// authorized. Unknown keys and features return false.
        /// </summary>
        public bool IsValid(PhysicalLicenseKey key)
        {
            if (key is null)
                return false;

            if (_validationRequired)
                Validate();

            if (!key.MatchAnyVersion)
            {
                // Exact License Match, so check for specified version

                // Check the main list for a pre-validated copy.  
                if (!_bundleEntryInfoLookup.ContainsKey(key))
                    return false;

                return IsValid(_bundleEntryInfoLookup[key]);
            }

            // Match Any Version
            if (!_featureToKeyLookup.ContainsKey(key.Feature))
                return false;

            var setOfKeys = _featureToKeyLookup[key.Feature];
            foreach (var k in setOfKeys)
            {
                if (IsValid(k))
                    return true;
            }

            return false;
        }


        /// <summary>
        /// Returns the flag stored by the last Validate, or false for an entry not listed by any
        /// registered bundle.
        /// </summary>
        public bool IsValid(PhysicalLicenseBundleEntryInfo licInfo)
        {
            if (licInfo == null)
                return false;

            if (_validationRequired)
                Validate();

            var retVal = false;
            lock (_lockState)
                try
                {
                    // Check the main list for a pre-validated copy.  
                    if (!_authorizedFeatures.ContainsKey(licInfo))
                        return false;

                    retVal = _authorizedFeatures[licInfo];
                }
                finally
                {
                }

            return retVal;
        }

        /// <summary>
        /// True if any authorized entry matches the group under searchBy. Entries that match but
        /// are unauthorized are ignored.
        /// </summary>
        public bool IsValid(string groupId, GroupByEnum searchBy = GroupByEnum.All)
        {
            if (_validationRequired)
                Validate();

            lock (_lockState)
                try
                {
                    foreach (var k in _authorizedFeatures.Keys)
                    {
                        if (LicenseInfoBase.MatchesGroup(k, groupId, searchBy) &&
                            _authorizedFeatures[k]
                            )
                            return true;
                    }
                }
                finally
                {
                }

            return false;

        }

        /// <summary>
        /// Returns the versions of every authorized entry for the feature, in the entries' sort
        /// order. A blank feature returns an empty sequence without validating.
        /// </summary>
        public IEnumerable<string> GetLicenseVersions(string feature)
        {
            var lvers = new List<string>();
            if (string.IsNullOrWhiteSpace(feature))
                return lvers.AsEnumerable();

            if (_validationRequired)
                Validate();

            lock (_lockState)
                try
                {
                    foreach (var k in _authorizedFeatures.Keys)
                    {
                        if (k.Feature == feature && _authorizedFeatures[k])
                            lvers.Add(k.Version);
                    }
                }
                finally
                {
                }

            return lvers.AsEnumerable();
        }

        /// <summary>
        /// Collects the keys of authorized entries in the group into a sorted set, so duplicate
        /// Feature+Version pairs appear once. A blank group returns an empty set.
        /// </summary>
        public IEnumerable<PhysicalLicenseKey> GetMatchingKeys(string groupId, GroupByEnum searchBy = GroupByEnum.All)
        {
            var matchingKeys = new SortedSet<LicenseCommonInterfaces.PhysicalLicenseKey>();

            if (string.IsNullOrWhiteSpace(groupId))
                return matchingKeys;

            if (_validationRequired)
                Validate();

            lock (_lockState)
                try
                {
                    foreach (var k in _authorizedFeatures.Keys)
                    {
                        if (LicenseInfoBase.MatchesGroup(k, groupId, searchBy) &&
                            _authorizedFeatures[k])
                        {
                            var lKey = new LicenseCommonInterfaces.PhysicalLicenseKey(k.Feature, k.Version);
                            if (!matchingKeys.Contains(lKey))
                            {
                                matchingKeys.Add(lKey);
                            }
                        }
                    }
                }
                finally
                {
                }

            return matchingKeys.AsEnumerable();
        }

        #region IDisposable Members

        /// <summary>
        /// Safe to call more than once. Setting _disposed first makes later Validate calls return
        /// at once, so queries afterwards read the emptied tables.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            Clear();
        }

        #endregion
    }
}
