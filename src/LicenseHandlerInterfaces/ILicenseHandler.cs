/*
 * Declares the contract that license clients reach through
 * InstrumentServiceProvider.GetService<ILicenseHandler>(), as LicenseUtil and LogicalLicenseBase
 * do, treating a null service as no handler. It adds start-up loading, queries, reports, change
 * subscriptions and license-file and service operations to the logical license answers it
 * inherits. Logical licenses depend on three of its members: GetPhysicalLicenseInfo,
 * SubscribeToPhysicalLicenseGroup and UnSubscribeToPhysicalLicenseGroup. Each logical license
 * subscribes by feature group when it initializes and unsubscribes when it is disposed.
 */
using System;
using System.Collections.Specialized;
using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.LogicalLicenseInterfaces;
using Agilent.SA.PhysicalLicenseInterfaces;

namespace Agilent.SA.LicenseHandlerInterfaces
{
    /// <summary>
    /// The instrument's license service: which physical licenses are authorized (by installed license
    /// files, bundles, modules or the service), their definitions, reports, change events and the
    /// logical licenses derived from them. Served through the InstrumentServiceProvider.
    /// </summary>
    public interface ILicenseHandler : ILogicalLicenseHandler
    {
        #region Start-up and definitions

        string Name { get; }
        bool ConnectedToLicenseService { get; }

        /// <summary>
        /// Loads the model's physical licenses (the factory or the hardware plug-ins named in the
        /// configuration), the default logical licenses, and evaluates them
        /// </summary>
        void InitializeHardwareLicenses();
        void InitializeSourceWaveformLicense();
        void InitializeSpecialLicenses();
        void SetPhysicalLicenses(bool validate = true);
        void LoadPhysicalLicenses(string[] nameList);
        void LoadPhysicalLicenses(string appScpiName, string asmName, StringCollection factories, string appPath = null);
        void LoadLogicalLicenses(string[] nameList);
        void LoadLogicalLicense(string codebase, string filename);
        void InitializeLogicalLicenses();
        void InitializeLogicalLicenses(ILogicalLicense licenseIn);

        #endregion

        #region Physical license queries

        /// <summary>
        /// The default searchBy, GroupByEnum.Any, sets six flags: BaseId, Feature, Key,
        /// LicenseGroup, ModelName and FeatureStartsWith. Master and StemId are left out. Aliases
        /// such as LicenseGroupId and Prefix carry the same bits as BaseId and FeatureStartsWith,
        /// so passing either one tests the same flag.
        /// </summary>
        bool IsLicenseInstalled(string groupId, GroupByEnum searchBy = GroupByEnum.Any);
        bool IsLicenseInstalled(Type type);
        bool IsLicenseInstalled(IPhysicalLicenseCreationInfo createInfo, bool validate = true);
        bool IsLicenseInstalled(string feature, string ver);
        bool IsLicenseInstalled(IPhysicalLicense feature);
        bool IsLicenseInstalled(PhysicalLicenseKey key);
        PhysicalLicenseState GetPhysicalLicenseState(PhysicalLicenseKey key);
        PhysicalLicenseKey[] GetPhysicalLicenseList();
        PhysicalLicenseKey[] GetPhysicalLicenseList(string groupId, GroupByEnum searchBy = GroupByEnum.Any);
        /// <summary>
        /// LogicalLicenseBase reads a null result as NotInstalled. It casts the result to
        /// IPhysicalLicense to follow that license's Changed event. A result that is not an
        /// IPhysicalLicense is therefore followed only through group events.
        /// </summary>
        IPhysicalLicenseInfo GetPhysicalLicenseInfo(PhysicalLicenseKey key);
        DateTime GetAusDate();

        #endregion

        #region Reports

        string[] GetInstalledPhysicalLicenseList(bool includeModelBasedFeatures);
        string GetPhysicalLicenseInfo(string option);
        string GetHardwareOptionList(bool includeModelBasedOptions);
        string GetHostId();
        string GetModelNumber();
        string FwVersion { get; }
        bool ModelNumberIsValid { get; }
        string GetDescription(string feature);
        bool IsHardwareOption(string feature);

        #endregion

        #region Change events

        void SubscribeToPhysicalLicense(PhysicalLicenseKey key, PhysicalLicenseChangeEventDelegate handler);
        void SubscribeSecurelyToPhysicalLicense(PhysicalLicenseKey key, PhysicalLicenseChangeEventDelegate handler, string publicKeyToken);
        void UnSubscribeFromPhysicalLicense(PhysicalLicenseKey key, PhysicalLicenseChangeEventDelegate handler);
        void UnSubscribeSecurelyFromPhysicalLicense(PhysicalLicenseKey key, PhysicalLicenseChangeEventDelegate handler, string publicKeyToken);
        void SubscribeToAllPhysicalLicenses(PhysicalLicenseChangeEventDelegate handler);
        void UnSubscribeFromAllPhysicalLicenses(PhysicalLicenseChangeEventDelegate handler);
        /// <summary>
        /// LogicalLicenseBase calls this with its dependent key's feature and GroupByEnum.Feature.
        /// The handler it passes follows the license given with an Added event, then re-evaluates
        /// on every event.
        /// </summary>
        void SubscribeToPhysicalLicenseGroup(string groupId, GroupByEnum groupType, PhysicalLicenseGroupChangedDelegate handler);
        /// <summary>
        /// Unsubscribing takes only the group id and the handler, not the group type.
        /// LogicalLicenseBase passes the same feature and handler it subscribed with, in Dispose
        /// and again at the start of each Initialize.
        /// </summary>
        void UnSubscribeToPhysicalLicenseGroup(string groupId, PhysicalLicenseGroupChangedDelegate handler);
        void SubscribeToTimeRollbackedEvent(EventHandler handler);
        void UnSubscribeFromTimeRollbackedEvent(EventHandler handler);
        bool AlpEventInProcess { get; }
        bool WaitForAlpEventComplete(double timeoutSec = 10.0);

        #endregion

        #region License files, diagnostic and service licenses

        bool InstallLicenseFile(string data);
        bool InstallLicenseFile(string option, string property);
        bool RemoveLicenseFile(PhysicalLicenseKey key);
        bool RemoveLicenseFile(string option);
        void InstallDiagLicenseFile(string option);
        void RemoveDiagLicenseFile(string option);
        void HandleDiagLicenseFile(string option, bool flag);
        string GetDiagPhysicalLicenseInfo(string option);
        string GetDiagLicenseFeatureList();
        string[] GetInstalledDiagPhysicalLicenseList();
        uint GetServiceChallengeCode();
        void EnableService(string featureVersionText, string passwd, string modifiers = null);
        void DisableService(string option, string passwd);
        PhysicalLicenseKey[] GetServiceList();
        bool IsServiceEnabled(string featureVersionText);

        #endregion
    }
}
