using Agilent.SA.InstInterfaces;
using Agilent.SA.LicenseHandlerInterfaces;
using Agilent.SA.LogicalLicenseInterfaces;

namespace Agilent.SA.LogicalLicenses
{
    /// <summary>
    /// Logical license look-ups through the license handler registered with the service provider
    /// </summary>
    public static class LicenseUtil
    {
        /// <summary>
        /// The logical license of the feature; null when it or the handler is not there
        /// </summary>
        public static ILogicalLicenseInfo GetLicenseInfo(string feature)
        {
            ILicenseHandler handler = InstrumentServiceProvider.GetService<ILicenseHandler>();
            return handler == null ? null : handler.GetLicenseInfo(feature);
        }
    }
}
