using System;
using System.Text.RegularExpressions;

namespace Agilent.SA.LicenseCommonInterfaces
{
    /// <summary>
    /// A firmware level such as "A.19.50": a release letter, a major and a minor number
    /// </summary>
    public class FirmwareVersionIdentifier
    {
        private static readonly Regex _format = new Regex(@"^([A-Z])\.(\d{1,2})\.(\d{1,2})$");

        private readonly string _version;

        public FirmwareVersionIdentifier(string version)
        {
            if (!IsValid(version))
            {
                throw new ArgumentException("Invalid firmware version '" + version + "'", "version");
            }
            _version = version;
        }

        public static bool IsValid(string version)
        {
            return version != null && _format.IsMatch(version);
        }

        public override string ToString()
        {
            return _version;
        }
    }
}
