using System;
using System.Globalization;

namespace Agilent.SA.LicenseCommonInterfaces
{
    /// <summary>
    /// Identifies a physical license by feature and version. The version "*" (or none) matches any
    /// version of the feature. Keys sort by feature (ordinal, case-sensitive), then the any-version
    /// key first, then by ascending version, so the last key of a feature is its latest version.
    /// </summary>
    public class PhysicalLicenseKey : IComparable<PhysicalLicenseKey>, IEquatable<PhysicalLicenseKey>
    {
        #region Fields + Properties

        /// <summary>
        /// The version text that matches any version
        /// </summary>
        public const string AnyVersion = "*";

        private static readonly char[] FeatureVersionDelimiters = { ':', ',' };

        private readonly string _feature;
        private readonly string _versionText;

        /// <summary>
        /// The feature name
        /// </summary>
        public string Feature
        {
            get { return _feature; }
        }

        /// <summary>
        /// The version as written, "*" when any version matches
        /// </summary>
        public string VersionText
        {
            get { return _versionText; }
        }

        /// <summary>
        /// The version as a number, for comparing versions; 0 for any version
        /// </summary>
        public double Version
        {
            get { return PhysicalLicenseVersion.VersionStringToDouble(_versionText); }
        }

        /// <summary>
        /// True when the key stands for every version of its feature
        /// </summary>
        public bool MatchAnyVersion
        {
            get { return _versionText == AnyVersion; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// A key for the feature and version; a blank version or "*" matches any version
        /// </summary>
        public PhysicalLicenseKey(string feature, string version)
        {
            _feature = feature == null ? string.Empty : feature.Trim();
            _versionText = string.IsNullOrWhiteSpace(version) ? AnyVersion : version.Trim();
        }

        /// <summary>
        /// A key from "FEATURE:VERSION" text (',' also separates); a bare feature matches any version
        /// </summary>
        public PhysicalLicenseKey(string featureVersion)
            : this(featureVersion, true)
        {
        }

        /// <summary>
        /// With parseVersion, the text is "FEATURE:VERSION" as for <see cref="PhysicalLicenseKey(string)"/>;
        /// without it, the text is a feature name and the key matches any of its versions.
        /// </summary>
        public PhysicalLicenseKey(string text, bool parseVersion)
            : this(parseVersion ? Part(text, 0) : text, parseVersion ? Part(text, 1) : AnyVersion)
        {
        }

        /// <summary>
        /// A copy of the key
        /// </summary>
        public PhysicalLicenseKey(PhysicalLicenseKey other)
            : this(other.Feature, other.VersionText)
        {
        }

        private static string Part(string text, int index)
        {
            string[] parts = (text ?? string.Empty).Split(FeatureVersionDelimiters, 2);
            return index < parts.Length ? parts[index] : null;
        }

        #endregion

        #region Comparison

        public int CompareTo(PhysicalLicenseKey other)
        {
            if (other == null)
            {
                return 1;
            }

            int result = string.CompareOrdinal(_feature, other._feature);
            if (result == 0)
            {
                result = other.MatchAnyVersion.CompareTo(MatchAnyVersion);
            }
            if (result == 0)
            {
                result = Version.CompareTo(other.Version);
            }
            if (result == 0)
            {
                result = string.CompareOrdinal(_versionText, other._versionText);
            }
            return result;
        }

        public bool Equals(PhysicalLicenseKey other)
        {
            return other != null && _feature == other._feature && _versionText == other._versionText;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as PhysicalLicenseKey);
        }

        public override int GetHashCode()
        {
            return _feature.GetHashCode() ^ (31 * _versionText.GetHashCode());
        }

        /// <summary>
        /// "FEATURE:VERSION", the form the constructor from text reads
        /// </summary>
        public override string ToString()
        {
            return _feature + ":" + _versionText;
        }

        #endregion
    }

    /// <summary>
    /// Conversions of license version text. A version is a decimal number such as "1.000", or a
    /// date written as YYYYMM.DD, as support-subscription licenses use.
    /// </summary>
    public static class PhysicalLicenseVersion
    {
        /// <summary>
        /// The date of a version that is not a date
        /// </summary>
        public static readonly DateTime DefaultVersionDate = DateTime.MinValue;

        /// <summary>
        /// The version as a number; 0 when the text is not a number (such as "*")
        /// </summary>
        public static double VersionStringToDouble(string version)
        {
            double value;
            return double.TryParse(version, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0.0;
        }

        /// <summary>
        /// The date a YYYYMM.DD version stands for, or <see cref="DefaultVersionDate"/> for any other version
        /// </summary>
        public static DateTime VersionDoubleToDate(double version)
        {
            int yearMonth = (int)Math.Floor(version);
            int year = yearMonth / 100;
            int month = yearMonth % 100;
            int day = (int)Math.Round((version - yearMonth) * 100);
            if (year < 1900 || year > 9999 || month < 1 || month > 12)
            {
                return DefaultVersionDate;
            }
            day = Math.Max(1, Math.Min(day, DateTime.DaysInMonth(year, month)));
            return new DateTime(year, month, day);
        }
    }
}
