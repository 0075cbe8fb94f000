namespace Agilent.SA.Utility
{
    /// <summary>
    /// IEnumerator class for the levels of possible match
    /// between HWAssembly and fpgaCapability as obtained 
    /// from ACAT file 
    /// </summary>
    internal enum FpgaCapabilitiesMatchEnum
    {
        /// <summary>
        /// No match is found
        /// </summary>
        NoMatch = 0,

        /// <summary>
        /// A match is partially found
        /// </summary>
        PartialMatch = 1,

        /// <summary>
        /// Good but not ideal match is found
        /// </summary>
        FullMatch = 2,

        /// <summary>
        /// Preferred match
        /// </summary>
        ExactMatch = 3
    }

}
