using System;
using Agilent.SA.InstInterfaces;
using Agilent.SA.LicenseCommonInterfaces;

namespace Agilent.SA.PhysicalLicenseInterfaces
{
    /// <summary>
    /// One license a bundle enables, from a firmware level on. Entries sort and compare by key
    /// (feature and version) alone.
    /// </summary>
    public class PhysicalLicenseBundleEntryInfo : IPhysicalLicenseId, IComparable<PhysicalLicenseBundleEntryInfo>
    {
        private IPhysLicFeatureTemplateData _templateData;

        public PhysicalLicenseBundleEntryInfo(string feature, string version, FirmwareVersionIdentifier earliestFirmwareVersion)
        {
            Key = new PhysicalLicenseKey(feature, version);
            EarliestFirmwareVersion = earliestFirmwareVersion;
        }

        public PhysicalLicenseKey Key { get; private set; }

        public string Feature
        {
            get { return Key.Feature; }
        }

        public string Version
        {
            get { return Key.VersionText; }
        }

        /// <summary>
        /// The first firmware level on which the bundle enables the license
        /// </summary>
        public FirmwareVersionIdentifier EarliestFirmwareVersion { get; private set; }

        /// <summary>
        /// The naming template, from the IFeatureToFeatureData service
        /// </summary>
        public IPhysLicFeatureTemplateData TemplateData
        {
            get
            {
                if (_templateData == null)
                {
                    _templateData = InstrumentServiceProvider.GetService<IFeatureToFeatureData>().FindFeature(Feature);
                }
                return _templateData;
            }
        }

        public int CompareTo(PhysicalLicenseBundleEntryInfo other)
        {
            return other == null ? 1 : Key.CompareTo(other.Key);
        }

        public override string ToString()
        {
            return Key + " (from " + EarliestFirmwareVersion + ")";
        }
    }
}
