using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.PhysicalLicenseInterfaces;

namespace Agilent.SA.PhysicalLicenses
{
    /// <summary>
    /// The user interface a license enables
    /// </summary>
    public enum EnablesUiType
    {
        None,
    }

    /// <summary>
    /// The operating systems a license applies to
    /// </summary>
    public enum PhysicalLicenseOS
    {
        All,
    }

    /// <summary>
    /// Marks a license class with the feature and version it licenses
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class LicensedFeatureAttribute : Attribute
    {
        public LicensedFeatureAttribute(string featureValue, string version = "1.000")
        {
            FeatureValue = featureValue;
            Version = version;
        }

        public string FeatureValue { get; private set; }
        public string Version { get; private set; }
    }

    /// <summary>
    /// The definition of a physical license; with bundled licenses, the definition of a bundle
    /// </summary>
    public class PhysicalLicenseCreationInfo : IPhysicalLicenseCreationInfo
    {
        public PhysicalLicenseCreationInfo(string feature, string version, string description = "",
                                           EnablesUiType enablesUi = EnablesUiType.None, PhysicalLicenseOS os = PhysicalLicenseOS.All,
                                           IEnumerable<PhysicalLicenseBundleEntryInfo> bundledLicenses = null)
        {
            Feature = feature;
            Version = version;
            Description = description ?? string.Empty;
            BundledLicenses = bundledLicenses == null ? null : bundledLicenses.OrderBy(entry => entry).ToList();
        }

        public PhysicalLicenseKey Key
        {
            get { return new PhysicalLicenseKey(Feature, Version); }
        }

        public string Feature { get; private set; }
        public string Version { get; private set; }
        public string Description { get; private set; }

        /// <summary>
        /// The licenses the bundle enables, in increasing versions; null when this is no bundle
        /// </summary>
        public IEnumerable<PhysicalLicenseBundleEntryInfo> BundledLicenses { get; private set; }

        public bool IsLicenseBundle
        {
            get { return BundledLicenses != null; }
        }

        /// <summary>
        /// Takes other's description when this has none; true when it did
        /// </summary>
        public bool MergeDefinition(IPhysicalLicenseCreationInfo other)
        {
            if (Description.Length > 0 || other == null || string.IsNullOrEmpty(other.Description))
            {
                return false;
            }
            Description = other.Description;
            return true;
        }

        public string StateSummary
        {
            get { return string.Format("{0} '{1}'{2}", Key, Description, IsLicenseBundle ? ", bundle" : string.Empty); }
        }

        public override string ToString()
        {
            return StateSummary;
        }
    }

    /// <summary>
    /// The definition of a license sold in packs: each installed version is one pack
    /// </summary>
    public class MultiPackPhysicalLicenseCreationInfo : PhysicalLicenseCreationInfo
    {
        public MultiPackPhysicalLicenseCreationInfo(string feature, string version, string description = "")
            : base(feature, version, description)
        {
        }
    }
}
