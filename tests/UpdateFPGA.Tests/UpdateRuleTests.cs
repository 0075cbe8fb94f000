/*
 * Tests how Update picks FPGA bit files and reboot messages, using an Update built in a temp
 * folder against a copy of the sample configuration. The constructor changes into the folder,
 * replaces the process-wide xSAConfiguration and only then builds the Update. Dispose undoes those
 * steps in reverse order. WriteFrontEndIndex writes the index and code files that the capability
 * test reads. The reboot test sets Update's private platform and the shared static stats by
 * reflection before calling GetRebootMsg.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Agilent.Physics;
using Agilent.Sa.SystemBase;
using Agilent.SA.Utility;
using Keysight.SA.InstConfInterfaces;
using Xunit;

namespace UpdateFPGA.Tests
{
    /// <summary>
    /// Rules the update jobs rest on, asked of an Update made as Main makes it (its log in a temp folder)
    /// </summary>
    public class UpdateRuleTests : IDisposable
    {
        private readonly TempFolder _dir = new TempFolder();
        /// <summary>
        /// Field initializers run before the constructor body, so this still holds the directory
        /// from before the move into the temp folder.
        /// </summary>
        private readonly string _savedDirectory = Directory.GetCurrentDirectory();
        private readonly Update _update;

        public UpdateRuleTests()
        {
            Directory.SetCurrentDirectory(_dir.Path);
            // The configuration is static, so an instance left by an earlier test is cleared
            // before this one is created.
            xSAConfiguration.Reset();
            xSAConfiguration.CreateInstance("N/A", ConfigurationTests.CopyOfSampleConfig(_dir), true);
            _update = new Update();
        }

        public void Dispose()
        {
            _update.Dispose();
            xSAConfiguration.Reset();
            // The directory is restored before the folder is deleted, since Windows cannot remove
            // a folder that is a process's current directory.
            Directory.SetCurrentDirectory(_savedDirectory);
            _dir.Dispose();
        }

        /// <summary>
        /// An index XML of Front End Controller entries { file, capability, revision }, and their files
        /// </summary>
        internal static void WriteFrontEndIndex(TempFolder dir, params string[][] entries)
        {
            string devices = string.Empty;
            foreach (string[] entry in entries)
            {
                // Each entry's code file holds "rev=" plus its revision, and an empty capability
                // string gives an empty FpgaCapability element.
                dir.Write(entry[0], "rev=" + entry[2]);
                devices += "<TargetDevice><HardwareID>0041.01</HardwareID><AssemblyName>Front End Controller</AssemblyName><CodeRevision>" + entry[2] +
                           "</CodeRevision><CodeFile>" + entry[0] + "</CodeFile><FpgaCapability>" + entry[1] + "</FpgaCapability></TargetDevice>";
            }
            dir.Write("index.xml", "<UpdateFPGA>" + devices + "</UpdateFPGA>");
        }

        [Theory]
        [InlineData(FpgaCapability.None, "plain.xsvf")]                           // the first exact match ends the search
        [InlineData(FpgaCapability.Open_ODC, "odc.xsvf")]                        // a later, better match replaces the first
        [InlineData(FpgaCapability.AIO | FpgaCapability.Open_ODC, "aio.xsvf")]  // of equal matches the earlier stays
        public void EachAssemblyGetsTheFileWithTheBestCapabilityMatch(FpgaCapability desired, string chosen)
        {
            // Entry order decides the cases. With None, plain comes first and matches exactly.
            // With Open_ODC, odc replaces the earlier choice. With AIO|Open_ODC, aio and odc match
            // equally and aio, being first, stays.
            WriteFrontEndIndex(_dir, new[] { "plain.xsvf", "", "1.2.3.4" }, new[] { "aio.xsvf", "AIO", "1.2.3.4" }, new[] { "odc.xsvf", "Open_ODC", "1.2.3.4" });
            FpgaFileIndex index = new FpgaFileIndex(_dir.Path, _update);
            HWAssembly fec = FpgaFileIndexTests.Assembly("0041.01", "Front End Controller");
            HWAssembly lo = FpgaFileIndexTests.Assembly("0029.04", "LO Synthesizer");
            FpgaAssemblyEntryList list = new FpgaAssemblyEntryList(_update);

            // The LO Synthesizer's 0029.04 has no index entry, so its filename stays empty and
            // only the controller reaches the list.
            int result = ((IUpdateFPGAUtils)_update).MatchAssemblyToFpgaBitFile(index, new List<HWAssembly> { fec, lo }, list, desired);

            Assert.Equal(0, result);
            Assert.Equal(Path.Combine(_dir.Path, chosen), fec._filename);
            Assert.Equal("1.2.3.4", fec._targetRevInFile);
            Assert.Equal(string.Empty, lo._filename);
            Assert.Single(list.FpgaAssemblyEntryIndex);
        }

        [Theory]
        [InlineData(PhysicsImplementationEnum.PXA, 1, 1, "StringDoNotReboot")]
        [InlineData(PhysicsImplementationEnum.PXA, 1, 0, "StringShutdownRequired")]
        [InlineData(PhysicsImplementationEnum.PhysicsServer, 1, 0, "StringRebootRequired")]
        [InlineData(PhysicsImplementationEnum.PXA, 0, 0, "StringNoRebootRequired")]
        public void TheRebootMessageIsChosenByFailureThenPlatformThenUpdate(PhysicsImplementationEnum platform, int updated, int failed, string message)
        {
            // m_statsData is static and shared, so it is replaced to keep counts from other tests
            // out of this case.
            typeof(Update).GetField("_physicsImpl", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(_update, platform);
            SubInstrumentUpdate.m_statsData = new UpdateFpgaStatsData();
            SubInstrumentUpdate.m_statsData._updatedCount = updated;
            SubInstrumentUpdate.m_statsData._failedCount = failed;

            object rebootMsg = typeof(Update).GetMethod("GetRebootMsg", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_update, null);

            Assert.Equal(typeof(UpdateCustomerText).GetProperty(message, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null), rebootMsg);
        }
    }
}
