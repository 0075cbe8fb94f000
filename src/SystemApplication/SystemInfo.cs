using Agilent.SA.InstInterfaces;
using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.PhysicalLicenseInterfaces;
using Agilent.SA.Utils;
using Keysight.SA.Ccl.Pal;
using Keysight.SA.InstConfInterfaces;
using System;
using System.Configuration;
using System.Diagnostics;
using System.Reflection;
using Xsa.InstConfiguration;

namespace Agilent.SA.SystemApplication
{
    /// <summary>
    /// Collection of the system information which may be used by different applications
    /// </summary>
    public static class SystemInfo
    {
        /// <summary>
        /// Fallback firmware level used when the stored registry value is missing or fails
        /// FirmwareVersionIdentifier validation on instruments that read the level from the
        /// registry.
        /// </summary>
        private static readonly FirmwareVersionIdentifier MinimumAllowedFirmwareVersion = new FirmwareVersionIdentifier("A.19.50");

        private static string _productName = "";
        private static string _mfgModel = "";
        private static string _firmwareLevel = "";
        private static string _modelDescription = "";
        private static ProductFamilyEnum _productFamily = default(ProductFamilyEnum);
        /// <summary>
        /// Held in a field so one delegate instance is reused for every ProductNames lookup. The
        /// handler ignores unknown values, so a lookup on an unrecognized model falls back to
        /// whatever ProductNames returns.
        /// </summary>
        private static ProductNames.OnUnknownValueDelegate _unknowValueHandler = new ProductNames.OnUnknownValueDelegate(OnProductNamesValueError);

        /// <summary>
        /// Set before any work in Initialize, so an exception partway through is not retried on
        /// later property reads and leaves the remaining fields at their defaults.
        /// </summary>
        private static bool _initialized = false;
        /// <summary>
        /// Becomes true whenever SetSystemKeyValue writes a value that differs from the stored one,
        /// including writes made during Initialize.
        /// </summary>
        private static bool _registryChanged = false;
        private static IxSAConfiguration _xSAConfig = null;

        /// <summary>
        /// Indicates whether the electronic calibration constants secure storage is initialized (current program/calibration pair)
        /// </summary>
        public static bool IsSecureStorageInitialized
        {
            get
            {
                Initialize();
                return _xSAConfig.IsSecureStorageInitialized;
            }
        }


        /// <summary>
        /// The five-character portion of the model number
        /// </summary>
        /// <example>
        /// For XSA PXA N9000A, the portion of the model that is in the code EN9000A kept in the registry is N9000A. This model is displayed to end users as part of the product name.
        /// For PNA-L N5230 the model in the code/registry is N5230. This model is displayed to end users as part of the product name.
        /// For PXA (N9030A) or other platfroms such as PSA, the portion of the model kept in the registry is N9030A. This model is displayed to end users as a separate field.
        /// </example>
        public static string ModelNumber
        {
            get
            {
                Initialize();
                return _xSAConfig.ModelNumber;
            }

            // Failures and a missing maintenance instance are swallowed, so assigning a model
            // number can silently do nothing. Family and description are re-derived from the
            // configuration's model number after the write so that they stay consistent with it.
            internal set
            {
                try
                {
                    if (Sa.SystemBase.xSAConfiguration.MaintenanceInstance != null)
                    {
                        Sa.SystemBase.xSAConfiguration.MaintenanceInstance.ModelNumber = value;
                        _productFamily = ProductNames.GetProductFamilyFromModelNumber(_xSAConfig.ModelNumber, _unknowValueHandler);
                        ModelDescription = ProductNames.GetProductFamilyDescriptionFromModelNumber(_xSAConfig.ModelNumber, _unknowValueHandler);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// The product (or model) name
        /// </summary>
        /// <example>
        /// For XSA PXA N9000A, ModelName is N9000A
        /// For PNA-L N5230 ModelName is N5230
        /// For PXA (N9030A) or other platforms such as PSA, ModelName is the base model name, i.e N9030A...the generation number is portrayed separately from that.
        /// </example>
        public static string ModelName
        {
            get
            {
                Initialize();
                return _xSAConfig.ModelName;
            }
            internal set
            {
                try
                {
                    if (Sa.SystemBase.xSAConfiguration.MaintenanceInstance != null)
                    {
                        Sa.SystemBase.xSAConfiguration.MaintenanceInstance.ModelName = value;
                    }
                }
                catch { }
            }

        }

        /// <summary>
        /// The product (or model) name
        /// </summary>
        /// <example>
        /// For XSA PXA N9000A, ModelName is N9000A
        /// For PNA-L N5230 ModelName is N5230
        /// For PXA (N9030A) or other platfroms such as PSA, ModelName is the base model name, i.e N9030A...the generation number is portrayed separately from that.
        /// </example>
        public static string ProductName
        {
            get
            {
                Initialize();
                return _productName;
            }
            // Writes through to the registry only when the value differs. Initialize later
            // overwrites the registry entry with the model name plus " SERIES" but keeps this
            // field as read.
            set
            {
                _productName = value;
                SetSystemKeyValue("ProductName", _productName);
            }
        }

        public static ProductFamilyEnum ProductFamily
        {
            get
            {
                Initialize();
                return _productFamily;
            }
        }

        public static string MfgModel
        {
            get
            {
                Initialize();
                return _mfgModel;
            }
            internal set
            {
                _mfgModel = value;
                SetSystemKeyValue("ManufacturingModel", _mfgModel);
            }
        }

        /// <summary>
        /// the instrument controlled by SCPI remote command set a serial number assigned at the factory that represents the hardware present.
        /// If the instrument doesn't have a serial number, then a constant "NA00000000" value is returned,
        /// otherwise the actual hardware’s serial number is returned
        /// </summary>
        public static string ScpiSerialNumber
        {
            get
            {
                Initialize();

                if (!_xSAConfig.UsesSerialNumber)
                {
                    return "NA00000000";
                }
                else
                {
                    return _xSAConfig.SerialNumber;
                }
            }
        }

        /// <summary>
        /// A serial number assigned at the factory that represents the hardware present
        /// </summary>
        public static string SerialNumber
        {
            get
            {
                Initialize();
                return _xSAConfig.SerialNumber;
            }

            // Unlike ModelNumber, this does not check MaintenanceInstance for null. The
            // surrounding catch absorbs that case along with any other failure.
            set
            {
                try
                {
                    Sa.SystemBase.xSAConfiguration.MaintenanceInstance.SerialNumber = value;
                }
                catch { }
            }
        }

        /// <summary>
        /// Indicates whether we expect to have an actual serial number or not
        /// </summary>
        /// <example>Some EXA/PXA PLUS configurations with no LO card don't have a hardware 
        /// serial number, therefore show N/A in the UI, and respond NA00000000 to remote *IDN?
        /// These instruments are typically serviced with a replacement machine.</example>
        public static bool UsesSerialNumber
        {
            get
            {
                Initialize();
                return _xSAConfig.UsesSerialNumber;
            }
        }

        /// <summary>
        /// Software version that is loaded, this value is also returned to the user in a *IDN? request
        /// </summary>
        public static string FirmwareLevel
        {
            get
            {
                Initialize();
                return _firmwareLevel;
            }
            set
            {
                _firmwareLevel = value;
                SetSystemKeyValue("FirmwareVersion", _firmwareLevel);
            }
        }

        public static string ModelDescription
        {
            get
            {
                Initialize();
                return _modelDescription;
            }
            set
            {
                _modelDescription = value;
                SetSystemKeyValue("ModelDescription", _modelDescription);
            }
        }

        public static bool RegistryChanged
        {
            get
            {
                Initialize();
                return _registryChanged;
            }

            // Callers clear this after acting on a registry change. The setter does not call
            // Initialize, so clearing it before the first read does not suppress changes recorded
            // by Initialize.
            set
            {
                _registryChanged = value;
            }
        }

        /// <summary>
        /// Lazy one-time setup. It has no lock, so concurrent first callers can both see
        /// _initialized as false, or see it as true before the fields are filled.
        /// </summary>
        private static void Initialize()
        {
            if (!_initialized)
            {
                _initialized = true;
                _xSAConfig = InstrumentServiceProvider.GetService<IxSAConfiguration>();
                string srvModelName;
                string srvModelDescription;

                // Only read the secure read mfg model number during initialization.
                // This value should not change during execution.
                if (_xSAConfig.IsSecureStorageInitialized && SecureStorage.IsManufacturingModelNumberValid)
                {
                    try
                    {
                        _mfgModel = SecureStorage.ManufacturingModelNumber;
                    }
                    catch (Exception e)
                    {
                        SystemInternal.MessageLogger.Instance.PublishException("Reading mfg model number from SecureStorage", e);
                    }
                }

                // only Avi FPGA files conveniently have memory storage for the FW version and the FirmwareVersion 
                // is null for those operating from software only.
                bool isAviOrPSASaver = (!_xSAConfig.IsStandaloneApp || _xSAConfig.CurrentFamilyConfig.ProductFamily == ProductFamilyEnum.PhysicalSaver);
                // The firmware level comes from the registry for non-standalone apps and the
                // physical saver family, and from the entry assembly version otherwise.
                if (isAviOrPSASaver)
                {
                    _firmwareLevel = GetSystemKeyValue("FirmwareVersion");
                    if (!FirmwareLevelIsValid(_firmwareLevel))
                    {
                        _firmwareLevel = String.Empty;
                    }
                    // Writes back only when a valid level differs from the stored text. Because it
                    // is compared against a fresh registry read, an unchanged value causes no
                    // write.
                    if (!String.IsNullOrWhiteSpace(_firmwareLevel) && _firmwareLevel != GetSystemKeyValue("FirmwareVersion"))
                    {
                        // Ensure the Registry firmware value is updated if the Idn FW level is valid but the Registry Firmware value is different
                        SetSystemKeyValue("FirmwareVersion", _firmwareLevel);
                    }
                    // if we are a physical saver avoid a firmware version that we don't really need
                    if (String.IsNullOrWhiteSpace(_firmwareLevel))
                    {
                        // An invalid or empty level is replaced by the minimum allowed version, so
                        // FirmwareLevel is never empty on this path.
                        _firmwareLevel = MinimumAllowedFirmwareVersion.ToString();
                    }
                }
                else
                {
                    _firmwareLevel = AssemblyUtil.GetVersion(Assembly.GetEntryAssembly());
                }

                _productName = GetSystemKeyValue("ProductName");
                srvModelName = GetSystemKeyValue("ModelName");
                srvModelDescription = GetSystemKeyValue("ModelDescription");

                // Standalone SA Apps uses AppSettings to ensure that the model number doesn't 
                // have to directly match the model number. (i.e. N9000B USB Option 510 shows 
                // up as N9030B)
                if (IsStandaloneApp)
                {
                    // A non-empty app setting overrides the registry value. An empty or absent
                    // setting leaves the registry value in place.
                    string appSetting = ConfigurationManager.AppSettings["ProductName"];
                    if (!String.IsNullOrEmpty(appSetting))
                    {
                        _productName = appSetting;
                    }

                    appSetting = ConfigurationManager.AppSettings["ModelName"];
                    if (!String.IsNullOrEmpty(appSetting))
                    {
                        srvModelName = appSetting;
                    }

                    // Standalone apps always take the description from the entry assembly. This
                    // replaces the registry value even when the assembly description is empty.
                    srvModelDescription = AssemblyUtil.GetDescription(Assembly.GetEntryAssembly());
                }

                _productFamily = ProductNames.GetProductFamilyFromModelNumber(_xSAConfig.ModelNumber, _unknowValueHandler);
                _modelDescription = ProductNames.GetProductFamilyDescriptionFromModelNumber(_xSAConfig.ModelNumber, _unknowValueHandler);

                // On an empty registry entry, "EXA.RF.01" is seeded and persisted so later reads
                // find a value.
                string tmpMfgModel = GetSystemKeyValue("ManufacturingModel");
                if (string.IsNullOrEmpty(tmpMfgModel))
                {
                    tmpMfgModel = "EXA.RF.01";
                    SetSystemKeyValue("ManufacturingModel", tmpMfgModel);
                }

                // Secure-storage values "0", "manufacturingModelNumber" and the empty string are
                // treated as unset. In that case the registry value wins; otherwise secure storage
                // wins and is copied into the registry.
                if (SecureStorage.IsManufacturingModelNumberValid && _mfgModel != "0" && _mfgModel != "manufacturingModelNumber" && _mfgModel != "")
                {
                    if (_mfgModel != tmpMfgModel)
                    {
                        SetSystemKeyValue("ManufacturingModel", _mfgModel);
                    }
                }
                else
                {
                    _mfgModel = tmpMfgModel;
                }

                // update registry entries
                SetSystemKeyValue("ModelName", _xSAConfig.ModelName);
                // Example: a model name of N9030A is stored as "N9030A SERIES". The in-memory
                // _productName keeps the value read earlier and is not set to this.
                SetSystemKeyValue("ProductName", _xSAConfig.ModelName + " SERIES");
                SetSystemKeyValue("ModelDescription", ProductNames.GetProductFamilyShortDescription(_productFamily, _unknowValueHandler));
                Trace.WriteLine(String.Format(
                    "Model Number = '{0}', Name = '{1}', Desc = '{2}'",
                    _xSAConfig.ModelNumber,
                    _xSAConfig.ModelName,
                    _modelDescription));
            }
        }

        /// <summary>
        /// Determines if the SA application is a Standalone application or not
        /// </summary>
        /// <remarks>A standalone application is an application that
        /// has its own setup.exe and is normally associated with an SA source 
        /// (i.e. USB, VSA, PCI, etc.)</remarks>
        public static bool IsStandaloneApp
        {
            get
            {
                Initialize();
                return _xSAConfig.IsStandaloneApp;
            }
        }

        private static string GetSystemKeyValue(string key)
        {
            string value = String.Empty;
            // If the key is missing, the value TryGetKeyValue leaves in its out parameter is
            // returned. The String.Empty initializer does not guarantee an empty-string result.
            RegHelper.TryGetKeyValue<string>(RegistryKeys.InstrumentConfigurationAndroidStorage, key, out value);
            return value;
        }

        private static void SetSystemKeyValue(string key, string val)
        {
            string oldValue = String.Empty;

            RegHelper.TryGetKeyValue<string>(RegistryKeys.InstrumentConfigurationAndroidStorage, key, out oldValue);
            if (val != oldValue)
            {
                // Write only on change, so RegistryChanged reflects real modifications rather than
                // every assignment.
                RegHelper.SetKeyValue<string>(RegistryKeys.InstrumentConfigurationAndroidStorage, key, val, "", false);
                _registryChanged = true;
            }
        }

        private static bool FirmwareLevelIsValid(string fwLevel)
        {
            return FirmwareVersionIdentifier.IsValid(fwLevel);
        }

        private static void OnProductNamesValueError(string msg)
        {
            // Intentionally empty; a handler must be assigned to do the string to enum conversion
        }
    }
}
