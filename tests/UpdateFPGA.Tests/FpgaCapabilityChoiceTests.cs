/*
 * Checks how UpdateFPGA chooses which FPGA capability image to load. One test runs the updater end
 * to end against a front-end index that offers one image per capability. A theory drives the
 * private steps of Update by reflection, in the order create licence handler, install diagnostic
 * licences, choose capability, close handler, and then reads the private m_configInfo field. The
 * licence definitions come from FpgaOptionLicenceFactory, which the edited configuration names.
 * Each test runs in its own temp folder with the licence path pointed into it. Dispose undoes the
 * setup and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Agilent.Physics;
using Agilent.Sa.SystemBase;
using Agilent.SA.InstInterfaces;
using Agilent.SA.LicenseHandlerInterfaces;
using Agilent.SA.PhysicalLicenseInterfaces;
using Agilent.SA.PhysicalLicenses;
using Agilent.SA.Utility;
using Xsa.InstConfiguration;
using Xunit;

namespace UpdateFPGA.Tests
{
    /// <summary>
    /// The application's definitions of the licences the FPGA capabilities follow; none is installed.
    /// </summary>
    public class FpgaOptionLicenceFactory : PhysicalLicenseFactoryBase
    {
        public override IEnumerable<IPhysicalLicenseCreationInfo> LicenseList
        {
            get
            {
                // A "*" version matches any version of the feature. The theory installs one, both
                // or neither of these features, and that choice drives the capability decision.
                return new[]
                {
                    new PhysicalLicenseCreationInfo("N9030B-TDS", "*", "Time domain scan"),
                    new PhysicalLicenseCreationInfo("N9030B-FS1", "*", "Fast sweep"),
                };
            }
        }
    }

    /// <summary>
    /// How UpdateFPGA picks the FPGA capability to load from the FpgaCapabilities logical licence
    /// and the registry preference
    /// </summary>
    public class FpgaCapabilityChoiceTests : IDisposable
    {
        private readonly TempFolder _dir = new TempFolder();
        /// <summary>
        /// This is captured in a field initialiser, which runs before the constructor changes the
        /// directory, so Dispose can restore the directory it had.
        /// </summary>
        private readonly string _savedDirectory = Directory.GetCurrentDirectory();

        public FpgaCapabilityChoiceTests()
        {
            // Working inside the temp folder means anything written to relative paths is deleted
            // with it.
            Directory.SetCurrentDirectory(_dir.Path);
            xSAConfiguration.Reset();
            InstrumentServiceProvider.Clear();
            // The licence path is pointed at a subfolder that Dispose deletes, so licences
            // installed by one theory row do not carry over to the next.
            Environment.SetEnvironmentVariable("UPDATEFPGA_LICENSE_PATH", Path.Combine(_dir.Path, "licenses"));
        }

        public void Dispose()
        {
            InstrumentServiceProvider.Clear();
            Environment.SetEnvironmentVariable("UPDATEFPGA_LICENSE_PATH", null);
            xSAConfiguration.Reset();
            // The directory is restored before the folder is deleted, because Windows will not
            // delete a folder that is the current directory.
            Directory.SetCurrentDirectory(_savedDirectory);
            _dir.Dispose();
        }

        [Fact]
        public void UpdateWaitsForTheLicenceServiceAndFlashesTheFileOfTheCapabilityTheLicencesAskFor()
        {
            using (UpdateRun run = new UpdateRun(UpdateRun.SampleAssemblies, "PhysicsServer", "SecureStorageInitialized=true"))
            {
                // The two images target the same assembly with different revisions, so the
                // revision that gets flashed shows which capability was chosen.
                UpdateRuleTests.WriteFrontEndIndex(run.Dir, new[] { "aio.xsvf", "AIO", "01.02.03.04" }, new[] { "odc.xsvf", "Open_ODC", "01.02.03.05" });

                run.Run("-d", run.Dir.Path, "-als", "0.05");

                Assert.Equal(0, run.ExitCode);
                int wait = run.Log.IndexOf("Giving Agilent License Service another 0.1 minutes", StringComparison.Ordinal);
                int information = run.Log.IndexOf("Instrument information: model='N9030B', desired capabilities=", StringComparison.Ordinal);
                // The wait message must come before the instrument information line, meaning the
                // updater waits for the licence service before deciding capabilities.
                Assert.True(0 <= wait && wait < information, run.Log);
                // no licence is installed, so the licences ask for the Open_ODC image
                Assert.Matches("desired capabilities=[^\r\n]*Open_ODC, HW options=''", run.Log);
                Assert.DoesNotMatch("desired capabilities=[^\r\n]*AIO", run.Log);
                Assert.Equal("01.02.03.05", run.RevisionOf("Front End Controller"));
            }
        }

        [Theory]
        [InlineData("N9030B", "N9030B-TDS N9030B-FS1", "AIO", "Open_ODC", FpgaCapability.AIO)]              // conflict: the preference decides
        [InlineData("N9030B", "N9030B-TDS N9030B-FS1", "Open_ODC", "AIO", FpgaCapability.Open_ODC)]
        [InlineData("N9030B", "N9030B-TDS N9030B-FS1", "Last", "Open_ODC", FpgaCapability.Open_ODC)]        // the last choice decides
        [InlineData("N9030B", "N9030B-TDS N9030B-FS1", "Last", "AIO", FpgaCapability.AIO)]
        [InlineData("N9030B", "N9030B-TDS N9030B-FS1", "Sometimes", "Open_ODC", FpgaCapability.Open_ODC)]   // an unknown preference means the last choice
        [InlineData("N9030B", "N9030B-TDS N9030B-FS1", "Last", "Sometimes", FpgaCapability.AIO)]            // an unknown last choice means AIO
        [InlineData("N9030B", "N9030B-TDS", "Open_ODC", "Open_ODC", FpgaCapability.AIO)]                   // no conflict: the licence decides
        [InlineData("N9030B", "N9030B-FS1", "AIO", "AIO", FpgaCapability.Open_ODC)]
        [InlineData("M9290A", "", "Open_ODC", "Open_ODC", FpgaCapability.AIO)]                             // the PXE SA always loads AIO
        public void TheCapabilityFollowsTheLicencesAndOnAConflictThePreference(string model, string diagLicences, string preferred, string last, FpgaCapability desired)
        {
            // The two inserted settings go right after the opening Settings tag. They tell the
            // licence handler to build the N9030B licences from the factory class in this test
            // assembly.
            string config = ConfigurationTests.CopyOfSampleConfig(_dir);
            File.WriteAllText(config, File.ReadAllText(config).Replace("<Settings>",
                "<Settings><add key='N9030B.PhysicalLicenseAssembly' value='UpdateFPGA.Tests' />" +
                "<add key='N9030B.PhysicalLicenseFactory' value='UpdateFPGA.Tests.FpgaOptionLicenceFactory' />"));
            xSAConfiguration.CreateInstance("N/A", config, true);
            // The preferred and last choices are read from these registry values under the
            // application key.
            RegHelper.SetKeyValue(RegistryKeys.Application, "Preferred", preferred, "", false);
            RegHelper.SetKeyValue(RegistryKeys.Application, "Last", last, "", false);
            using (Update update = new Update())
            {
                // CreateLicenseHandler must run first, because the installs below fetch the
                // handler from InstrumentServiceProvider.
                Invoke(update, "CreateLicenseHandler");
                // With RemoveEmptyEntries an empty string gives no entries, so the M9290A row
                // installs nothing.
                foreach (string licence in diagLicences.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    InstrumentServiceProvider.GetService<ILicenseHandler>().InstallDiagLicenseFile(licence);
                }

                Invoke(update, "GetPreferredFpgaCapabilities", model);
                // The choice is made while the handler is open; the handler is closed before the
                // result is read.
                Invoke(update, "CloseLicenseHandler");

                // A renamed m_configInfo makes GetField return null, and the following GetValue
                // then throws a NullReferenceException.
                InstrumentConfigInfo configInfo = (InstrumentConfigInfo)typeof(Update).GetField("m_configInfo", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(update);
                Assert.Equal(desired, configInfo.DesiredFpgaCapabilities);
            }
        }

        private static void Invoke(Update update, string method, params object[] args)
        {
            // A missing method name gives null and a NullReferenceException. An exception thrown
            // by the invoked method arrives wrapped in a TargetInvocationException.
            typeof(Update).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(update, args);
        }
    }
}
