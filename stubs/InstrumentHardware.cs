// Stand-in for the instrument hardware ("Physics"): the FPGA capability flags and the assembly
// update model. It answers from a simulated-instrument file instead of a device.
using System;

namespace Agilent.Physics
{
    /// <summary>
    /// Capabilities an FPGA image offers; AIO and Open_ODC are separate bits.
    /// </summary>
    [Flags]
    public enum FpgaCapability
    {
        None = 0,
        Unknown = 0,
        AIO = 0x01,
        Open_ODC = 0x02,
    }
}

namespace Agilent.SAPhysics.AssemblyUpdate
{
    /// <summary>
    /// One FPGA assembly of the instrument, as a Query reports it and an Update addresses it
    /// </summary>
    public class TargetAssembly
    {
        public object TargetHw { get; set; }
        public string UpdateFormat { get; set; }
        public string TargetDescription { get; set; }
        public string TargetHardwareIdRev { get; set; }
        public string TargetRevision { get; set; }
        public string TargetSpecifier { get; set; }
    }
}
