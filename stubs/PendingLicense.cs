// Temporary: stands in for the licence handler and logical licences until they are in the build;
// removed then. Its licence handler cannot be created, which Update reports before going on
// without licence information.
using System;

namespace Agilent.SA.LicenseHandlerInterfaces
{
    public interface ILicenseHandler
    {
    }
}

namespace Agilent.SA.LicenseHandler
{
    using Agilent.SA.LicenseHandlerInterfaces;

    public class LicenseHandler : ILicenseHandler, IDisposable
    {
        public LicenseHandler()
        {
            throw new NotSupportedException("The licence handler is not in the build yet");
        }

        public void InitializeHardwareLicenses()
        {
        }

        public string GetHardwareOptionList(bool hardwareOnly)
        {
            return string.Empty;
        }

        public void Dispose()
        {
        }
    }
}

namespace Agilent.SA.LogicalLicenses
{
    public class FpgaCapabilities
    {
        public bool FpgaLicenseConflict { get; }
        public bool FpgaTdsLicensed { get; }
        public bool FpgaSweepLicensed { get; }
    }

    public static class LicenseUtil
    {
        public static object GetLicenseInfo(string feature)
        {
            return null;
        }
    }

    public enum FpgaLoadingChoices
    {
        Default,
        Last,
        AIO,
        Open_ODC,
    }
}
