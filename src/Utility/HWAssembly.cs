using Agilent.SAPhysics;

namespace Agilent.SA.Utility
{
    /// <summary>
    /// Stores hardware assembly info. read from an FPGA data file
    /// </summary>
    internal class HWAssembly
    {
        public Agilent.SAPhysics.AssemblyUpdate.TargetAssembly _targetAssembly;
        public string _targetDescription;   // _TargetHwidAndRev component
        public string _targetHWIdRev;       // _TargetHwidAndRev component
        public string _targetRevision;      // _TargetHwidAndRev component
        public string _targetSpecifier;     // (contains: ANY_VERSION or anded REV>=x & QCOUNT>=y & REVMINOR>=z)
        public string _filename;            // (name of file from which target assemblies data will be read)
        public string _targetRevInFile;     // (rev= from target assembly data section)
        public string _targetSubInstrument; // (subinstrument = from target assembly data section)
        public int _index;                  // The TargetHwidAssemblies index. FPGAs only, otherwise 0
        
        /// <summary>
        /// Text fields start empty rather than null, so ToString and string comparisons work before
        /// a file has been read. The target assembly stays null until one is assigned.
        /// </summary>
        public HWAssembly()
        {
            _targetAssembly = null;
            _targetDescription = string.Empty;
            _targetHWIdRev = string.Empty;
            // Revision defaults to a four-part zero version instead of empty text, so an assembly
            // with no revision read still gives a parseable value that sorts below any real
            // revision.
            _targetRevision = "0.0.0.0";
            _targetSpecifier = string.Empty;
            _filename = string.Empty;
            _targetRevInFile = string.Empty;
            _targetSubInstrument = string.Empty;
            _index = 0;
        }

        /// <summary>
        /// Description, hardware ID, specifier and revision only; the file name, index and
        /// sub-instrument are left out of the text.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} - HWID: {1}, Specifier: {2}, Rev: {3}", _targetDescription, _targetHWIdRev, _targetSpecifier, _targetRevision);
        }
    }
}
