namespace Agilent.SA.LicenseHandler
{
    /// <summary>
    /// Enumerator to indicate the level of validation that a license file is at.
    /// </summary>
    internal enum InstalledLicenseValidationEnum
    {
        /// <summary>
        /// The license validity has not been determined
        /// </summary>
        Uninitialized = 0,

        /// <summary>
        /// The license is valid.
        /// </summary>
        Valid = 1,

        /// <summary>
        /// The license is invalid
        /// </summary>
        Invalid = 2,

    }
}
