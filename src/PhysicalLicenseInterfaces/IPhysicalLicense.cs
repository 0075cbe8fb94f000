using System.Collections.Generic;
using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.LicenseHandlerInterfaces;

namespace Agilent.SA.PhysicalLicenseInterfaces
{
    /// <summary>
    /// Identity of a license: its key, feature, version and naming template
    /// </summary>
    public interface IPhysicalLicenseId
    {
        PhysicalLicenseKey Key { get; }
        string Feature { get; }
        string Version { get; }
        IPhysLicFeatureTemplateData TemplateData { get; }
    }

    /// <summary>
    /// What every license record reports about itself
    /// </summary>
    public interface IPhysicalLicBaseInfo
    {
        /// <summary>
        /// One line of text on the license and its state, for reports
        /// </summary>
        string StateSummary { get; }
    }

    /// <summary>
    /// The state of a physical license, as its users may read it
    /// </summary>
    public interface IPhysicalLicenseInfo : IPhysicalLicenseId, IPhysicalLicBaseInfo
    {
        PhysicalLicenseState State { get; }

        /// <summary>
        /// The text that authorizes the license: a signature, or what enabled it
        /// </summary>
        string LicenseKey { get; }
    }

    /// <summary>
    /// The definition of a physical license, before any license object exists
    /// </summary>
    public interface IPhysicalLicenseCreationInfo : IPhysicalLicBaseInfo
    {
        PhysicalLicenseKey Key { get; }
        string Feature { get; }

        /// <summary>
        /// The version, or "*" for a definition that stands for every installed version
        /// </summary>
        string Version { get; }
        string Description { get; }

        /// <summary>
        /// True for a bundle, a license that enables other licenses
        /// </summary>
        bool IsLicenseBundle { get; }

        /// <summary>
        /// Takes the parts of other's definition that this one lacks; true when anything changed
        /// </summary>
        bool MergeDefinition(IPhysicalLicenseCreationInfo other);
    }

    /// <summary>
    /// A physical license object: its state, which the license handler keeps, and its change event
    /// </summary>
    public interface IPhysicalLicense : IPhysicalLicenseInfo
    {
        /// <summary>
        /// The public key token of the assembly that defines the license
        /// </summary>
        string PublicKeyToken { get; set; }

        bool IsLicenseBundle { get; }

        /// <summary>
        /// True for a bundle named by an instrument model, which enables that model's options
        /// </summary>
        bool IsModelBasedBundle { get; }

        /// <summary>
        /// The licenses a bundle enables, in increasing versions; null for other licenses
        /// </summary>
        IEnumerable<PhysicalLicenseBundleEntryInfo> BundledLicenses { get; }

        /// <summary>
        /// The hardware options among the bundled licenses; null for other licenses
        /// </summary>
        IEnumerable<PhysicalLicenseBundleEntryInfo> BundledHwLicenses { get; }

        new PhysicalLicenseState State { get; set; }
        new string LicenseKey { get; set; }
        string ExpirationDate { get; set; }

        /// <summary>
        /// True when the state is one in which the license may be used
        /// </summary>
        bool IsActiveState { get; }

        /// <summary>
        /// Raised by <see cref="Notify"/>
        /// </summary>
        event PhysicalLicenseChangeEventDelegate Changed;

        /// <summary>
        /// Tells the subscribers what happened to the license
        /// </summary>
        void Notify(PhysicalLicenseEventType eventType);

        /// <summary>
        /// Asks the license handler whether the license is authorized and sets the state to match
        /// </summary>
        void Validate();

        /// <summary>
        /// True when the license is authorized as last set or validated
        /// </summary>
        bool IsValid();

        /// <summary>
        /// Takes the parts of other's definition that this one lacks; true when anything changed
        /// </summary>
        bool MergeDefinition(IPhysicalLicense other);
    }

    /// <summary>
    /// Defines the physical licenses of an application and creates their license objects
    /// </summary>
    public interface IPhysicalLicenseFactory
    {
        IEnumerable<IPhysicalLicenseCreationInfo> LicenseList { get; }

        /// <summary>
        /// The license object for the definition at the given (installed) version
        /// </summary>
        IPhysicalLicense CreatePhysicalLicense(ILicenseHandler licenseHandler, IPhysicalLicenseCreationInfo createInfo,
                                               IModelPhysicalLicenseFactory modelFactory, string fwVersion, string version);
    }

    /// <summary>
    /// The factory of the instrument model, which decides which licenses the model reports
    /// </summary>
    public interface IModelPhysicalLicenseFactory : IPhysicalLicenseFactory
    {
        /// <summary>
        /// True when the feature is reported on this model at this firmware level
        /// </summary>
        bool PassesLicenseFilter(string fwVersion, string feature, bool verbose);

        /// <summary>
        /// Licenses only manufacturing can install; any of them proves the model number
        /// </summary>
        string[] ValidatingLicenses { get; }
    }
}
