using System.Collections.Generic;
using System.Linq;
using Agilent.SA.InstInterfaces;
using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.LicenseHandlerInterfaces;
using Agilent.SA.PhysicalLicenseInterfaces;

namespace Agilent.SA.PhysicalLicenses
{
    /// <summary>
    /// A physical license object built from its definition. The license handler sets its state and
    /// the text that authorizes it; <see cref="Validate"/> asks the handler whether it is authorized.
    /// A bundle whose feature is a bare model number (no option code) is a model-based bundle.
    /// </summary>
    public abstract class PhysicalLicenseBase : IPhysicalLicense, IPhysicalLicenseCreationInfo
    {
        #region Fields + Properties

        private readonly ILicenseHandler _licenseHandler;
        private readonly PhysicalLicenseCreationInfo _definition;
        private IPhysLicFeatureTemplateData _templateData;

        public PhysicalLicenseKey Key { get; private set; }

        public string Feature
        {
            get { return Key.Feature; }
        }

        public string Version
        {
            get { return Key.VersionText; }
        }

        public string Description
        {
            get { return _definition.Description; }
        }

        public string PublicKeyToken { get; set; }
        public PhysicalLicenseState State { get; set; }
        public string LicenseKey { get; set; }
        public string ExpirationDate { get; set; }

        /// <summary>
        /// The source that authorized the license
        /// </summary>
        public IPhysicalLicenseProvider Provider { get; set; }

        public bool IsActiveState
        {
            get { return State.IsActive(); }
        }

        public bool IsLicenseBundle
        {
            get { return _definition.IsLicenseBundle; }
        }

        public bool IsModelBasedBundle
        {
            get { return IsLicenseBundle && string.IsNullOrEmpty(TemplateData.Option); }
        }

        public IEnumerable<PhysicalLicenseBundleEntryInfo> BundledLicenses
        {
            get { return _definition.BundledLicenses; }
        }

        /// <summary>
        /// The bundled licenses that are hardware options of this instrument
        /// </summary>
        public IEnumerable<PhysicalLicenseBundleEntryInfo> BundledHwLicenses
        {
            get { return IsLicenseBundle ? BundledLicenses.Where(entry => _licenseHandler.IsHardwareOption(entry.Feature)).ToList() : null; }
        }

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

        public string StateSummary
        {
            get { return string.Format("{0} {1} '{2}'{3}", Key, State, Description, string.IsNullOrEmpty(LicenseKey) ? string.Empty : ", " + LicenseKey); }
        }

        public event PhysicalLicenseChangeEventDelegate Changed;

        #endregion

        #region Construction

        /// <summary>
        /// The license of the definition at installedVersion (the definition's own version when
        /// blank), validated through the license handler
        /// </summary>
        protected PhysicalLicenseBase(ILicenseHandler licenseHandler, IPhysicalLicenseCreationInfo createInfo, string installedVersion)
        {
            _licenseHandler = licenseHandler;
            _definition = createInfo as PhysicalLicenseCreationInfo
                          ?? new PhysicalLicenseCreationInfo(createInfo.Feature, createInfo.Version, createInfo.Description);
            Key = new PhysicalLicenseKey(createInfo.Feature, string.IsNullOrWhiteSpace(installedVersion) ? createInfo.Version : installedVersion);
            State = PhysicalLicenseState.NotInstalled;
            LicenseKey = string.Empty;
            ExpirationDate = string.Empty;
            Validate();
        }

        #endregion

        #region Methods

        public void Notify(PhysicalLicenseEventType eventType)
        {
            PhysicalLicenseChangeEventDelegate changed = Changed;
            if (changed != null)
            {
                changed(Key, new PhysicalLicenseChangedEventArgs(eventType, State));
            }
        }

        /// <summary>
        /// An authorized license in an inactive state becomes Enabled; a license no longer
        /// authorized in an active state becomes NotInstalled. No event is raised.
        /// </summary>
        public void Validate()
        {
            bool authorized = _licenseHandler.IsLicenseInstalled((IPhysicalLicense)this);
            if (authorized && !IsActiveState)
            {
                State = PhysicalLicenseState.Enabled;
            }
            else if (!authorized && IsActiveState)
            {
                State = PhysicalLicenseState.NotInstalled;
            }
        }

        public bool IsValid()
        {
            return IsActiveState;
        }

        /// <summary>
        /// Takes other's description when this has none; true when it did
        /// </summary>
        public bool MergeDefinition(IPhysicalLicenseCreationInfo other)
        {
            return _definition.MergeDefinition(other);
        }

        public bool MergeDefinition(IPhysicalLicense other)
        {
            return MergeDefinition(other as IPhysicalLicenseCreationInfo);
        }

        public override string ToString()
        {
            return Key.ToString();
        }

        #endregion
    }

    /// <summary>
    /// The license object the handler and the factories build from a definition
    /// </summary>
    public class PhysicalLicenseBaseEx : PhysicalLicenseBase
    {
        public PhysicalLicenseBaseEx(ILicenseHandler licenseHandler, IPhysicalLicenseCreationInfo createInfo, string installedVersion)
            : base(licenseHandler, createInfo, installedVersion)
        {
        }
    }

    /// <summary>
    /// The license object of one pack of a multi-pack license
    /// </summary>
    public class MultiPackPhysicalLicenseBase : PhysicalLicenseBaseEx
    {
        public MultiPackPhysicalLicenseBase(ILicenseHandler licenseHandler, IPhysicalLicenseCreationInfo createInfo, string installedVersion)
            : base(licenseHandler, createInfo, installedVersion)
        {
        }
    }
}
