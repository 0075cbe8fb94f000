using System.Collections.Generic;
using Agilent.SA.LicenseHandlerInterfaces;
using Agilent.SA.PhysicalLicenseInterfaces;

namespace Agilent.SA.PhysicalLicenses
{
    /// <summary>
    /// Base of the applications' physical license factories: the instrument's model number, which
    /// the license handler sets, and the license objects of the definitions
    /// </summary>
    public abstract class PhysicalLicenseFactoryBase : IPhysicalLicenseFactory
    {
        /// <summary>
        /// The model number of the instrument the licenses are for
        /// </summary>
        public static string ModelNumber { get; set; }

        public abstract IEnumerable<IPhysicalLicenseCreationInfo> LicenseList { get; }

        /// <summary>
        /// A <see cref="MultiPackPhysicalLicenseBase"/> for a multi-pack definition, else a <see cref="PhysicalLicenseBaseEx"/>
        /// </summary>
        public virtual IPhysicalLicense CreatePhysicalLicense(ILicenseHandler licenseHandler, IPhysicalLicenseCreationInfo createInfo,
                                                              IModelPhysicalLicenseFactory modelFactory, string fwVersion, string version)
        {
            if (createInfo is MultiPackPhysicalLicenseCreationInfo)
            {
                return new MultiPackPhysicalLicenseBase(licenseHandler, createInfo, version);
            }
            return new PhysicalLicenseBaseEx(licenseHandler, createInfo, version);
        }
    }
}
