// Stand-in for the instrument-configuration library: the configuration interfaces and enums, the
// XML instrument configuration behind them (loaded from xSAInstConfig.xml beside the exe, or the
// file named), its maintenance interface behind the challenge/response handshake, and the registry
// and reporting helpers the configuration code uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using Keysight.SA.InstConfInterfaces;
using Microsoft.Win32;

namespace Keysight.SA.InstConfInterfaces
{
    #region Enums

    /// <summary>
    /// How the instrument's hardware is driven
    /// </summary>
    public enum PhysicsImplementationEnum
    {
        Unknown,
        Legacy,
        Simulated,
        PhysicsServer,
        PXA,
        RSA,
        XModularPhysics,
    }

    /// <summary>
    /// Product family, derived from the model number
    /// </summary>
    public enum ProductFamilyEnum
    {
        Unknown,
        XSeriesSA,
        PhysicalSaver,
        FormFactorSA,
        TrxModuleSA,
        M937x,
        SA_PXE,
    }

    /// <summary>
    /// Hardware status of a process configuration
    /// </summary>
    public enum HWStatusEnum
    {
        Pass,
        Warn,
        Fail,
        NeedUpdate,
        PreBoot_InProgress,
    }

    #endregion

    #region Interfaces

    /// <summary>
    /// Identity of the hardware a configuration runs on
    /// </summary>
    public interface IxSAHostID
    {
        string ModelName { get; }
        string HostIdModel { get; }
        string HostIdSerialNumber { get; }
    }

    /// <summary>
    /// Application settings of the configuration: plain values and named sections
    /// </summary>
    public interface IxSASettings
    {
        NameValueCollection AppSettings { get; }

        [Obsolete("Sections are kept for the hardware plug-in lists only")]
        IDictionary GetSection(string name);
    }

    /// <summary>
    /// The product family configuration in use
    /// </summary>
    public interface IxSAFamilyConfiguration
    {
        ProductFamilyEnum ProductFamily { get; }
    }

    /// <summary>
    /// One process configuration (sub-instrument) of the instrument
    /// </summary>
    public interface IxSAProcessConfiguration : IxSAHostID
    {
        string DisplayName { get; }
        bool HostIdEnabled { get; }
        HWStatusEnum HWStatus { get; }
        string PhysicsPath { get; }
        string PhysicsConfigurationName { get; }
        ProductFamilyEnum ProductFamily { get; }
        int ChassisNumber { get; }
        int SlotNumber { get; }
        int BusNumber { get; }
        int DeviceNumber { get; }
        short PCIAddress { get; }
    }

    /// <summary>
    /// Maintenance view of a process configuration
    /// </summary>
    public interface IxSAProcessConfigMaintenance : IxSAProcessConfiguration
    {
        new HWStatusEnum HWStatus { get; set; }
        bool IsModuleSecureStorageInitialized { get; set; }
    }

    /// <summary>
    /// Read-only view of the instrument configuration
    /// </summary>
    public interface IxSAConfiguration : IxSAHostID
    {
        string ModelNumber { get; }
        string SerialNumber { get; }
        bool UsesSerialNumber { get; }
        string HostId { get; }
        bool IsSecureStorageInitialized { get; }
        bool IsControllerSecureStorageInitialized { get; }
        bool IsStandaloneApp { get; }
        bool IsSimulatedPhysics { get; }
        bool AllowMultiInstance { get; }
        PhysicsImplementationEnum PhysicsImplementation { get; }
        IxSAFamilyConfiguration CurrentFamilyConfig { get; }
        string DefaultConfigName { get; }
        string CurrentProcessConfigName { get; }
        IxSAProcessConfiguration CurrentProcessConfig { get; }
        IxSASettings Settings { get; }
        IEnumerable<string> GetEnabledConfigurationNames(PhysicsImplementationEnum physicsImplementation);
        IxSAProcessConfiguration GetConfiguration(string name);
        bool IsProcessConfigDisplayable(IxSAProcessConfiguration processConfig);
    }

    /// <summary>
    /// Maintenance view of the instrument configuration; changes are kept by WriteConfigFile
    /// </summary>
    public interface IxSAConfigMaintenance
    {
        string ModelNumber { set; }
        string ModelName { set; }
        string SerialNumber { set; }
        string HostId { get; set; }
        bool IsDirty { get; }
        void SetCurrentProcessConfig(string name);
        void ClearDirty();
        bool WriteConfigFile();
        PhysicsImplementationEnum? GetPhysicsImplViaConfigName(string name);
        IxSAProcessConfigMaintenance GetMaintenanceInterface(IxSAProcessConfiguration processConfig);
        string ToString(bool verbose, bool includeProcessConfigs);
    }

    #endregion

    #region ProductNames

    /// <summary>
    /// Product family and descriptions of the known model numbers
    /// </summary>
    public static class ProductNames
    {
        public delegate void OnUnknownValueDelegate(string msg);

        private class FamilyInfo
        {
            public string ModelPrefix;
            public ProductFamilyEnum Family;
            public string Description;
            public string ShortDescription;

            public FamilyInfo(string modelPrefix, ProductFamilyEnum family, string description, string shortDescription)
            {
                ModelPrefix = modelPrefix;
                Family = family;
                Description = description;
                ShortDescription = shortDescription;
            }
        }

        private static readonly FamilyInfo[] _families = new FamilyInfo[]
        {
            new FamilyInfo("N90", ProductFamilyEnum.XSeriesSA, "X-Series Signal Analyzer", "X-Series SA"),
            new FamilyInfo("E44", ProductFamilyEnum.PhysicalSaver, "PSA Series Spectrum Analyzer", "PSA"),
            new FamilyInfo("M9290", ProductFamilyEnum.SA_PXE, "PXIe CXA Signal Analyzer", "PXE SA"),
            new FamilyInfo("M937", ProductFamilyEnum.M937x, "PXIe Vector Network Analyzer", "PXI VNA"),
            new FamilyInfo("M939", ProductFamilyEnum.FormFactorSA, "PXIe Signal Analyzer Module", "Modular SA"),
            new FamilyInfo("M941", ProductFamilyEnum.TrxModuleSA, "PXIe Transceiver Module", "TRx Module"),
        };

        public static ProductFamilyEnum GetProductFamilyFromModelNumber(string model, OnUnknownValueDelegate onUnknown)
        {
            FamilyInfo info = FindModel(model, onUnknown);
            return info == null ? ProductFamilyEnum.Unknown : info.Family;
        }

        public static string GetProductFamilyDescriptionFromModelNumber(string model, OnUnknownValueDelegate onUnknown)
        {
            FamilyInfo info = FindModel(model, onUnknown);
            return info == null ? string.Empty : info.Description;
        }

        public static string GetProductFamilyShortDescription(ProductFamilyEnum family, OnUnknownValueDelegate onUnknown)
        {
            FamilyInfo info = _families.FirstOrDefault(f => f.Family == family);
            if (info == null)
            {
                onUnknown("Unknown product family " + family);
                return string.Empty;
            }
            return info.ShortDescription;
        }

        private static FamilyInfo FindModel(string model, OnUnknownValueDelegate onUnknown)
        {
            FamilyInfo info = _families.FirstOrDefault(f => model != null && model.StartsWith(f.ModelPrefix, StringComparison.OrdinalIgnoreCase));
            if (info == null)
            {
                onUnknown("Unknown model number '" + model + "'");
            }
            return info;
        }
    }

    #endregion
}

namespace Xsa.InstConfiguration
{
    #region Configuration maintenance

    /// <summary>
    /// Loads the instrument configuration and hands out its views. The maintenance view is given
    /// only for an auth code that answers the challenge issued to the calling assembly.
    /// </summary>
    internal static class xSAConfigMaintenance
    {
        internal const string DefaultConfigFileName = "xSAInstConfig.xml";

        private static InstrumentConfiguration _config;

        internal static bool IsLoaded
        {
            get { return _config != null; }
        }

        internal static IxSAConfiguration GetReadOnlyInterface()
        {
            return _config;
        }

        /// <summary>
        /// Loads the configuration file (the one beside the exe when none is named) and selects
        /// the current process configuration
        /// </summary>
        internal static IxSAConfiguration CreateInstance(string currentConfig, string configFile)
        {
            if (string.IsNullOrEmpty(configFile))
            {
                configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DefaultConfigFileName);
            }
            _config = new InstrumentConfiguration(configFile, currentConfig);
            return _config;
        }

        internal static uint GetChallengeCode()
        {
            return Xsa.SystemConfig.AuthenticationService.Instance.GenerateChallengeCode(Assembly.GetExecutingAssembly().FullName);
        }

        internal static IxSAConfigMaintenance GetMaintenanceInterface(uint authCode)
        {
            bool valid = Xsa.SystemConfig.AuthenticationService.Instance.ValidateAuthorizationCode(
                            Assembly.GetExecutingAssembly().FullName,
                            authCode,
                            XsaConfigInstanceBase.MaintenanceSetup.XsaConfigMaintenanceName);
            return valid ? _config : null;
        }

        internal static void Reset()
        {
            _config = null;
        }
    }

    /// <summary>
    /// The instrument configuration read from, and written back to, its XML file
    /// </summary>
    internal class InstrumentConfiguration : IxSAConfiguration, IxSAConfigMaintenance, IxSAFamilyConfiguration, IxSASettings
    {
        private readonly string _fileName;
        private readonly XmlDocument _doc = new XmlDocument();
        private readonly List<ProcessConfiguration> _processConfigs = new List<ProcessConfiguration>();
        private readonly NameValueCollection _appSettings = new NameValueCollection();
        private readonly Dictionary<string, Hashtable> _sections = new Dictionary<string, Hashtable>();
        private string _currentProcessConfigName;
        private bool _isDirty;

        public InstrumentConfiguration(string fileName, string currentConfig)
        {
            _fileName = fileName;
            _doc.Load(fileName);
            foreach (XmlElement element in Root.SelectNodes("ProcessConfiguration"))
            {
                _processConfigs.Add(new ProcessConfiguration(this, element));
            }
            foreach (XmlElement element in Root.SelectNodes("Settings/add"))
            {
                _appSettings[element.GetAttribute("key")] = element.GetAttribute("value");
            }
            foreach (XmlElement section in Root.SelectNodes("Settings/section"))
            {
                Hashtable values = new Hashtable();
                foreach (XmlElement element in section.SelectNodes("add"))
                {
                    values[element.GetAttribute("key")] = element.GetAttribute("value");
                }
                _sections[section.GetAttribute("name")] = values;
            }
            // "N/A" asks for no particular configuration: the one the file last kept, if any
            _currentProcessConfigName = (string.IsNullOrEmpty(currentConfig) || currentConfig == "N/A") && Get("CurrentConfig") != string.Empty
                                        ? Get("CurrentConfig") : currentConfig;
        }

        private XmlElement Root
        {
            get { return _doc.DocumentElement; }
        }

        internal string Get(string name)
        {
            return Root.GetAttribute(name);
        }

        internal void Set(XmlElement element, string name, string value)
        {
            if (element.GetAttribute(name) != value)
            {
                element.SetAttribute(name, value);
                _isDirty = true;
            }
        }

        private bool GetBool(string name)
        {
            return string.Equals(Get(name), "true", StringComparison.OrdinalIgnoreCase);
        }

        #region IxSAConfiguration Members

        public string ModelNumber
        {
            get { return Get("ModelNumber"); }
            set { Set(Root, "ModelNumber", value); }
        }

        public string ModelName
        {
            get { return Get("ModelName"); }
            set { Set(Root, "ModelName", value); }
        }

        public string SerialNumber
        {
            get { return Get("SerialNumber"); }
            set { Set(Root, "SerialNumber", value); }
        }

        public string HostIdModel
        {
            get { return ModelNumber; }
        }

        public string HostIdSerialNumber
        {
            get { return SerialNumber; }
        }

        public string HostId
        {
            get { return Get("HostId"); }
            set { Set(Root, "HostId", value); }
        }

        public bool UsesSerialNumber
        {
            get { return GetBool("UsesSerialNumber"); }
        }

        public bool IsSecureStorageInitialized
        {
            get { return GetBool("SecureStorageInitialized"); }
        }

        public bool IsControllerSecureStorageInitialized
        {
            get { return GetBool("ControllerSecureStorageInitialized"); }
        }

        public bool IsStandaloneApp
        {
            get { return GetBool("StandaloneApp"); }
        }

        public bool IsSimulatedPhysics
        {
            get { return PhysicsImplementation == PhysicsImplementationEnum.Simulated; }
        }

        public bool AllowMultiInstance
        {
            get { return GetBool("AllowMultiInstance"); }
        }

        public PhysicsImplementationEnum PhysicsImplementation
        {
            get { return ProcessConfiguration.ParsePhysics(Get("PhysicsImplementation")) ?? PhysicsImplementationEnum.Unknown; }
        }

        public IxSAFamilyConfiguration CurrentFamilyConfig
        {
            get { return this; }
        }

        public ProductFamilyEnum ProductFamily
        {
            get { return ProductNames.GetProductFamilyFromModelNumber(ModelNumber, RegAndConfigHelper.OnProductNameValueAccessError); }
        }

        public string DefaultConfigName
        {
            get { return Get("DefaultConfig"); }
        }

        public string CurrentProcessConfigName
        {
            get { return _currentProcessConfigName; }
        }

        public IxSAProcessConfiguration CurrentProcessConfig
        {
            get { return Find(_currentProcessConfigName); }
        }

        public IxSASettings Settings
        {
            get { return this; }
        }

        public NameValueCollection AppSettings
        {
            get { return _appSettings; }
        }

        public IDictionary GetSection(string name)
        {
            Hashtable section;
            return _sections.TryGetValue(name, out section) ? section : null;
        }

        /// <summary>
        /// Names of the enabled process configurations that run under the given implementation:
        /// the instrument's own or the process configuration's.
        /// </summary>
        public IEnumerable<string> GetEnabledConfigurationNames(PhysicsImplementationEnum physicsImplementation)
        {
            return _processConfigs.Where(p => p.Enabled && (physicsImplementation == PhysicsImplementation || physicsImplementation == p.PhysicsImplementation))
                                  .Select(p => p.Name)
                                  .ToArray();
        }

        public IxSAProcessConfiguration GetConfiguration(string name)
        {
            return Find(name);
        }

        public bool IsProcessConfigDisplayable(IxSAProcessConfiguration processConfig)
        {
            ProcessConfiguration config = processConfig as ProcessConfiguration;
            return config != null && config.Displayable;
        }

        #endregion

        #region IxSAConfigMaintenance Members

        public bool IsDirty
        {
            get { return _isDirty; }
        }

        public void SetCurrentProcessConfig(string name)
        {
            _currentProcessConfigName = name;
            Set(Root, "CurrentConfig", name);
        }

        public void ClearDirty()
        {
            _isDirty = false;
        }

        public bool WriteConfigFile()
        {
            _doc.Save(_fileName);
            _isDirty = false;
            return true;
        }

        public PhysicsImplementationEnum? GetPhysicsImplViaConfigName(string name)
        {
            ProcessConfiguration config = Find(name);
            return config == null ? null : config.PhysicsImplementation;
        }

        public IxSAProcessConfigMaintenance GetMaintenanceInterface(IxSAProcessConfiguration processConfig)
        {
            ProcessConfiguration config = processConfig as ProcessConfiguration;
            return (config != null && _processConfigs.Contains(config)) ? config : null;
        }

        public string ToString(bool verbose, bool includeProcessConfigs)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0} ({1}), {2}, {3}", ModelNumber, ModelName, SerialNumber, _currentProcessConfigName);
            if (verbose)
            {
                sb.AppendFormat(", {0}, host id {1}", PhysicsImplementation, HostId);
            }
            if (includeProcessConfigs)
            {
                foreach (ProcessConfiguration config in _processConfigs)
                {
                    sb.AppendLine();
                    sb.Append("  " + config);
                }
            }
            return sb.ToString();
        }

        #endregion

        private ProcessConfiguration Find(string name)
        {
            return _processConfigs.FirstOrDefault(p => p.Name == name);
        }

        public override string ToString()
        {
            return ToString(false, false);
        }
    }

    /// <summary>
    /// One ProcessConfiguration element of the configuration file
    /// </summary>
    internal class ProcessConfiguration : IxSAProcessConfigMaintenance
    {
        private readonly InstrumentConfiguration _owner;
        private readonly XmlElement _element;

        public ProcessConfiguration(InstrumentConfiguration owner, XmlElement element)
        {
            _owner = owner;
            _element = element;
        }

        internal static PhysicsImplementationEnum? ParsePhysics(string text)
        {
            PhysicsImplementationEnum value;
            return Enum.TryParse(text, true, out value) ? value : (PhysicsImplementationEnum?)null;
        }

        private string Get(string name)
        {
            return _element.GetAttribute(name);
        }

        private int GetInt(string name)
        {
            int value;
            int.TryParse(Get(name), out value);
            return value;
        }

        private bool GetBool(string name)
        {
            return string.Equals(Get(name), "true", StringComparison.OrdinalIgnoreCase);
        }

        public string Name
        {
            get { return Get("Name"); }
        }

        public bool Enabled
        {
            get { return GetBool("Enabled"); }
        }

        public bool Displayable
        {
            get { return GetBool("Displayable"); }
        }

        public PhysicsImplementationEnum? PhysicsImplementation
        {
            get { return ParsePhysics(Get("PhysicsImplementation")); }
        }

        #region IxSAProcessConfigMaintenance Members

        public string DisplayName
        {
            get { return Get("DisplayName"); }
        }

        public string ModelName
        {
            get { return _owner.ModelName; }
        }

        public bool HostIdEnabled
        {
            get { return GetBool("HostIdEnabled"); }
        }

        public string HostIdModel
        {
            get { return Get("HostIdModel"); }
        }

        public string HostIdSerialNumber
        {
            get { return Get("HostIdSerialNumber"); }
        }

        public HWStatusEnum HWStatus
        {
            get
            {
                HWStatusEnum status;
                return Enum.TryParse(Get("HWStatus"), out status) ? status : HWStatusEnum.Pass;
            }
            set { _owner.Set(_element, "HWStatus", value.ToString()); }
        }

        public bool IsModuleSecureStorageInitialized
        {
            get { return GetBool("ModuleSecureStorageInitialized"); }
            set { _owner.Set(_element, "ModuleSecureStorageInitialized", value ? "true" : "false"); }
        }

        public string PhysicsPath
        {
            get { return Get("PhysicsPath"); }
        }

        public string PhysicsConfigurationName
        {
            get { return Get("PhysicsConfigurationName"); }
        }

        public ProductFamilyEnum ProductFamily
        {
            get
            {
                ProductFamilyEnum family;
                return Enum.TryParse(Get("ProductFamily"), out family) ? family : ProductFamilyEnum.Unknown;
            }
        }

        public int ChassisNumber
        {
            get { return GetInt("ChassisNumber"); }
        }

        public int SlotNumber
        {
            get { return GetInt("SlotNumber"); }
        }

        public int BusNumber
        {
            get { return GetInt("BusNumber"); }
        }

        public int DeviceNumber
        {
            get { return GetInt("DeviceNumber"); }
        }

        public short PCIAddress
        {
            get { return (short)GetInt("PCIAddress"); }
        }

        #endregion

        public override string ToString()
        {
            return string.Format("{0} '{1}': {2}, {3}, {4}", Name, DisplayName, PhysicsImplementation, ProductFamily, HWStatus);
        }
    }

    /// <summary>
    /// Resets the static state of the configuration library
    /// </summary>
    internal static class InstConfigStaticResetter
    {
        internal static void Reset()
        {
            xSAConfigMaintenance.Reset();
        }
    }

    #endregion

    #region Reporting

    /// <summary>
    /// The application's reporting of configuration events
    /// </summary>
    internal interface IRacHelper
    {
        void OnProductNameValueAccessError(string unknownMsg);
        void PostDebugWarning(string codeSegment, string msg, RegAndConfigHelper.PostInstErrorEnum postInstError);
        void PostDebugError(string codeSegment, string msg, RegAndConfigHelper.PostInstErrorEnum postInstError);
        void PostDebugException(string codeSegment, string msg, Exception ex, bool assert, RegAndConfigHelper.PostInstErrorEnum postInstError);
        void ReportDebugStatus(string codeSegment, string msg);
    }

    /// <summary>
    /// Passes configuration events to the application's IRacHelper, if one is set
    /// </summary>
    internal static class RegAndConfigHelper
    {
        /// <summary>
        /// Whether a message is also posted to the instrument's error queue
        /// </summary>
        internal enum PostInstErrorEnum
        {
            NoPost,
            Post,
        }

        internal static IRacHelper Implementation { get; set; }

        internal static void ReportDebugStatus(string codeSegment, string msg)
        {
            if (Implementation != null)
            {
                Implementation.ReportDebugStatus(codeSegment, msg);
            }
            else
            {
                Trace.WriteLine(msg, codeSegment);
            }
        }

        internal static void PostDebugWarning(string codeSegment, bool postInstError, string msg)
        {
            if (Implementation != null)
            {
                Implementation.PostDebugWarning(codeSegment, msg, postInstError ? PostInstErrorEnum.Post : PostInstErrorEnum.NoPost);
            }
            else
            {
                Trace.WriteLine(msg, codeSegment);
            }
        }

        internal static void OnProductNameValueAccessError(string msg)
        {
            if (Implementation != null)
            {
                Implementation.OnProductNameValueAccessError(msg);
            }
        }
    }

    #endregion

    #region Registry

    /// <summary>
    /// The instrument's registry keys
    /// </summary>
    internal enum RegistryKeys
    {
        SystemConfiguration,
        Debug,
        Application,
        LicenseManagement,
        InstrumentConfigurationAndroidStorage,
    }

    /// <summary>
    /// Typed access to values under the instrument's registry keys (current user)
    /// </summary>
    internal static class RegHelper
    {
        private const string RootPath = @"Software\Keysight\SignalAnalysis\";

        /// <summary>
        /// True when the value exists and converts to T; otherwise value is defaultValue.
        /// </summary>
        internal static bool TryGetKeyValue<T>(RegistryKeys key, string valueName, out T value, T defaultValue = default(T))
        {
            value = defaultValue;
            using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(RootPath + key))
            {
                object data = regKey == null ? null : regKey.GetValue(valueName);
                if (data == null)
                {
                    return false;
                }
                try
                {
                    value = (T)Convert.ChangeType(data, typeof(T));
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Writes the value, creating the key when needed
        /// </summary>
        internal static void SetKeyValue<T>(RegistryKeys key, string valueName, T value, string subKey, bool isExpandString)
        {
            string path = RootPath + key + (string.IsNullOrEmpty(subKey) ? string.Empty : @"\" + subKey);
            using (RegistryKey regKey = Registry.CurrentUser.CreateSubKey(path))
            {
                object data = value == null ? string.Empty : (object)value;
                if (isExpandString)
                {
                    regKey.SetValue(valueName, data, RegistryValueKind.ExpandString);
                }
                else
                {
                    // the kind follows the value's type (Mono's registry takes no Unknown kind)
                    regKey.SetValue(valueName, data);
                }
            }
        }
    }

    #endregion
}
