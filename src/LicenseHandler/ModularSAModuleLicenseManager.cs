using System;
using System.Collections.Generic;
using System.Diagnostics;
using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.LicenseHandlerInterfaces;

namespace Agilent.SA.LicenseHandler
{
    /// <summary>
    /// Where the modular-instrument license code reports errors and traces
    /// </summary>
    internal static class ModularSAReporting
    {
        private static Action<string, Exception> _publishException;
        private static TraceSwitch _debugSwitch = new TraceSwitch("ModularSA", "Modular license manager");
        private static Action<string, EventLogEntryType> _publishData;

        /// <summary>
        /// Sets the exception publisher, the trace switch and, optionally, the message publisher
        /// </summary>
        public static void Setup(Action<string, Exception> publishException, TraceSwitch debugSwitch, Action<string, EventLogEntryType> publishData)
        {
            _publishException = publishException;
            _debugSwitch = debugSwitch ?? _debugSwitch;
            _publishData = publishData;
        }

        /// <summary>
        /// Publishes an exception, or a message of the given type (traced as well)
        /// </summary>
        public static void Report(string message, EventLogEntryType type, Exception ex = null)
        {
            if (ex != null && _publishException != null)
            {
                _publishException(message, ex);
            }
            else if (_publishData != null)
            {
                _publishData(message, type);
            }
            Trace.WriteLineIf(_debugSwitch.TraceInfo, message, _debugSwitch.DisplayName);
        }
    }

    /// <summary>
    /// A license a hardware module holds: its feature, option code and what enabled it
    /// </summary>
    internal sealed class ModuleLicenseInfo
    {
        public string Feature { get; set; }
        public string OptionCode { get; set; }
        public string EnabledBy { get; set; }
    }

    /// <summary>
    /// The licenses held in the secure storage of the hardware module named by the host id model
    /// and serial number. This controller has no module connection, so no module storage can be
    /// read: the manager reports the module's storage as not initialized and holds no licenses.
    /// </summary>
    internal sealed class ModularSAModuleLicenseManager : IPhysicalLicenseSource, IDisposable
    {
        private readonly string _model;
        private readonly string _serial;
        /// <summary>
        /// The manager of the module model,serial; the validator answers for, and deletes, the
        /// engine's module-upgrade licenses, which a connected module takes over
        /// </summary>
        public ModularSAModuleLicenseManager(string model, string serial, IExternalLicenseValidator validator)
        {
            _model = model;
            _serial = serial;
            ModularSAReporting.Report(string.Format("No module storage for host id '{0},{1}'; no module licenses", _model, _serial), EventLogEntryType.Information);
        }

        #region Module licenses

        /// <summary>
        /// True when the module's secure storage is initialized: never, with no module connection
        /// </summary>
        public bool ModuleInitialized
        {
            get { return false; }
        }

        /// <summary>
        /// The module's licenses: none
        /// </summary>
        public IEnumerable<ModuleLicenseInfo> LicensedInfo
        {
            get { return new ModuleLicenseInfo[0]; }
        }

        /// <summary>
        /// True when an initialized module vouches for the model number
        /// </summary>
        public bool ValidateModelNumber(string model)
        {
            return ModuleInitialized && string.Equals(model, _model, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsFeatureLicensed(string feature)
        {
            return IsFeatureLicensed(feature, PhysicalLicenseKey.AnyVersion);
        }

        public bool IsFeatureLicensed(string feature, string version)
        {
            foreach (string installed in GetLicenseVersions(feature))
            {
                if (version == PhysicalLicenseKey.AnyVersion || installed == version)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The versions of the feature the module holds: none
        /// </summary>
        public IEnumerable<string> GetLicenseVersions(string feature)
        {
            return new List<string>();
        }

        public string GetEnabledByText(string feature)
        {
            return IsFeatureLicensed(feature) ? string.Format("Enabled by module {0},{1}", _model, _serial) : string.Empty;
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
            return IsFeatureLicensed(licenseKey.Feature, licenseKey.VersionText);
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
            return IsActiveLicense(licenseKey) ? PhysLicCheckoutState.CheckOutNotRequired : PhysLicCheckoutState.NotFound;
        }

        #endregion

        public void Dispose()
        {
        }
    }
}
