using System;
using System.IO;
using System.Text;
using System.Xml;
using Agilent.Physics;

namespace Agilent.SA.Utility
{
    /// <summary>
    /// Sorted first by hardware ID, then priority (lower value first), then assembly name, then
    /// capability bits. CompareTo(HWAssembly) lets an entry be matched directly against an
    /// installed module.
    /// </summary>
    internal class FpgaIndexEntry : IComparable<FpgaIndexEntry>, IComparable<HWAssembly>
    {
        public FpgaIndexEntry(XmlElement indexElement, string directory)
        {
            // Any missing element, empty element, or element whose first child is not text reads
            // as an empty string, never null, so later CompareTo calls on these strings do not
            // meet null.
            XmlNode fpgaPN = indexElement.SelectSingleNode(@"HardwareID");
            _hwId = GetNodeTextValue(fpgaPN);

            XmlNode assemblyName = indexElement.SelectSingleNode(@"AssemblyName");
            _assemblyName = GetNodeTextValue(assemblyName);

            XmlNode rev = indexElement.SelectSingleNode(@"CodeRevision");
            _revision = GetNodeTextValue(rev);

            XmlNode file = indexElement.SelectSingleNode(@"CodeFile");
            _filename = GetNodeTextValue(file);
            _fullFilename = Path.Combine(directory, _filename);

            XmlNode priority = indexElement.SelectSingleNode(@"ProgramPriority");
            // An absent, empty or unparsable ProgramPriority sorts last, because DefaultPriority
            // is int.MaxValue.
            _priority = FpgaIndexEntry.DefaultPriority;
            if (priority != null)
            {
                string pri = GetNodeTextValue(priority);
                if (string.IsNullOrEmpty(pri) == false)
                {
                    // A failed TryParse writes 0 to _priority, so the default is set again.
                    if (int.TryParse(pri, out _priority) == false)
                    {
                        _priority = FpgaIndexEntry.DefaultPriority;
                    }
                }
            }

            XmlNode apability = indexElement.SelectSingleNode(@"FpgaCapability");
            string cap = GetNodeTextValue(apability);
            // An empty capability element leaves _fpgaCapability at its default of zero. Names are
            // matched ignoring case, and a comma list such as "A, B" parses to the combined flags.
            if ((string.IsNullOrWhiteSpace(cap) == false) && (Enum.TryParse(cap, ignoreCase:true, result:out _fpgaCapability) == false))
            {   // cap is not empty, but can't convert it, so set capability fields equal zero.
                _fpgaCapability = FpgaCapability.None;
            }
        }

        /// <summary>
        /// Used when there is no index entry. It has no assembly name, so it matches any module
        /// with the same hardware ID, sorts last by priority, and has no capabilities.
        /// </summary>
        public FpgaIndexEntry(string directory, string fileName, string hwId, string rev)
        {
            _hwId = hwId;
            _assemblyName = string.Empty;
            _filename = fileName;
            _fullFilename = Path.Combine(directory, fileName);
            _revision = rev;
            _priority = FpgaIndexEntry.DefaultPriority;
            _fpgaCapability = FpgaCapability.None;
        }

        private static string GetNodeTextValue(XmlNode node)
        {
            if (node == null) { return string.Empty; }
            XmlNode textNode = node.FirstChild;
            if (textNode == null) { return string.Empty; }
            if (textNode.NodeType != XmlNodeType.Text) { return string.Empty; }
            // Whitespace-only text counts as empty, so "  " in an element is treated like a
            // missing one.
            if (string.IsNullOrWhiteSpace(textNode.Value)) { return string.Empty; }
            return textNode.Value;
        }

        public string HardwareId
        {
            get { return _hwId; }
        }

        public string Revision
        {
            get { return _revision; }
        }

        public string AssemblyName
        {
            get { return _assemblyName; }
        }

        public string FullFilename
        {
            get { return _fullFilename; }
        }

        public string Filename
        {
            get { return _filename; }
        }

        public int Priority
        {
            get { return _priority; }
        }

        public FpgaCapability Capabilities
        {
            get { return _fpgaCapability; }
        }

        private const int DefaultPriority = int.MaxValue;

        private string _hwId;
        private string _assemblyName;
        private string _revision;
        private string _filename;
        private string _fullFilename;
        private int _priority;
        private FpgaCapability _fpgaCapability;

        public int CompareTo(FpgaIndexEntry other)
        {
            // This is an ordinal culture-sensitive string compare; hardware IDs that differ only
            // in case may not sort apart as expected.
            int report = this.HardwareId.CompareTo(other.HardwareId);
            if (report != 0) { return report; }
            report = _priority.CompareTo(other._priority);
            if (report != 0) { return report; }
            report = this.AssemblyName.CompareTo(other.AssemblyName);
            if (report != 0) { return report; }
            report = _fpgaCapability.CompareTo(other._fpgaCapability);
            return report;
        }

        public int CompareTo(HWAssembly other)
        {
            int report = this.HardwareId.CompareTo(other._targetHWIdRev);
            if (report != 0) { return report; }
            // An entry with no assembly name matches every assembly that has the same hardware ID,
            // so it works as a wildcard for the device.
            if (String.IsNullOrEmpty(this.AssemblyName)) { return report; }
            return this.AssemblyName.CompareTo(other._targetDescription);
        }

        public override string ToString()
        {
            return ToString(Format.Std);
        }

        /// <summary>
        /// Create a displayable string in the given format
        /// </summary>
        /// <remarks>NOTE: if AssemblyName is not available, device and priority are displayed only when forced</remarks>
        /// <seealso cref="Format"/>
        public string ToString(Format format)
        {
            var description = new StringBuilder();
            if (AllOn(Format.HwId, format)) { description.Append("ID=" + this.HardwareId); }
            // Device and priority appear whenever an assembly name exists; the Force flags only
            // add them when it does not.
            if ((!string.IsNullOrEmpty(this.AssemblyName)) || AllOn(Format.ForceDev, format)) { description.AppendFormat(", dev={0}", (string.IsNullOrEmpty(this.AssemblyName)) ? "<n/a>" : this.AssemblyName); }
            if (AllOn(Format.Rev, format)) { description.Append(", rev=" + _revision); }
            // int.MaxValue is shown as "Last" so a default priority is not printed as 2147483647.
            if ((!string.IsNullOrEmpty(this.AssemblyName)) || AllOn(Format.ForcePri, format)) { description.AppendFormat(", pri={0}", (_priority == DefaultPriority) ? "Last" : _priority.ToString()); }
            if ((_fpgaCapability != FpgaCapability.None) || AllOn(Format.ForceCapabilities, format)) { description.AppendFormat(", cap={0}", _fpgaCapability); }
            // FullFile wins over File, so the file name is never printed twice.
            if (AllOn(Format.File, format) && !AllOn(Format.FullFile, format)) { description.Append(", file=" + _filename); }
            if (AllOn(Format.FullFile, format)) { description.Append(", file='" + _fullFilename + "'"); }
            return description.ToString();
        }

        /// <summary>
        /// True iff any bit set in the <paramref name="mask"/> is also set in the <paramref name="value"/>
        /// </summary>
        /// <remarks>For Formats, <paramref name="mask"/> is the desired value for FormatOption flags</remarks>
        public static bool AnyOn(Format mask, Format value)
        {
            return ((mask & value) != 0);
        }

        /// <summary>
        /// True iff all bits set in the <paramref name="mask"/> are also set in the <paramref name="value"/>
        /// </summary>
        /// <remarks>For Formats, <paramref name="mask"/> is the desired value for FormatOption flags</remarks>
        public static bool AllOn(Format mask, Format value)
        {
            // A None mask is always "all on", so AllOn(Format.None, x) is true for any x.
            return ((mask & value) == mask);
        }

        /// <inheritdoc cref="AnyOn(Format,Format)"/>
        public static bool AnyOn(FpgaCapability mask, FpgaCapability value)
        {
            // A None mask counts as "any on", so a request for no capabilities partly matches
            // every FPGA.
            if (mask == FpgaCapability.None) { return true; }
            return ((mask & value) != 0);
        }

        /// <inheritdoc cref="AllOn(Format,Format)"/>
        public static bool AllOn(FpgaCapability mask, FpgaCapability value)
        {
            return ((mask & value) == mask);
        }

        public static string EnumDescription(FpgaCapabilitiesMatchEnum value)
        {
            switch (value)
            {
                case FpgaCapabilitiesMatchEnum.ExactMatch: return "Exact";
                case FpgaCapabilitiesMatchEnum.FullMatch: return "Full";
                case FpgaCapabilitiesMatchEnum.NoMatch: return "None";
                case FpgaCapabilitiesMatchEnum.PartialMatch: return "Partial";
            }
            return value.ToString(); // default
        }

        /// <summary>
        /// Determine how well the FPGA capabilities match the desired capabilities
        /// </summary>
        public static FpgaCapabilitiesMatchEnum CapabilitiesMatch(FpgaCapability desired, FpgaCapability fpga)
        {
            // Checks go from strongest to weakest. With desired None and an FPGA with bits set,
            // AllOn gives FullMatch. With desired A|B and FPGA A, the result is PartialMatch.
            if (desired == fpga) { return FpgaCapabilitiesMatchEnum.ExactMatch; }
            if (FpgaIndexEntry.AllOn(desired, fpga)) { return FpgaCapabilitiesMatchEnum.FullMatch; }
            if (FpgaIndexEntry.AnyOn(desired, fpga)) { return FpgaCapabilitiesMatchEnum.PartialMatch; }
            return FpgaCapabilitiesMatchEnum.NoMatch;
        }

        /// <inheritdoc cref="CapabilitiesMatch(FpgaCapability,FpgaCapability)"/>
        public FpgaCapabilitiesMatchEnum CompareCapabilities(FpgaCapability desired)
        {
            return CapabilitiesMatch(desired, _fpgaCapability);
        }

        /// <summary>
        /// Byte flags for FormatOption (work like '|' of or '&amp;' and)
        /// </summary>
        [Flags]
        public enum Format : int
        {
            /// <summary>Nothing. Do not output anything</summary>
            None = 0x00,
            /// <summary>Hardware ID</summary>
            HwId = 0x01,
            /// <summary>Device name. If not available, still output but put "&lt;n/a&gt;"</summary>
            ForceDev = 0x02,
            /// <summary>Priority. If not available, still output but put "Last"</summary>
            ForcePri = 0x04,
            /// <summary>Revision</summary>
            Rev = 0x08,
            /// <summary>FPGA file. Only filename, if available</summary>
            File = 0x010,
            /// <summary>FPGA filename, with full path, if available</summary>
            FullFile = 0x020,
            /// <summary>Capabilities. If not available, still output but put "None"</summary>
            ForceCapabilities = 0x40,
            /// <summary>Standard display: ID, Rev</summary>
            Std = HwId | Rev,
            /// <summary>Standard display with Filename notes: ID, Rev, File</summary>
            StdFile = HwId | Rev | File,
            /// <summary>Standard display with all notes, even if unavailable: ID, Dev, Rev, Pri, Cap, File</summary>
            StdFileForce = StdFile | ForceDev | ForcePri | ForceCapabilities,
            /// <summary>Standard display, always show capabilities: ID, Rev, Cap</summary>
            StdForce = Std | ForceCapabilities,
            /// <summary>Standard with full Path: ID, Rev, Full-File</summary>
            StdFull = Std | FullFile,
            /// <summary>Everything in standard order: ID, Dev, Rev, Pri, Cap, File, Full-File</summary>
            All = 255   // our enum fits in a byte;  no need to expand to "int"
        };
    };
}
