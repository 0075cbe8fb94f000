using Agilent.SA.InstInterfaces;
using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.PhysicalLicenseInterfaces;
using Agilent.SA.Utils;
using System;
using System.Diagnostics;
using System.Text;

namespace Agilent.SA.LicenseHandler
{
    /// <summary>
    /// The base object for licenses. Exposes the data common to both checked in or not yet checked in
    /// licenses. 
    /// </summary>
    internal abstract class LicenseInfoBase : IPhysicalLicenseId, IComparable<IPhysicalLicenseId>, IComparable<LicenseInfoBase>, IComparable<PhysicalLicenseKey>
    {
        protected LicenseInfoBase(PhysicalLicenseKey key, LicenseSourceEnum source)
        {
            Key = key;
            LicenseSource = source;
        }

        public PhysicalLicenseKey Key { get; private set; }

        /// <summary>
        /// Resolved lazily through the service provider on first access and cached. If the lookup
        /// finds nothing, it is retried on each access.
        /// </summary>
        private IPhysLicFeatureTemplateData _templateData;
        public IPhysLicFeatureTemplateData TemplateData
        {
            get
            {
                if (_templateData == null)
                {
                    IFeatureToFeatureData featureTo = InstrumentServiceProvider.GetService<IFeatureToFeatureData>();
                    // Only a warning is raised here. If the service is missing, the next line
                    // still dereferences featureTo and throws.
                    LicenseHandler.AssertWarning(GetType().Name + ".TemplateData", featureTo != null, "Could not find the service " + typeof(IFeatureToFeatureData).Name);
                    _templateData = featureTo.FindFeature(this.Feature);
                }

                return _templateData;
            }
        }

        private IPhysLicFeatureResolvedData _featureData;
        /// <summary>
        /// Cached after the first resolve. A null result from ResolveFields triggers a re-resolve
        /// on each access.
        /// </summary>
        public IPhysLicFeatureResolvedData FeatureData
        {
            get
            {
                if (_featureData == null)
                {
                    _featureData = TemplateData.ResolveFields(this.Feature);
                }

                return _featureData;

            }
        }

        public virtual string Feature
        {
            get
            {
                return this.Key.Feature;
            }
        }

        public virtual string Version
        {
            get
            {
                return this.Key.VersionText;
            }
        }

        /// <summary>
        /// Describes where the license came from
        /// </summary>
        public LicenseSourceEnum LicenseSource { get; private set; }

        /// <summary>
        /// Returns true if 'this' matches the supplied group identifier using the specified comparison method
        /// </summary>
        /// <param name="groupId">Feature name or license ID or another licensing group identifier to match (depends on mask passed as groupType)</param>
        /// <param name="groupType">A value from the GroupByEnum enum - a bitmask - specifying how to check if the license id is in the group.</param>
        /// <returns>True if the supplied groupId is the specified group identifier</returns>
        public bool MatchesGroup(string groupId, GroupByEnum groupType)
        {
            return MatchesGroup(this, groupId, groupType, this.Key);
        }

        /// <summary>
        /// Returns true if 'license' matches the supplied group identifier using the specified comparison method
        /// </summary>
        /// <param name="license">The license identifier to check for belonging to the group</param>
        /// <param name="groupId">Feature name or license ID or another licensing group identifier to match (depends on mask passed as groupType)</param>
        /// <param name="groupType">A value from the GroupByEnum enum - a bitmask - specifying how to check if the license id is in the group.</param>
        /// <param name="key">Pass non-null value only for efficiency, i.e. if the key is already available in the caller's context.</param>
        /// <returns></returns>
        public static bool MatchesGroup(IPhysicalLicenseId license, string groupId, GroupByEnum groupType, PhysicalLicenseKey key = null)
        {
            // Normalized once so each branch compares a trimmed value. Upper-casing matters for
            // the Key branch, which compares through PhysicalLicenseKey rather than a
            // case-insensitive string comparison. A null groupId throws here.
            groupId = groupId.Trim().ToUpperInvariant();

            if (groupType.IsSet(GroupByEnum.LicenseGroupId) && license.TemplateData.BaseId.Equals(groupId, StringComparison.InvariantCultureIgnoreCase))
            {
                if (LicenseHandler.DebugSwitch.TraceVerbose)
                {
                    Trace.WriteLine($"Found '{license.ToString()}' matches groupId {groupId} in group {GroupByEnum.LicenseGroupId}", LicenseHandler.DebugSwitch.DisplayName);
                }
                return true;
            }

            if (groupType.IsSet(GroupByEnum.Feature) && license.Feature.Equals(groupId, StringComparison.InvariantCultureIgnoreCase))
            {
                if (LicenseHandler.DebugSwitch.TraceVerbose)
                {
                    Trace.WriteLine($"Found '{license.ToString()}' matches groupId {groupId} in group {GroupByEnum.Feature}", LicenseHandler.DebugSwitch.DisplayName);
                }
                return true;
            }

            // The key is built from feature and version only when the caller passed none. Example:
            // feature "ABC" with version "1.0" yields the key that is compared against
            // PhysicalLicenseKey(groupId).
            if (groupType.IsSet(GroupByEnum.Key))
            {
                if (key == null)
                {
                    key = new PhysicalLicenseKey(license.Feature, license.Version);
                }
                if (key.CompareTo(new PhysicalLicenseKey(groupId)) == 0)
                {
                    if (LicenseHandler.DebugSwitch.TraceVerbose)
                    {
                        Trace.WriteLine($"Found '{license.ToString()}' matches groupId {groupId} in group {GroupByEnum.Key}", LicenseHandler.DebugSwitch.DisplayName);
                    }
                    return true;
                }
            }

            if (groupType.IsSet(GroupByEnum.LicenseID) && license.TemplateData.LicenseGroupId.Equals(groupId, StringComparison.InvariantCultureIgnoreCase))
            {
                if (LicenseHandler.DebugSwitch.TraceVerbose)
                {
                    Trace.WriteLine($"Found '{license.ToString()}' matches groupId {groupId} in group {GroupByEnum.LicenseID}", LicenseHandler.DebugSwitch.DisplayName);
                }
                return true;
            }

            // Builds the model as an optional prefix, then the base id, then an optional
            // generation, and compares it with groupId.
            if (groupType.IsSet(GroupByEnum.ModelName))
            {
                StringBuilder sb = new StringBuilder();
                if (license.TemplateData.UsesPrefix)
                {
                    if (license.TemplateData.PrefixIsDynamic)
                    {
                        // A dynamic prefix is taken from the first character of groupId when that
                        // character is a recognized prefix, and the default prefix is used
                        // otherwise. An empty groupId throws on Substring.
                        string newPrefix = groupId.Substring(0,1);
                        if (PhysLicNamingConventions.ModelUsesPrefix(newPrefix))
                        {
                            sb.Append(newPrefix);
                        }
                        else
                        {
                            sb.Append(PhysLicNamingConventions.ModelDefaultPrefix);
                        }
                    }
                    else
                    {
                        sb.Append(license.TemplateData.Prefix);
                    }
                }
                sb.Append(license.TemplateData.BaseId);
                if (license.TemplateData.UsesGeneration)
                {
                    sb.Append(license.TemplateData.Generation);
                }

                string testModel = sb.ToString();
                if (testModel.Equals(groupId, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (LicenseHandler.DebugSwitch.TraceVerbose)
                    {
                        Trace.WriteLine($"Found '{license.ToString()}' matches groupId {groupId} in group {GroupByEnum.ModelName}", LicenseHandler.DebugSwitch.DisplayName);
                    }
                    return true;
                }
            }

            if (groupType.IsSet(GroupByEnum.Prefix) && license.Feature.StartsWith(groupId, StringComparison.InvariantCultureIgnoreCase))
            {
                if (LicenseHandler.DebugSwitch.TraceVerbose)
                {
                    Trace.WriteLine($"Found '{license.ToString()}' matches groupId {groupId} in group {GroupByEnum.Prefix}", LicenseHandler.DebugSwitch.DisplayName);
                }
                return true;
            }

            // Branches are checked in a fixed order and the first match wins. Bits left over after
            // removing the known Any flags produce a warning, except when All was passed.
            if (groupType != GroupByEnum.All)
            {
                GroupByEnum remaining = groupType & ~GroupByEnum.Any;
                if (remaining != 0)
                {
                    LicenseHandler.AssertWarning(typeof(LicenseInfoBase).Name + ".MatchesGroup()", false, $"Unknown group of licenses {remaining}. Please correct code!");
                }
            }
            return false;
        }

        #region IComparable

        public int CompareTo(LicenseInfoBase other)
        {
            // Ordering of all three comparisons is defined by the key alone, so the license source
            // does not affect it. A null other throws.
            return this.CompareTo(other.Key);
        }

        public int CompareTo(PhysicalLicenseKey other)
        {
            return this.Key.CompareTo(other);
        }

        public int CompareTo(IPhysicalLicenseId other)
        {
            return this.Key.CompareTo(other.Key);
        }
        #endregion


        #region Object

        public override string ToString()
        {
            return $"[{LicenseSource}]{Key}";
        }
        #endregion
    }
}
