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
        ValidityUnknown = 0,

        /// <summary>
        /// Not validated yet: the validity has not been determined (same state as ValidityUnknown)
        /// </summary>
        Uninitialized = ValidityUnknown,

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
