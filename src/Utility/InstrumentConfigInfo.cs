/*
 * A value type that carries the choices for a single FPGA update run as public fields: the
 * hardware option text, three mode flags, the FPGA file index and the desired FPGA capabilities.
 */
using Agilent.Physics;


namespace Agilent.SA.Utility
{
    /// <summary>
    /// Holds the settings of one FPGA update run, similar to FpgaIdInfo.
    /// </summary>
    internal struct InstrumentConfigInfo
    {
        public string HwOption;
        public bool SimulateUpdate;
        public bool QueryOnly;
        public bool ForcedUpdate;
        public FpgaFileIndex FpgaFileIndex;
        public FpgaCapability DesiredFpgaCapabilities;

        /// <summary>
        /// Each field is set from its matching argument in the same order, and nothing is checked;
        /// the default struct value instead leaves HwOption null and every flag false.
        /// </summary>
        public InstrumentConfigInfo(string hwOption, 
                                    bool simulateUpdate, 
                                    bool queryOnly,
                                    bool forcedUpdate,
                                    FpgaFileIndex fpgaFileIndex,
                                    FpgaCapability desiredFpgaCapabilities)
        {
            HwOption = hwOption;
            SimulateUpdate = simulateUpdate;
            QueryOnly = queryOnly;
            ForcedUpdate = forcedUpdate;
            FpgaFileIndex = fpgaFileIndex;
            DesiredFpgaCapabilities = desiredFpgaCapabilities;
        }
    }
}
