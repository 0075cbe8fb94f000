using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.LicenseHandlerInterfaces;
using Agilent.SA.LogicalLicenseInterfaces;
using Agilent.SA.PhysicalLicenseInterfaces;


namespace Agilent.SA.LicenseHandler
{
    class PhysicalLicenseTable
    {
        // Note: see StateLock property
        private LicenseReaderWriterLock _stateLock = new LicenseReaderWriterLock("PhysicalLicenseList");

        /// <summary>
        /// Master List, Feature Key = BaseID:Feature
        /// </summary>
        private PhysicalLicenseList _allPhysicalLicenses = new PhysicalLicenseList("All", "Master (by Key)");

        /// <summary>
        /// List indexed by BaseID
        /// </summary>
        private GroupedPhysicalLicenseList _byBaseId = new GroupedPhysicalLicenseList("BaseId");

        /// <summary>
        /// List indexed by Feature ID
        /// </summary>
        private GroupedPhysicalLicenseList _byFeature = new GroupedPhysicalLicenseList("Feature");

        /// <summary>
        /// List indexed by License Group
        /// </summary>
        private GroupedPhysicalLicenseList _byLicenseGroup = new GroupedPhysicalLicenseList("LicenseGroup");

        /// <summary>
        /// List indexed by StemId 
        /// </summary>
        private GroupedPhysicalLicenseList _byStemId = new GroupedPhysicalLicenseList("StemId");

        /// <summary>
        /// Feature lists are seperated by this character.
        /// </summary>
        private char[] StemIdSeperators = new char[]{'-'};  

        /// <summary>
        /// Constructor.
        /// </summary>
        public PhysicalLicenseTable()
        {}

        /// <summary>
        /// The locking object.
        /// </summary>
        /// <remarks>
        /// We are depending on the public portions of Physical Licenses to lock the State Lock in the application
        /// it is currently attached to.  This saves us one lock level.
        /// </remarks>
        public LicenseReaderWriterLock StateLock
        {
            get
            {
                return _stateLock;
            }
        }

        /// <summary>Gets the physical license given the PhysicalLicenseKey</summary>
        /// <param name="key">The key that references a physical file</param>
        /// <returns>The IPhysicalLicense object for the key speicified</returns>
        /// <remarks>
        /// Often the feature string in <see cref="PhysicalLicenseKey"/> does not have the version number in
        /// it.  The default constructor for PhysicalLicenseKey only requires setting the feature string. The
        /// constructor sets the MatchAnyVersion sebatly to couteract Bug 1-B4JGHC  License Handler - Common: Sequence of MatchAnyVersion Physical Liceses Returned Are Wrong 
        /// </remarks>
        public IPhysicalLicense this [PhysicalLicenseKey key]
        {
            get
            {
                // Returns null when nothing matches.
                return _stateLock.DoInReadLock(GetPhysicalLicense, key);
            }
        }

        /// <summary>
        /// Adds a new IPhysicalLicense if not currently present.
        /// </summary>
        /// <returns>The license that is installed for the feature requested.</returns>
        public IPhysicalLicense Add(IPhysicalLicense license, bool replaceExisting)
        {
            // Runs under the write lock, so the master list and the four grouped indexes change
            // together as seen by readers.
            return _stateLock.DoInWriteLock(DoAdd, license, replaceExisting);
        }

        /// <summary>
        /// Checks if the feature defined by ID:Version is present.
        /// </summary>
        /// <param name="feature">Feature string without version number.</param>
        /// <param name="version">Version number as a string.</param>
        /// <returns>Returns true if present</returns>
        public bool Contains(string feature, string version)
        {
            // A null feature throws here. A null or blank version falls back to a feature-only
            // match on any version.
            feature = feature.Trim();
            
            if (version != null)
            {
                version = version.Trim();
            }

            if ( string.IsNullOrWhiteSpace(version))
            {
                return ContainsFeature(feature);
            }
            else
            {
                PhysicalLicenseKey key = new PhysicalLicenseKey(feature, version);
                return Contains(key);
            }
        }

        /// <summary>Checks if the key is present.</summary>
        /// <param name="key">The key that references a physical file</param>
        /// <returns>True if a license is present for that feature and version</returns>
        public bool Contains(PhysicalLicenseKey key)
        {
            return _stateLock.DoInReadLock(DoContains, key);
        }

        /// <summary>
        /// Checks of the table contains a license for just the feature specified.
        /// </summary>
        /// <param name="feature">The feature ID without version.</param>
        /// <returns>True if any version of the feature is present</returns>
        public bool ContainsFeature(string feature)
        {
            return _stateLock.DoInReadLock(DoContainsFeature, feature);
        }

        /// <summary>
        /// Count of licenses present.
        /// </summary>
        public int Count
        {
            // Read without taking the state lock, so the value may be stale while a write is in
            // progress.
            get
            {
                return _allPhysicalLicenses.Count;
            }
        }

        /// <summary>
        /// List of keys in ascending order.
        /// </summary>
        public PhysicalLicenseKey[] Keys
        {
            get
            {
                return _stateLock.DoInReadLock(DoGetKeys);
            }
        }

        /// <summary>
        /// Get the keys of all licenses in the specified group.
        /// </summary>
        /// <returns>Array of license keys matching the criteria provided.</returns>
        public PhysicalLicenseKey[] GetKeys(string groupId, GroupByEnum groupType = GroupByEnum.All)
        {
            return _stateLock.DoInReadLock(DoGetKeys, groupId, groupType);
        }

        /// <summary>
        /// Removes a license via key.
        /// </summary>
        /// <param name="key">The license that identifies the physical file.</param>
        public bool Remove(PhysicalLicenseKey key)
        {
            return _stateLock.DoInWriteLock(DoRemove, key);
        }

        /// <summary>
        /// Removes a license via license object.
        /// </summary>
        /// <param name="license">The license that identifies the physical file.</param>
        public bool Remove(IPhysicalLicense license)
        {
            return _stateLock.DoInWriteLock(DoRemove, license.Key);
        }

        /// <summary>
        /// Returns a lits of all licenses.
        /// </summary>
        /// <returns>Dump of all licenses in the table</returns>
        public IEnumerable<string> Report( GroupByEnum groupsToReport = GroupByEnum.Master)
        {
            return _stateLock.DoInReadLock(DoReport, groupsToReport);
        }

        /// <summary>Get all of the feature licenses that are member of the specified group.</summary>
        /// <param name="groupId">The group of lisenses to retreive.</param>
        /// <returns>Enumerartion of license that are members of the specciied group.</returns>
        public IEnumerable<IPhysicalLicense> GetGroupLicenses(string groupId, GroupByEnum groupType)
        {
            return _stateLock.DoInReadLock(DoGetGroupLicenses, groupId, groupType);
        }

        /// <summary>
        /// Subscribes to changes in all phycice licenses.
        /// </summary>
        /// <param name="handler">The delegate to subscribe in IPhysicalLicense</param>
        public void SubscribeToAllPhysicalLicenses(PhysicalLicenseChangeEventDelegate handler)
        {
            // Only a read lock is taken, because only the licenses' own Changed events are
            // touched, not the table. Licenses added later are not subscribed.
            _stateLock.DoInReadLock(DoSubscribeToAllPhysicalLicenses, handler);
        }

        /// <summary>
        /// Unsubscribe from changes in all physicl licenses
        /// </summary>
        /// <param name="handler">The param to be used</param>
        public void UnSubscribeFromAllPhysicalLicenses(PhysicalLicenseChangeEventDelegate handler)
        {
            _stateLock.DoInReadLock(DoUnSubscribeFromAllPhysicalLicenses, handler);
        }

        /// <summary>Subscribes to the group changed event.</summary>
        /// <param name="groupId">The group of the logical license to get.</param>
        /// <param name="groupType">Whether to use feature, baseid, or license group to define the requested group.</param>
        public void SubscribeToGroup(string groupId, GroupByEnum groupType, PhysicalLicenseGroupChangedDelegate handler)
        {
            _stateLock.DoInWriteLock(DoSubscribeToGroup, groupId, groupType, handler);
        }

        /// <summary>Unsubscribe from the group chanbed event.</summary>
        public void UnSubscribeToGroup(string groupId, PhysicalLicenseGroupChangedDelegate handler)
        {
            _stateLock.DoInReadLock(DoUnSubscribeToGroup, groupId, handler);
        }


        /// <summary>
        /// The state as a string.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Total License Count = {0}, Feature Count = {1}, BaseId Count = {2}, LicenseGroup Count = {3}, StemId Count={4}",
                _allPhysicalLicenses.Count, _byFeature.Count, _byBaseId.Count, _byLicenseGroup.Count, _byStemId.Count);
        }

        /// <summary>
        /// Returns the text before the first '-', skipping leading dashes, e.g. "N9068-2FP" gives
        /// "N9068" and "-ABC-D" gives "ABC". Blank input maps to the empty-string group. A feature
        /// made only of dashes gives an empty array, so indexing [0] throws.
        /// </summary>
        private string GetStemId (string feature)
        {
            string return_value;

            if (string.IsNullOrWhiteSpace(feature))
            {
                return_value = string.Empty;
            }
            else
            {
                string[] feature_substrings = feature.Split(StemIdSeperators, StringSplitOptions.RemoveEmptyEntries);
                return_value = feature_substrings[0];
            }
            return return_value;
        }


        // Call this when holding the state lock.
        private IPhysicalLicense GetPhysicalLicense(PhysicalLicenseKey key)
        {
            // Handle the case where the key does provide a version number loosening the restrictions on what we return.
            if (key.MatchAnyVersion)
            {
                // With MatchAnyVersion the last entry of the feature's sorted list is returned,
                // i.e. the highest key in PhysicalLicenseKey order. Only if no such feature exists
                // does it fall back to an exact lookup.
                if (_byFeature.ContainsKey(key.Feature))
                {
                    // _byFeature is keyed by upper-cased feature, so this direct lookup matches
                    // only if key.Feature is already upper-case.
                    PhysicalLicenseList licensesWithMatchingFeatureList = _byFeature[key.Feature];
                    if (licensesWithMatchingFeatureList.Count > 0)
                    {
                        return licensesWithMatchingFeatureList.ElementAt(licensesWithMatchingFeatureList.Count - 1).Value;
                    }
                }
            }

            if (_allPhysicalLicenses.ContainsKey(key))
            {
                return _allPhysicalLicenses[key];
            }

            return null;
        }

        // Call this when holding the state lock.
        private IPhysicalLicense DoAdd(IPhysicalLicense license, bool replaceExisting)
        {
            PhysicalLicenseKey licenseKey = license.Key;

            // If the write lock is not held nothing is stored and the caller's license is handed
            // back unchanged.
            if (!_stateLock.VerifyWriteLockHeld("Adding physical license " + licenseKey))
            {
                return license;
            }
           
            // used to build a debug string
            string message = null;

            // First remove any pre-existing license. 
            if (_allPhysicalLicenses.ContainsKey(licenseKey))
            {
                // get a license to merge definitions
                IPhysicalLicense priorPhysLicense = _allPhysicalLicenses[licenseKey];

                // User wants us to wipe out and use this one
                if (replaceExisting)
                {
                    // We're going to use the new license info but merge in the definition form the
                    // original license after we have removed it.
                    DoRemove(licenseKey);

                    // the proatopytype Merge will update the passed in physicalLicesne with the priorPhysLicense
                    // speciifyed in the second property
                    bool merged = license.MergeDefinition(priorPhysLicense);
                    
                    message = string.Format("Replaced{0} PhysicalLicense[{1}]: {2}", merged ? " and updated" : "",
                        licenseKey, license.StateSummary);
                }
                else
                {
                    // Without replaceExisting the stored license stays in place and absorbs the
                    // new definition. The caller gets back the prior instance, not the one passed
                    // in, and no group events fire.
                    bool merged = priorPhysLicense.MergeDefinition(license);
                    message = string.Format("{0} pre-existing PhysicalLicense[{1}]: {2}", merged ? "Updated" : "Keeping",
                        licenseKey, license.StateSummary);
                    Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceInfo, message, LicenseHandler.DebugSwitch.DisplayName);
                    return priorPhysLicense;
                }
            }
            else
            {
                message = string.Format("Added PhysicalLicense[{0}]: {1}", licenseKey, license.StateSummary);
            }

            // Add the new license.
            _allPhysicalLicenses.Add(licenseKey, license);

            Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceInfo, message, LicenseHandler.DebugSwitch.DisplayName);

            // Update the grouped lists.
            List<string> groupNames = new List<string>();
            // Group keys are derived from the license at add time. DoRemove derives them again the
            // same way, so if BaseId, LicenseGroupId or Feature change while the license is
            // stored, removal looks in the wrong group and the old entry is left behind.
            _byBaseId.AddToGroup(license.TemplateData.BaseId, licenseKey, license, groupNames);
            _byFeature.AddToGroup(license.Feature, licenseKey, license, groupNames);
            _byLicenseGroup.AddToGroup(license.TemplateData.LicenseGroupId, licenseKey, license, groupNames);
            _byStemId.AddToGroup(GetStemId(license.Feature), licenseKey, license, groupNames);

            if (LicenseHandler.DebugSwitch.TraceVerbose)
            {
                Trace.WriteLine(string.Format("Added {0} to {1}", licenseKey, string.Join(", ", groupNames)), LicenseHandler.DebugSwitch.DisplayName);
            }

            // Return the license that was provided
            return license;
        }

        // Call this when holding the state lock.
        private bool DoContains(PhysicalLicenseKey key)
        {
            if (!_stateLock.VerifyReadLockHeld("Contains key"))
            {
                return false;
            }

            // A key that matches any version counts as present if any version of the feature is
            // installed.
            if (key.MatchAnyVersion)
            {
                // Revert to matching just the Feature portion of the LK in PhysicalLicenseKey
                return DoContainsFeature(key.Feature);
            }
            
            // else match all of the PhysicalLicenseKey
            return _allPhysicalLicenses.ContainsKey(key);
        }

        private bool DoContainsFeature(string feature)
        {
            if (!_stateLock.VerifyReadLockHeld("Contains feature"))
            {
                return false;
            }

            // Feature groups are stored upper-cased, so the lookup is upper-cased here. Leading
            // and trailing blanks are trimmed by the public Contains(string, string) but not by
            // ContainsFeature.
            return _byFeature.ContainsKey(feature.ToUpperInvariant());
        }

        // Call this when holding the state lock.
        private PhysicalLicenseKey[] DoGetKeys()
        {
            // Keys come out in the master list's sorted order, which is ascending by
            // PhysicalLicenseKey.
            PhysicalLicenseKey[] result = new PhysicalLicenseKey[_allPhysicalLicenses.Count];

            if (_allPhysicalLicenses.Count > 0)
            {
                _allPhysicalLicenses.Keys.CopyTo(result, 0);
            }
            return result;
        }

        private PhysicalLicenseKey[] DoGetKeys(string groupId, GroupByEnum groupType)
        {
            // Group keys are stored trimmed and upper-cased, so the ID is normalized the same way
            // before lookup.
            groupId = groupId.Trim().ToUpperInvariant();

            // This is the group we are going ot use.
            PhysicalLicenseList groupList = null;

            // look by license group.
            if (groupType.IsSet(GroupByEnum.LicenseGroup) && _byLicenseGroup.ContainsKey(groupId))
            {
                groupList = _byLicenseGroup[groupId];
            }
            else if (groupType.IsSet(GroupByEnum.BaseId) && _byBaseId.ContainsKey(groupId))
            {
                groupList = _byBaseId[groupId];
            }
            else if (groupType.IsSet(GroupByEnum.Feature) && _byFeature.ContainsKey(groupId))
            {
                groupList = _byFeature[groupId];
            }
            else if (groupType.IsSet(GroupByEnum.StemId) && _byStemId.ContainsKey(groupId))
            {
                groupList = _byStemId[groupId];
            }
            else if (groupType.IsSet(GroupByEnum.FeatureStartsWith))
            {
                // Not doing much cleverness with a garbage collected languate, just doing an 
                // n^2 seach through half the licenses we are dealing with.
                foreach (string feature in _byFeature.Keys)
                {
                    if (feature.StartsWith(groupId, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (groupList == null)
                        {
                            groupList = new PhysicalLicenseList(groupId, string.Format("StartsWith<{0}>", groupId));
                        }
                        foreach (KeyValuePair<PhysicalLicenseKey, IPhysicalLicense> found in _byFeature[feature])
                        {
                            groupList.Add(found.Key, found.Value);
                        }
                    }
                }
            }

            // No match returns an empty array, never null.
            if (groupList == null)
            {
                return new PhysicalLicenseKey[0];
            }

            PhysicalLicenseKey[] result = new PhysicalLicenseKey[groupList.Count];

            if (groupList.Count > 0)
            {
                groupList.Keys.CopyTo(result, 0);

                if (LicenseHandler.DebugSwitch.TraceVerbose)
                {
                    Trace.WriteLine(string.Format("Searching groups {0} for {1}: found {2} licenses in {3}",
                        groupType, groupId, groupList.Count, groupList.Name), LicenseHandler.DebugSwitch.DisplayName);
                }
            }
            return result;
        }

        // Call this when holding the state lock.
        private bool DoRemove(PhysicalLicenseKey key)
        {
            if (!_stateLock.VerifyWriteLockHeld("Removing physical license " + key))
            {
                return false;
            }

            if (!_allPhysicalLicenses.ContainsKey(key))
            {
                return false;
            }

            IPhysicalLicense license = _allPhysicalLicenses[key];
            // The master entry goes first, so the return value reports only whether any group
            // removal succeeded. It can be false even though the license was taken out of the
            // table.
            _allPhysicalLicenses.Remove(key);

            // Remove from the grouped lists
            List<string> groupNames = new List<string>();
            bool removedFromGroup = false;
            removedFromGroup |= _byBaseId.RemoveFromGroup(license.TemplateData.BaseId, key, groupNames);
            removedFromGroup |= _byFeature.RemoveFromGroup(license.Feature, key, groupNames);
            removedFromGroup |= _byLicenseGroup.RemoveFromGroup(license.TemplateData.LicenseGroupId, key, groupNames);
            removedFromGroup |= _byStemId.RemoveFromGroup(GetStemId(license.Feature), key, groupNames);

            if (LicenseHandler.DebugSwitch.TraceVerbose)
            {
                Trace.WriteLine(string.Format("Remove({0}) from {1}", key, string.Join(", ", groupNames)), LicenseHandler.DebugSwitch.DisplayName);
            }
            Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceInfo, string.Format("Remove PhysicalLicense[{0}]: {1}", key, license.StateSummary), LicenseHandler.DebugSwitch.DisplayName);
            return removedFromGroup;
        }

        // Call this when holding the state lock.
        private void DoSubscribeToAllPhysicalLicenses(PhysicalLicenseChangeEventDelegate handler)
        {
            // subscribe to physical licence changes
            foreach (IPhysicalLicense physLic in _allPhysicalLicenses.Values)
            {
                physLic.Changed += handler;
            }
        }

        // Call this when holding the state lock.
        private void DoUnSubscribeFromAllPhysicalLicenses(PhysicalLicenseChangeEventDelegate handler)
        {
            foreach (IPhysicalLicense physLic in _allPhysicalLicenses.Values)
            {
                physLic.Changed -= handler;
            }
        }

        // Call this when holding the state lock.
        private void DoSubscribeToGroup(string groupId, GroupByEnum groupType, PhysicalLicenseGroupChangedDelegate handler)
        {
            // Unlike GetKeys, every flagged group type is subscribed, and the group is created
            // empty if missing. This lets a caller subscribe before any matching license is
            // installed.
            groupId = groupId.Trim().ToUpperInvariant();

            List<string> groupNames = new List<string>();
            GroupByEnum groupsChecked = GroupByEnum.None;

            // For each group add it if it does not exist and then add the delegate.
            if (groupType.IsSet(GroupByEnum.LicenseGroup))
            {
                DoSubscribeToGroup(_byLicenseGroup, groupId, handler, groupNames);
                groupsChecked |= GroupByEnum.LicenseGroup;
            }

            if (groupType.IsSet(GroupByEnum.BaseId))
            {
                DoSubscribeToGroup(_byBaseId, groupId, handler, groupNames);
                groupsChecked |= GroupByEnum.BaseId;
            }

            if (groupType.IsSet(GroupByEnum.Feature))
            {
                DoSubscribeToGroup(_byFeature, groupId, handler, groupNames);
                groupsChecked |= GroupByEnum.Feature;
            }

            if (groupType.IsSet(GroupByEnum.StemId) )
            {
                DoSubscribeToGroup(_byStemId, groupId, handler, groupNames);
                groupsChecked |= GroupByEnum.StemId;
            }

            if (LicenseHandler.DebugSwitch.TraceVerbose)
            {
                // This is a semi-clever way to try and get a nice object print.  If you 
                // subscribe with anythig but a ILogicaLicenseId you will get the name of the combined ILogicalLicense.
                object loggingObj = handler.Target;
                ILogicalLicenseId loggingObjAsLicenseId = loggingObj as ILogicalLicenseId;
                // handler.Target is null for a static method, so its declaring type is named.
                string  name = loggingObjAsLicenseId != null  ? loggingObjAsLicenseId.Feature  : (loggingObj != null ? loggingObj.GetType() : handler.Method.DeclaringType).Name;

                StringBuilder builder = new StringBuilder();
                builder.AppendFormat("{0} subscribed to {1}", name, groupId);
                builder.AppendFormat(" in group{0}: {1}", groupsChecked.CountValues() == 1 ? "" : "s", groupsChecked);
                if (groupNames.Count > 0)
                {
                    builder.AppendFormat("; added group{0}: {1}", groupNames.Count == 1 ? "" : "s",
                        string.Join(", ", groupNames));
                }
                Trace.WriteLine(builder.ToString(), LicenseHandler.DebugSwitch.DisplayName);
            }
        }

        // Call this when holding the state lock.
        private void DoSubscribeToGroup(GroupedPhysicalLicenseList groupList, string groupId, PhysicalLicenseGroupChangedDelegate handler, List<string> groupNames)
        {
            // The ID was already normalized by the caller, and normalizing again keeps this
            // overload correct when called alone.
            groupId = groupId.Trim().ToUpperInvariant();

            // We have to check this again incase the value was added in a prior call to DoSubscribeToGroup.
            if (!groupList.ContainsKey(groupId))
            {
                // When a new group is added tell the (no longer) caller that a new group name was added.
                groupList.AddToGroup(groupId, null, null, groupNames);
            }

            groupList[groupId].Changed += handler;
        }

        // Call this when holding the state lock.
        private void DoUnSubscribeToGroup(string groupId, PhysicalLicenseGroupChangedDelegate handler)
        {
            // Unsubscription ignores group type and removes the handler from a same-named group of
            // every kind. Removing a handler that was never attached does nothing.
            groupId = groupId.Trim().ToUpperInvariant();

            GroupByEnum groupsUnsubscribed = GroupByEnum.None;
            if (DoUnSubscribeToGroup(_byLicenseGroup, groupId, handler))
            {
                groupsUnsubscribed |= GroupByEnum.LicenseGroup;
            }
            if (DoUnSubscribeToGroup(_byBaseId, groupId, handler))
            {
                groupsUnsubscribed |= GroupByEnum.BaseId;
            }
            if (DoUnSubscribeToGroup(_byFeature, groupId, handler))
            {
                groupsUnsubscribed |= GroupByEnum.Feature;
            }
            if (DoUnSubscribeToGroup(_byStemId, groupId, handler ))
            {
                groupsUnsubscribed |= GroupByEnum.StemId;
            }

            if (LicenseHandler.DebugSwitch.TraceVerbose)
            {
                // This is a semi-clever way to try and get a nice object print.  If you 
                // unsubscribe with anythig but a ILogicaLicenseId you will get the name of the combined ILogicalLicense.
                object loggingObj = handler.Target;
                ILogicalLicenseId loggingObjAsLicenseId = loggingObj as ILogicalLicenseId;
                string name = loggingObjAsLicenseId != null  ? loggingObjAsLicenseId.Feature  : (loggingObj != null ? loggingObj.GetType() : handler.Method.DeclaringType).Name;
                
                StringBuilder builder = new StringBuilder();
                builder.AppendFormat("{0} unsubscribed from {1}", name, groupId);
                builder.AppendFormat(" in group{0}: {1}",
                    groupsUnsubscribed.CountValues() == 1 ? "" : "s", groupsUnsubscribed);
                Trace.WriteLine(builder.ToString(), LicenseHandler.DebugSwitch.DisplayName);
            }
        }

        // Call this when holding the state lock.
        private bool DoUnSubscribeToGroup(GroupedPhysicalLicenseList groupList, string groupId, PhysicalLicenseGroupChangedDelegate handler)
        {
            groupId = groupId.Trim().ToUpperInvariant();
            
            // Don't try to unsubscribe from a group that was not present.
            if (!groupList.ContainsKey(groupId))
            {
                return false;
            }
            groupList[groupId].Changed -= handler;

            // indicate it was found and handled.
            return true;
        }

        // Call this when holding the state lock.
        private IEnumerable<string> DoReport( GroupByEnum groupsToReport)
        {
            List<string> report = new List<string>();
            if (!_stateLock.VerifyReadLockHeld("Report master feature list"))
            {
                return report;
            }

            report.Add("Total Physical License Count = " + _allPhysicalLicenses.Count.ToString());

            if (groupsToReport.IsSet(GroupByEnum.Master))
            {
                // put in a horizontal divider
                report.Add("=================================");
                // report all paysical licenses
                report.AddRange(_allPhysicalLicenses.ReportEntries());
            }

            if (groupsToReport.IsSet(GroupByEnum.Feature))
            {
                // put in a horizontal divider
                if (report.Count > 1)
                {
                    report.Add(string.Empty);
                }
                report.Add("=================================");
                report.AddRange(_byFeature.ReportGroups());
            }

            if (groupsToReport.IsSet(GroupByEnum.BaseId))
            {
                // put in a horizontal divider
                if (report.Count > 1)
                {
                    report.Add(string.Empty);
                }
                report.Add("=================================");
                report.AddRange(_byBaseId.ReportGroups());
            }
            
            if (groupsToReport.IsSet(GroupByEnum.LicenseGroup))
            {
                // put in a horizontal divider
                if (report.Count > 1)
                {
                    report.Add(string.Empty);
                }
                report.Add("=================================");
                report.AddRange(_byLicenseGroup.ReportGroups());
            }

            if (groupsToReport.IsSet(GroupByEnum.StemId))
            {
                // put in a horizontal divider
                if (report.Count > 1)
                {
                    report.Add(string.Empty);
                }
                report.Add("=================================");
                report.AddRange(_byStemId.ReportGroups());
            }

            // The closing divider is written only if at least one section was reported.
            if (report.Count > 1)
            {
                report.Add(string.Empty);
                report.Add("=================================");
            }

            return report;
        }

        // Call this when holding the state lock.
        private IEnumerable<IPhysicalLicense> DoGetGroupLicenses(string groupId, GroupByEnum groupType)
        {
            // A null groupId throws here even for Master, which ignores the ID.
            groupId = groupId.Trim().ToUpperInvariant();
            List<IPhysicalLicense> licenseList = new List<IPhysicalLicense>();
            if (!_stateLock.VerifyReadLockHeld(""))
            {
                return licenseList;
            }

            // Only single flags are accepted. None, All and other combinations raise a warning and
            // return an empty list instead of throwing.
            switch (groupType)
            {
                case GroupByEnum.None:
                    LicenseHandler.AssertWarning(this.GetType().Name + " get group licenses", false,
                        string.Format("Must specify a single group of licenses to get. {0} specifies no groups. Please correct code!", groupType));
                    break;
                case GroupByEnum.All:
                    LicenseHandler.AssertWarning(this.GetType().Name + " get group licenses", false,
                        string.Format("Must specify a single group of licenses to get. {0} specifies multipe groups. Please correct code!", groupType));
                    break;
                case GroupByEnum.BaseId:
                    if (_byBaseId.ContainsKey(groupId))
                    {
                        licenseList.AddRange(_byBaseId[groupId].Values);
                    }
                    break;
                case GroupByEnum.Feature:
                    if (_byFeature.ContainsKey(groupId))
                    {
                        licenseList.AddRange(_byFeature[groupId].Values);
                    }
                    break;
                case GroupByEnum.Master:
                    licenseList.AddRange(_allPhysicalLicenses.Values);
                    break;
                case GroupByEnum.LicenseGroup:
                    if (_byLicenseGroup.ContainsKey(groupId))
                    {
                        licenseList.AddRange(_byLicenseGroup[groupId].Values);
                    }
                    break;
                case GroupByEnum.StemId:
                    if (_byStemId.ContainsKey(groupId))
                    {
                        licenseList.AddRange(_byStemId[groupId].Values);
                    }
                    break;
                // Unlike GetKeys, the result is a plain list, so a license is listed once per
                // matching feature.
                case GroupByEnum.FeatureStartsWith:
                    foreach (string feature in _byFeature.Keys)
                    {
                        if (feature.StartsWith(groupId, StringComparison.InvariantCultureIgnoreCase))
                        {
                            licenseList.AddRange(_byFeature[feature].Values);
                        }
                    }
                    break;
                default:
                    if (groupType.AreAnySet(GroupByEnum.Master | GroupByEnum.BaseId | GroupByEnum.Feature |
                        GroupByEnum.LicenseGroup | GroupByEnum.StemId | GroupByEnum.FeatureStartsWith))
                    {
                        LicenseHandler.AssertWarning(this.GetType().Name + " get group licenses", false,
                            string.Format("Must specify a single group of licenses to get. {0} specifies multipe groups. Please correct code!", groupType));
                    }
                    else
                    {
                        LicenseHandler.AssertWarning(this.GetType().Name + " get group licenses", false,
                            string.Format("Unknown group of licenses {0}. Please correct code!", groupType));
                    }
                    break;
            }

            return licenseList;
        }

        /// <summary>
        /// Unregisters the state lock.
        /// </summary>
        public void UnregisterStateLock()
        {
            _stateLock.Unregister();
        }

        // this class implements subscribing to the updates on all physcial licenses this object contains.
        // It allows users of this physical license list object the opportunity to subscribe to the changes 
        // of every physical license
        #region Physical Line List Class

        private class PhysicalLicenseList : SortedDictionary<PhysicalLicenseKey, IPhysicalLicense>
        {
            // we provide our users with the opportunity to subscribe to this list's change event.  This 
            // event is fired when a license is added to or removed from this list.
            public event PhysicalLicenseGroupChangedDelegate Changed;

            // Constructor
            public PhysicalLicenseList(string key, string debugName)
            {
                this.Key = key;
                this.Name = debugName;
            }

            // This is just for debugging
            public string Name { get; private set; }

            // These is the keyt under which this physical license list is located in the physical license table
            public string Key { get; private set; }

            // describe the PhysicalLicenseList to the world
            public override string ToString()
            {
                return Name + ": " + base.ToString();
            }

            // Report the list entries for each object in on the physical license list 
            internal IEnumerable<string> ReportEntries()
            {
                List<string> results = new List<string>();
                results.Add(string.Format("{0}, Count={1}{2}", Name, Count, Count > 0 ? ":" : ""));
                foreach (KeyValuePair<PhysicalLicenseKey, IPhysicalLicense> feature in this)
                {
                    results.Add("  " + feature.Value.StateSummary);
                }
                return results;
            }

            // Call that fires the physical license list's changed event.  This is fired whenever an object 
            // is added or removed to this list object.  
            internal void FireChanged(PhysicalLicenseKey licKey, IPhysicalLicense license, PhysicalLicenseEventType eventType)
            {
                // Handlers run on a thread-pool task and are not awaited, so a handler may observe
                // the table after later changes, and several events for one change may arrive in
                // any order. Exceptions are reported, not rethrown.
                if (Changed != null)
                {
                    // Use a task factory to fire this event.  DoNot callt his event and wait for this event to 
                    // finish to prevent deadlock if the system attempts to adqiure this Lock 
                    Task.Factory.StartNew(new Action(() =>
                        {
                            try
                            {
                                Changed(this.Key, licKey, license, eventType);
                            }
                            catch (Exception e)
                            {
                                LicenseHandler.ReportException(e, string.Format("License Key={0}, Event Type={1}", licKey, eventType), EventLogEntryType.Warning);
                            }
                        }));
                }
            }
        }
        #endregion

        #region Grouped Physical License List Class
        /// <summary>
        /// Groups licenses under a normalized string ID (trimmed, upper-invariant). Each group is a
        /// PhysicalLicenseList, so subscribers attach to one group's Changed event, and groups are
        /// never removed here, even when they become empty, so subscriptions survive until
        /// unsubscribed.
        /// </summary>
        private class GroupedPhysicalLicenseList : SortedDictionary<string, PhysicalLicenseList>
        {
            public GroupedPhysicalLicenseList(string listName)
            {
                this.Name = listName;
            }

            public string Name { get; private set; }

            public override string ToString()
            {
                return Name + ": " + base.ToString();
            }

            /// <summary>
            /// Empty, whitespace or null group IDs all collapse to one empty-string group, so
            /// licenses without a base ID, license group or feature still land in a group. With a
            /// null key or license the call only makes sure the group exists and records its name
            /// in groupNames.
            /// </summary>
            public void AddToGroup(string groupId, PhysicalLicenseKey key, IPhysicalLicense license, List<string> groupNames)
            {
                if (string.IsNullOrWhiteSpace(groupId))
                {
                    groupId = string.Empty;
                }
                groupId = groupId.Trim().ToUpperInvariant();

                PhysicalLicenseList group = null;
                bool fireChanged = false;
                if (ContainsKey(groupId))
                {
                    group = this[groupId];
                }
                else
                {
                    group = new PhysicalLicenseList(groupId, string.Format("{0}[{1}]", Name, groupId));
                    Add(groupId, group);
                }
                groupNames.Add(group.Name);

                // If PhysicalLicenseKey and IPhysicalLicense are null, these is just be a call to make sure
                // the group exists.
                if (key == null || license == null)
                {
                    return;
                }

                // A key already in the group is left alone and no Added event fires, so adding the
                // same license twice raises one notification per group.
                if (!group.ContainsKey(key))
                {
                    // Add the license to this group if it is not already present.
                    group.Add(key, license);
                    fireChanged = true;
                }

                if(fireChanged)
                {
                    // fire the changed handler for this group if this object is not already present.
                    group.FireChanged(key, license,PhysicalLicenseEventType.Added);
                }
            }

            /// <summary>
            /// Like AddToGroup, empty, whitespace or null group IDs all name the empty-string group.
            /// A name is appended to groupNameResults only when the key was found in the group.
            /// </summary>
            public bool RemoveFromGroup(string groupId, PhysicalLicenseKey key, List<string> groupNameResults)
            {
                if (string.IsNullOrWhiteSpace(groupId))
                {
                    groupId = string.Empty;
                }
                groupId = groupId.Trim().ToUpperInvariant();
                if (!ContainsKey(groupId))
                {
                    return false;
                }

                PhysicalLicenseList group = this[groupId];
                if (!group.ContainsKey(key))
                {
                    return false;
                }

                // The license is read before Remove so the Removed event can still carry it.
                IPhysicalLicense license = group[key];
                bool removedFromGroup = group.Remove(key);

                if (removedFromGroup)
                {
                    group.FireChanged(key, license, PhysicalLicenseEventType.Removed);
                }

                groupNameResults.Add(string.Format("{0} {1}", group.Name, removedFromGroup ? "succeeded" : "failed"));
                return removedFromGroup;
            }

            // Dump the contents of the grouped licences.
            public IEnumerable<string> ReportGroups()
            {
                List<string> report = new List<string>();
                report.Add(string.Format("{0} Groups, Count={1}:", Name, Count));
                foreach (KeyValuePair<string, PhysicalLicenseList> group in this)
                {
                    foreach (string groupLine in group.Value.ReportEntries())
                    {
                        report.Add("  " + groupLine);
                    }
                }
                return report;
            }

        }
        #endregion
    }
}
