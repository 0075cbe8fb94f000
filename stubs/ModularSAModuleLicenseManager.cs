// Stand-in for the modular instrument's module licence manager, which reads the licences held in
// the secure storage of a hardware module (a device). This controller has no module connection, so
// no module storage can be read: the module's storage is reported as not initialized and holds no
// licences.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.LicenseHandlerInterfaces;

namespace Agilent.SA.LicenseHandler
{
    /// <summary>
    /// Where the modular-instrument license code traces
    /// </summary>
    internal static class ModularSAReporting
    {
        private static TraceSwitch _debugSwitch = new TraceSwitch("ModularSA", "Modular license manager");

        /// <summary>
        /// Sets the trace switch; this stand-in has no errors to publish
        /// </summary>
        public static void Setup(Action<string, Exception> publishException, TraceSwitch debugSwitch, Action<string, EventLogEntryType> publishData)
        {
            _debugSwitch = debugSwitch ?? _debugSwitch;
        }

        public static void Report(string message)
        {
            Trace.WriteLineIf(_debugSwitch.TraceInfo, message, _debugSwitch.DisplayName);
        }
    }

    /// <summary>
    /// A license a hardware module holds: its feature, option code and what enabled it
    /// </summary>
    internal sealed class ModuleLicenseInfo
    {
        public string Feature { get; }
        public string OptionCode { get; }
        public string EnabledBy { get; }
    }

    /// <summary>
    /// The licenses held in the secure storage of the hardware module named by the host id model
    /// and serial number: none, with no module connection
    /// </summary>
    internal sealed class ModularSAModuleLicenseManager : IPhysicalLicenseSource, IDisposable
    {
        public ModularSAModuleLicenseManager(string model, string serial, IExternalLicenseValidator validator)
        {
            ModularSAReporting.Report(string.Format("No module storage for host id '{0},{1}'; no module licenses", model, serial));
        }

        #region Module licenses

        /// <summary>
        /// True when the module's secure storage is initialized: never, with no module connection
        /// </summary>
        public bool ModuleInitialized
        {
            get { return false; }
        }

        public IEnumerable<ModuleLicenseInfo> LicensedInfo
        {
            get { return new ModuleLicenseInfo[0]; }
        }

        /// <summary>
        /// True when an initialized module vouches for the model number
        /// </summary>
        public bool ValidateModelNumber(string model)
        {
            return ModuleInitialized;
        }

        public bool IsFeatureLicensed(string feature)
        {
            return false;
        }

        public bool IsFeatureLicensed(string feature, string version)
        {
            return false;
        }

        public IEnumerable<string> GetLicenseVersions(string feature)
        {
            return new List<string>();
        }

        public string GetEnabledByText(string feature)
        {
            return string.Empty;
        }

        #endregion

        #region IPhysicalLicenseSource

        public LicenseSourceEnum ProviderSource
        {
            get { return LicenseSourceEnum.Module; }
        }

        public string Name
        {
            get { return ProviderSource.ToString(); }
        }

        public bool AllowsCheckout
        {
            get { return false; }
        }

        public bool IsActiveLicense(PhysicalLicenseKey licenseKey)
        {
            return false;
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
            return PhysLicCheckoutState.NotFound;
        }

        #endregion

        public void Dispose()
        {
        }
    }
}
