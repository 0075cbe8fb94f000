using System;
using System.Text.RegularExpressions;

namespace Agilent.SA.LicenseCommonInterfaces
{
    /// <summary>
    /// A firmware level such as "A.19.50": a release letter, a major and a minor number
    /// </summary>
    public class FirmwareVersionIdentifier : IComparable<FirmwareVersionIdentifier>
    {
        private static readonly Regex _format = new Regex(@"^([A-Z])\.(\d{1,2})\.(\d{1,2})$");

        private readonly string _version;

        public FirmwareVersionIdentifier(string version)
            : this(version, null, null)
        {
        }

        /// <summary>
        /// The level of version; when it is not a valid level, reportInvalid (if any) is told and
        /// defaultVersion is used, or, without a valid default, an ArgumentException is thrown.
        /// </summary>
        public FirmwareVersionIdentifier(string version, string defaultVersion, Action<string> reportInvalid)
        {
            if (!IsValid(version))
            {
                string message = "Invalid firmware version '" + version + "'";
                if (reportInvalid != null)
                {
                    reportInvalid(message);
                }
                if (!IsValid(defaultVersion))
                {
                    throw new ArgumentException(message, "version");
                }
                version = defaultVersion;
            }
            _version = version;
        }

        public static bool IsValid(string version)
        {
            return version != null && _format.IsMatch(version);
        }

        /// <summary>
        /// Orders by release letter, then major, then minor number: below zero when this level is older
        /// </summary>
        public int CompareTo(FirmwareVersionIdentifier other)
        {
            if (other == null)
            {
                return 1;
            }

            Match mine = _format.Match(_version);
            Match theirs = _format.Match(other._version);
            int result = string.CompareOrdinal(mine.Groups[1].Value, theirs.Groups[1].Value);
            for (int group = 2; result == 0 && group <= 3; group++)
            {
                result = int.Parse(mine.Groups[group].Value).CompareTo(int.Parse(theirs.Groups[group].Value));
            }
            return result;
        }

        public override string ToString()
        {
            return _version;
        }
    }
}
