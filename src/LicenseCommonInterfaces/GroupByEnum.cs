using System;

namespace Agilent.SA.LicenseCommonInterfaces
{
    /// <summary>
    /// Flags naming the ways a license can belong to a group of licenses
    /// </summary>
    [Flags]
    public enum GroupByEnum
    {
        /// <summary>
        /// No group
        /// </summary>
        None = 0,

        /// <summary>
        /// The master list of all licenses
        /// </summary>
        Master = 0x001,

        /// <summary>
        /// The base id of the license's naming template
        /// </summary>
        BaseId = 0x002,

        /// <summary>
        /// The feature name
        /// </summary>
        Feature = 0x004,

        /// <summary>
        /// The license group id of the license's naming template
        /// </summary>
        LicenseGroup = 0x008,

        /// <summary>
        /// The text of the feature before its first '-'
        /// </summary>
        StemId = 0x010,

        /// <summary>
        /// Features starting with the group id
        /// </summary>
        FeatureStartsWith = 0x020,

        /// <summary>
        /// The feature and version, "FEATURE:VERSION"
        /// </summary>
        Key = 0x040,

        /// <summary>
        /// The model name built from the naming template (prefix, base id, generation)
        /// </summary>
        ModelName = 0x080,

        /// <summary>
        /// The base id the license belongs to (the same flag as <see cref="BaseId"/>)
        /// </summary>
        LicenseGroupId = BaseId,

        /// <summary>
        /// The license group the license belongs to (the same flag as <see cref="LicenseGroup"/>)
        /// </summary>
        LicenseID = LicenseGroup,

        /// <summary>
        /// Features starting with the group id (the same flag as <see cref="FeatureStartsWith"/>)
        /// </summary>
        Prefix = FeatureStartsWith,

        /// <summary>
        /// Every way a license id can name a group of licenses
        /// </summary>
        Any = LicenseGroupId | Feature | Key | LicenseID | ModelName | Prefix,

        /// <summary>
        /// Every group
        /// </summary>
        All = Master | BaseId | Feature | LicenseGroup | StemId | FeatureStartsWith | Key | ModelName,
    }

    /// <summary>
    /// Flag tests on <see cref="GroupByEnum"/>
    /// </summary>
    public static class GroupByEnumExtensions
    {
        /// <summary>
        /// True when every flag of group is set in value
        /// </summary>
        public static bool IsSet(this GroupByEnum value, GroupByEnum group)
        {
            return group != GroupByEnum.None && (value & group) == group;
        }

        /// <summary>
        /// True when any flag of groups is set in value
        /// </summary>
        public static bool AreAnySet(this GroupByEnum value, GroupByEnum groups)
        {
            return (value & groups) != GroupByEnum.None;
        }

        /// <summary>
        /// The number of flags set
        /// </summary>
        public static int CountValues(this GroupByEnum value)
        {
            int count = 0;
            for (int bits = (int)value; bits != 0; bits &= bits - 1)
            {
                count++;
            }
            return count;
        }
    }
}
