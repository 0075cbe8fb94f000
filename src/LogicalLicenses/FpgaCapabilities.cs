using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.PhysicalLicenseInterfaces;
using Agilent.SA.SystemApplication;

namespace Agilent.SA.LogicalLicenses
{
    /// <summary>
    /// The FPGA capabilities the instrument's licenses ask for. Time domain scan (option TDS) needs
    /// the AIO FPGA image, fast sweep (option FS1) the Open_ODC image; with both licensed the
    /// licenses conflict, and the user's preference decides which image is loaded.
    /// </summary>
    public class FpgaCapabilities : LogicalLicenseBase
    {
        #region Fields + Properties

        internal const string FeatureName = "FpgaCapabilities";
        internal const string TdsOption = "TDS";
        internal const string SweepOption = "FS1";

        private readonly PhysicalLicenseKey _tdsLicense;
        private readonly PhysicalLicenseKey _sweepLicense;

        /// <summary>
        /// True when the time domain scan license of this model is in force
        /// </summary>
        public bool FpgaTdsLicensed
        {
            get { return GetDependentState(_tdsLicense).IsActive(); }
        }

        /// <summary>
        /// True when the fast sweep license of this model is in force
        /// </summary>
        public bool FpgaSweepLicensed
        {
            get { return GetDependentState(_sweepLicense).IsActive(); }
        }

        /// <summary>
        /// True when licenses ask for both FPGA images
        /// </summary>
        public bool FpgaLicenseConflict
        {
            get { return FpgaTdsLicensed && FpgaSweepLicensed; }
        }

        #endregion

        public FpgaCapabilities()
            : this(OptionKey(TdsOption), OptionKey(SweepOption))
        {
        }

        private FpgaCapabilities(PhysicalLicenseKey tdsLicense, PhysicalLicenseKey sweepLicense)
            : base(FeatureName, "1.0", tdsLicense, sweepLicense)
        {
            _tdsLicense = tdsLicense;
            _sweepLicense = sweepLicense;
        }

        /// <summary>
        /// The license of the option on this model, any version
        /// </summary>
        private static PhysicalLicenseKey OptionKey(string option)
        {
            return new PhysicalLicenseKey(SystemInfo.ModelNumber + "-" + option, PhysicalLicenseKey.AnyVersion);
        }
    }
}
