namespace Agilent.SA.LicenseHandler
{
    /// <summary>
    /// Enumerator to indicate where the license was generated from
    /// </summary>
    internal enum LicenseSourceEnum
    {
        /// <summary>
        /// The license came from a service ID
        /// </summary>
        ALP = 0,

        /// <summary>
        /// The license came from the module
        /// </summary>
        Module = 1,

        /// <summary>
        /// The license is coming from a bundle
        /// </summary>
        Bundle = 2,

        /// <summary>
        /// The license is coming from an instrument service mode
        /// </summary>
        Service = 3,

        /// <summary>
        /// The license is coming from a ACAT file.
        /// </summary>
        /// <remarks>This enumaration is only used in Physics</remarks>
        Physics = 4,
    }
}
