namespace Agilent.SA.LogicalLicenses
{
    /// <summary>
    /// Which FPGA image to load when the licenses conflict; stored as text in the registry
    /// </summary>
    public enum FpgaLoadingChoices
    {
        /// <summary>
        /// No choice made: the caller's default applies
        /// </summary>
        Default = 0,

        /// <summary>
        /// The image requested last time
        /// </summary>
        Last,

        /// <summary>
        /// The AIO image
        /// </summary>
        AIO,

        /// <summary>
        /// The Open_ODC image
        /// </summary>
        Open_ODC
    }
}
