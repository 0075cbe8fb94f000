/*
 * Checks that the instrument configuration loads from the sample file beside the executable. It
 * also checks that SystemInfo derives identity, firmware level, manufacturing model and product
 * name from that configuration and the registry, and that the authentication service accepts only
 * the code computed for a client's challenge. The configuration is a process-wide singleton, so
 * every test is bracketed by Reset calls. SystemInfo initialises only once, so the tests clear its
 * private flag by reflection before reading it again.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Agilent.Sa.SystemBase;
using Agilent.SA.SystemApplication;
using Keysight.SA.InstConfInterfaces;
using Xsa.InstConfiguration;
using Xsa.SystemConfig;
using Xunit;

namespace UpdateFPGA.Tests
{
    public class ConfigurationTests : IDisposable
    {
        public ConfigurationTests()
        {
            // Without this reset a configuration loaded by an earlier test would still be in place
            // when this test creates its own.
            xSAConfiguration.Reset();
        }

        public void Dispose()
        {
            // Reset again so the next test, in any class, starts with no configuration loaded.
            xSAConfiguration.Reset();
        }

        /// <summary>The sample configuration beside the exe, copied to a file of the test's own.</summary>
        internal static string CopyOfSampleConfig(TempFolder dir)
        {
            string file = Path.Combine(dir.Path, "config.xml");
            // The copy lets a test edit the configuration without touching the shared sample.
            // File.Copy throws if the target exists, so each call needs a fresh TempFolder.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, xSAConfigMaintenance.DefaultConfigFileName), file);
            return file;
        }

        [Fact]
        public void CreateInstanceLoadsTheConfigurationBesideTheExeAndHandsOutMaintenance()
        {
            xSAConfiguration.CreateInstance("N/A", null, true);

            IxSAConfiguration config = xSAConfiguration.Instance;
            Assert.True(xSAConfiguration.IsLoaded);
            Assert.Equal("N9030B", config.ModelNumber);
            Assert.Equal("PXA", ((IxSAHostID)config).ModelName);
            Assert.Equal("MY55001234", config.SerialNumber);
            Assert.Equal("SA", config.DefaultConfigName);
            // The sample enables exactly one configuration, "SA", for the physics server.
            Assert.Equal(new[] { "SA" }, config.GetEnabledConfigurationNames(PhysicsImplementationEnum.PhysicsServer).ToArray());
            Assert.NotNull(xSAConfiguration.MaintenanceInstance);
        }

        /// <summary>SystemInfo reads the configuration and registry once; this makes it read them again.</summary>
        private static void ReinitializeSystemInfo()
        {
            // GetField returns null if this private field is renamed, and SetValue then throws a
            // NullReferenceException, so a rename in SystemInfo breaks these tests here.
            typeof(SystemInfo).GetField("_initialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }

        [Fact]
        public void SystemInfoAnswersFromTheConfigurationAndTheRegistry()
        {
            xSAConfiguration.CreateInstance("N/A", null, true);
            // The registry values are written before reinitialising because SystemInfo reads them
            // only during its one-time initialisation.
            RegHelper.SetKeyValue(RegistryKeys.InstrumentConfigurationAndroidStorage, "FirmwareVersion", "A.23.10", "", false);
            // An empty manufacturing model counts as none, which is what makes the default get
            // seeded below.
            RegHelper.SetKeyValue(RegistryKeys.InstrumentConfigurationAndroidStorage, "ManufacturingModel", "", "", false);
            ReinitializeSystemInfo();

            Assert.Equal("N9030B", SystemInfo.ModelNumber);
            Assert.Equal("PXA", SystemInfo.ModelName);
            Assert.Equal(ProductFamilyEnum.XSeriesSA, SystemInfo.ProductFamily);
            Assert.Equal("X-Series Signal Analyzer", SystemInfo.ModelDescription);
            Assert.Equal("MY55001234", SystemInfo.SerialNumber);
            Assert.Equal("MY55001234", SystemInfo.ScpiSerialNumber);
            Assert.True(SystemInfo.UsesSerialNumber);
            Assert.True(SystemInfo.IsSecureStorageInitialized);
            Assert.Equal("A.23.10", SystemInfo.FirmwareLevel);
            // no manufacturing model in secure storage or the registry: the default is seeded
            Assert.Equal("EXA.RF.01", SystemInfo.MfgModel);
            string productName;
            // Reading the registry back shows that SystemInfo wrote the product name there during
            // initialisation.
            RegHelper.TryGetKeyValue(RegistryKeys.InstrumentConfigurationAndroidStorage, "ProductName", out productName);
            Assert.Equal("PXA SERIES", productName);

            // After a fresh initialisation the product name comes back from the registry value
            // written above.
            ReinitializeSystemInfo();
            Assert.Equal("PXA SERIES", SystemInfo.ProductName);
        }

        [Fact]
        public void FirmwareLevelFallsBackToTheMinimumForAnInvalidRegistryValue()
        {
            xSAConfiguration.CreateInstance("N/A", null, true);
            RegHelper.SetKeyValue(RegistryKeys.InstrumentConfigurationAndroidStorage, "FirmwareVersion", "not a version", "", false);
            ReinitializeSystemInfo();

            // A registry string that does not parse as a firmware version yields this minimum
            // level rather than an error.
            Assert.Equal("A.19.50", SystemInfo.FirmwareLevel);
        }

        [Fact]
        public void ChallengeAnsweredWithTheComputedCodeValidatesAndOthersDoNot()
        {
            // the configuration class sets up the key and validator of the maintenance interface
            xSAConfiguration.CreateInstance("N/A", null, true);
            // The validator name must be the one the configuration registered. The last assertion
            // shows that an unregistered name fails.
            const string validator = "xSAInstConfig-inst";
            AuthenticationService service = AuthenticationService.Instance;

            // A challenge is issued for a client name, and the auth code is computed from that
            // client, its challenge and the validator.
            uint challenge = service.GenerateChallengeCode("client");
            uint authCode = service.GenerateAuthCode("client", challenge, validator);

            Assert.NotEqual(0u, authCode);
            Assert.True(service.ValidateAuthorizationCode("client", authCode, validator));
            // The string overload parses the decimal text produced by ToString. An unparseable
            // string returns false rather than throwing.
            Assert.True(service.ValidateAuthorizationCode("client", authCode.ToString(), validator));
            Assert.False(service.ValidateAuthorizationCode("client", authCode + 1, validator));
            Assert.False(service.ValidateAuthorizationCode("client", "not a code", validator));
            // A client that was never given a challenge fails even with a valid code.
            Assert.False(service.ValidateAuthorizationCode("unknown client", authCode, validator));
            Assert.False(service.ValidateAuthorizationCode("client", authCode, "unknown validator"));
        }
    }
}
