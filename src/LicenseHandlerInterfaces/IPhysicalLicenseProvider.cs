using Agilent.SA.LicenseCommonInterfaces;

namespace Agilent.SA.LicenseHandlerInterfaces
{
    /// <summary>
    /// Checkout state of a license at its provider
    /// </summary>
    public enum PhysLicCheckoutState
    {
        /// <summary>
        /// The provider does not know
        /// </summary>
        Unknown,

        /// <summary>
        /// The provider has no such license
        /// </summary>
        NotFound,

        /// <summary>
        /// The license must be checked out before use
        /// </summary>
        CheckOutRequired,

        /// <summary>
        /// The license is used without checkout
        /// </summary>
        CheckOutNotRequired,

        /// <summary>
        /// An uncounted license: there is nothing to check out
        /// </summary>
        noCheckout,

        /// <summary>
        /// A counted license checked out by this instrument
        /// </summary>
        checkedOut,

        /// <summary>
        /// A counted license not checked out by this instrument
        /// </summary>
        notCheckedOut,
    }

    /// <summary>
    /// A source of license authorizations (installed licenses, bundles, service, modules)
    /// </summary>
    public interface IPhysicalLicenseProvider
    {
        /// <summary>
        /// The source's name, such as "Bundle"
        /// </summary>
        string Name { get; }

        bool AllowsCheckout { get; }

        bool IsActiveLicense(PhysicalLicenseKey licenseKey);

        bool TryCheckout(PhysicalLicenseKey licenseKey);

        bool TryCheckin(PhysicalLicenseKey licenseKey);

        PhysLicCheckoutState GetCheckoutState(PhysicalLicenseKey licenseKey);
    }
}
