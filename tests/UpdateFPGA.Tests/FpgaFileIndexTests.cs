/*
 * Checks how FpgaFileIndex builds its entries from a folder. It reads them from the first index
 * XML that parses, or from file names when no index parses, and it leaves out and reports entries
 * it cannot use. It also checks how an entry ranks a requested capability set. Assembly builds the
 * HWAssembly that GetEntries looks up by. RecordingStatusReporter collects the reported lines so
 * the messages can be asserted.
 */
using System.Linq;
using Agilent.Physics;
using Agilent.SA.Utility;
using Xunit;

namespace UpdateFPGA.Tests
{
    public class FpgaFileIndexTests
    {
        /// <summary>
        /// There are four entries: a complete one; one whose priority "first" is not a number; one
        /// naming absent.xsvf, which no test writes; and one with no CodeRevision.
        /// </summary>
        private const string IndexXml =
@"<?xml version=""1.0"" encoding=""utf-8""?>
<UpdateFPGA>
  <TargetDevice>
    <HardwareID>0041.01</HardwareID>
    <AssemblyName>Front End Controller</AssemblyName>
    <CodeRevision>01.02.03.04</CodeRevision>
    <CodeFile>fec.xsvf</CodeFile>
    <ProgramPriority>2</ProgramPriority>
    <FpgaCapability>AIO</FpgaCapability>
  </TargetDevice>
  <TargetDevice>
    <HardwareID>0034.03</HardwareID>
    <CodeRevision>02.00.00.07</CodeRevision>
    <CodeFile>dif.bit</CodeFile>
    <ProgramPriority>first</ProgramPriority>
  </TargetDevice>
  <TargetDevice>
    <HardwareID>0029.04</HardwareID>
    <CodeRevision>03.00.00.01</CodeRevision>
    <CodeFile>absent.xsvf</CodeFile>
  </TargetDevice>
  <TargetDevice>
    <HardwareID>0036.01</HardwareID>
    <CodeFile>fec.xsvf</CodeFile>
  </TargetDevice>
</UpdateFPGA>";

        internal static HWAssembly Assembly(string hwId, string description)
        {
            // The lookup key is set by writing the hardware id and description fields directly.
            HWAssembly hwa = new HWAssembly();
            hwa._targetHWIdRev = hwId;
            hwa._targetDescription = description;
            return hwa;
        }

        [Fact]
        public void FolderWithIndexXmlIsIndexedFromTheXmlAndSkipsBadEntries()
        {
            using (TempFolder dir = new TempFolder())
            {
                dir.Write("fec.xsvf", "data");
                dir.Write("dif.bit", "data");
                dir.Write("index.xml", IndexXml);
                // Two files hold the same index, yet the single "Read FPGA index file" line below
                // shows only one is read.
                dir.Write("copy.xml", IndexXml);
                RecordingStatusReporter reporter = new RecordingStatusReporter();

                FpgaFileIndex index = new FpgaFileIndex(dir.Path, reporter);

                // entries are ordered by hardware id; the missing-file and no-revision entries are left out
                Assert.Equal(new[] { "0034.03", "0041.01" }, index.FpgaIndex.Select(e => e.HardwareId));
                // only the first index file that parses is read
                Assert.Single(reporter.Lines, l => l.StartsWith("Read FPGA index file"));
                // a priority that is no number sorts last
                Assert.Equal(int.MaxValue, index.GetEntries(Assembly("0034.03", "Digital IF")).Single().Priority);
                FpgaIndexEntry fec = index.GetEntries(Assembly("0041.01", "Front End Controller")).Single();
                Assert.Equal("Front End Controller", fec.AssemblyName);
                Assert.Equal("01.02.03.04", fec.Revision);
                Assert.Equal(2, fec.Priority);
                Assert.Equal(FpgaCapability.AIO, fec.Capabilities);
                Assert.Equal(System.IO.Path.Combine(dir.Path, "fec.xsvf"), fec.FullFilename);
                Assert.Contains(reporter.Lines, l => l.Contains("absent.xsvf") && l.Contains("missing"));
                Assert.Contains(reporter.Lines, l => l.StartsWith("Invalid FPGA Index entry") && l.Contains("0036.01"));
                // A hardware id with no usable entry gives null, not an empty sequence.
                Assert.Null(index.GetEntries(Assembly("0029.04", "LO Synthesizer")));
            }
        }

        [Fact]
        public void FolderWithoutIndexIsIndexedFromFileNamesAndBadNamesAreLogged()
        {
            using (TempFolder dir = new TempFolder())
            {
                // Names follow prefix_hardwareId_revision.extension. The four-part revisions are
                // accepted, while the LO file's three-part revision 1.2.3 is rejected.
                dir.Write("FEC_0041.01_01.02.03.04.xsvf", "data");
                dir.Write("DIF_0034.03_02.00.00.07.bit", "data");
                dir.Write("LO_0029.04_1.2.3.xsvf", "data");
                // This XML does not parse, so no index is read and the entries come from the file
                // names.
                dir.Write("notes.xml", "<UpdateFPGA>");
                RecordingStatusReporter reporter = new RecordingStatusReporter();

                FpgaFileIndex index = new FpgaFileIndex(dir.Path, reporter);

                Assert.Equal(new[] { "0034.03", "0041.01" }, index.FpgaIndex.Select(e => e.HardwareId));
                FpgaIndexEntry fec = index.FpgaIndex.Single(e => e.HardwareId == "0041.01");
                Assert.Equal("01.02.03.04", fec.Revision);
                Assert.Equal("FEC_0041.01_01.02.03.04.xsvf", fec.Filename);
                // An entry built from a file name has an empty assembly name, not null, and no
                // capability.
                Assert.Equal(string.Empty, fec.AssemblyName);
                Assert.Equal(FpgaCapability.None, fec.Capabilities);
                Assert.Contains(reporter.Lines, l => l.Contains("LO_0029.04_1.2.3.xsvf does not have correct format"));
                // ParseLog is static and may hold lines from earlier tests, so this checks
                // containment only.
                Assert.Contains(FpgaFileIndex.ParseLog, l => l.StartsWith("File LO_0029.04_1.2.3.xsvf does not have correct format"));
            }
        }

        [Fact]
        public void CompareCapabilitiesRanksExactGoodEnoughAndNoMatch()
        {
            // The entry outlives the using block, so these comparisons run after the folder is
            // deleted.
            FpgaIndexEntry aio;
            using (TempFolder dir = new TempFolder())
            {
                dir.Write("fec.xsvf", "data");
                dir.Write("dif.bit", "data");
                dir.Write("index.xml", IndexXml);
                aio = new FpgaFileIndex(dir.Path, new RecordingStatusReporter()).FpgaIndex.Single(e => e.HardwareId == "0041.01");
            }

            // This entry has capability AIO. Asking for exactly AIO gives ExactMatch, asking for
            // None gives FullMatch, and asking only for Open_ODC gives NoMatch. Asking for AIO
            // with Open_ODC gives PartialMatch, because only one of the two requested capabilities
            // is present.
            Assert.Equal(FpgaCapabilitiesMatchEnum.ExactMatch, aio.CompareCapabilities(FpgaCapability.AIO));
            Assert.Equal(FpgaCapabilitiesMatchEnum.FullMatch, aio.CompareCapabilities(FpgaCapability.None));
            Assert.Equal(FpgaCapabilitiesMatchEnum.NoMatch, aio.CompareCapabilities(FpgaCapability.Open_ODC));
            Assert.Equal(FpgaCapabilitiesMatchEnum.PartialMatch, aio.CompareCapabilities(FpgaCapability.AIO | FpgaCapability.Open_ODC));
        }
    }
}
