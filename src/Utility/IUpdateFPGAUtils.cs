using System;
using System.Collections.Generic;

using Agilent.Physics;


namespace Agilent.SA.Utility
{
    /// <summary>
    /// Provides interfaces to utility methods and status
    /// reporters commonly used by bitfile update programs
    /// </summary>
    internal interface IUpdateFPGAUtils : IStatusReporter
    {
        /// <summary>
        ///  API to update FPGAs that support AMB
        /// </summary>
        /// <param name="fpgaFileIndex">File Index reference</param>
        /// <param name="hwAssemblies">Assembly list for an instrument</param>
        /// <param name="fpgaAssemblyEntryList">FPGA list</param>
        /// <param name="desiredFpgaCapabilities">List of required (AMB) capabilities</param>
        /// <returns>Status as to how many FPGAs were updated</returns>
        int MatchAssemblyToFpgaBitFile(FpgaFileIndex fpgaFileIndex,
                                       List<HWAssembly> hwAssemblies,
                                       FpgaAssemblyEntryList fpgaAssemblyEntryList,
                                       FpgaCapability desiredFpgaCapabilities);


    }
}
