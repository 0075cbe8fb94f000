namespace Agilent.SA.PhysicalLicenseInterfaces
{
    /// <summary>
    /// State of a physical license on this instrument
    /// </summary>
    public enum PhysicalLicenseState
    {
        /// <summary>
        /// No license is installed for the feature
        /// </summary>
        NotInstalled,

        /// <summary>
        /// A license is installed
        /// </summary>
        Installed,

        /// <summary>
        /// An installed license that must be checked out before use, and is not
        /// </summary>
        NotCheckedOut,

        /// <summary>
        /// The license is checked out by this instrument
        /// </summary>
        CheckedOut,

        /// <summary>
        /// The license is owned by this instrument and needs no checkout
        /// </summary>
        Owned,

        /// <summary>
        /// The license is in force
        /// </summary>
        Enabled,

        /// <summary>
        /// The license has expired
        /// </summary>
        Expired,

        /// <summary>
        /// The authority that enabled the license was removed
        /// </summary>
        Empty
    }

    /// <summary>
    /// Tests on <see cref="PhysicalLicenseState"/>
    /// </summary>
    public static class PhysicalLicenseStateExtensions
    {
        /// <summary>
        /// True for the states in which the license may be used: installed, checked out, owned or enabled
        /// </summary>
        public static bool IsActive(this PhysicalLicenseState state)
        {
            return state == PhysicalLicenseState.Installed || state == PhysicalLicenseState.CheckedOut
                || state == PhysicalLicenseState.Owned || state == PhysicalLicenseState.Enabled;
        }
    }
}
