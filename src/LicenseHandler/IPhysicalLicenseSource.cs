using Agilent.SA.LicenseHandlerInterfaces;



namespace Agilent.SA.LicenseHandler
{
    /// <summary>
    /// interface that defines a physical license source or provider
    /// </summary>
    internal interface IPhysicalLicenseSource : IPhysicalLicenseProvider
    {
        /// <summary>
        /// Gets which type of provider this is
        /// </summary>
        /// <value>The source of the physical license.</value>
        LicenseSourceEnum ProviderSource { get; }
    }
}
