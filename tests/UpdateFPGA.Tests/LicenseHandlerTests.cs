/*
 * Drives a real licence handler the way the update tool creates one, so that each licence job can
 * be checked through its public calls. LicenseHandlerRun resets the static configuration and
 * service provider and points the licence-path variable into a temp folder. Its Start method then
 * adds settings to a copy of the sample configuration, loads it, registers a new handler as the
 * ILicenseHandler service and initialises hardware licences. Each test owns one run, starts it
 * with settings that name this assembly's licence classes, and then checks queries, licence files,
 * diagnostic licences, events and disposal. Event delivery is asynchronous, so those checks poll
 * with WaitUntil, and Dispose restores the shared state for the next test.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Agilent.Sa.SystemBase;
using Agilent.SA.InstInterfaces;
using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.LicenseHandler;
using Agilent.SA.LicenseHandlerInterfaces;
using Agilent.SA.LogicalLicenseInterfaces;
using Agilent.SA.PhysicalLicenseInterfaces;
using Keysight.Ccl.Api;
using Keysight.Ccl.Licensing.Api;
using Keysight.Ccl.Licensing.Api.Full;
using Xunit;
using static UpdateFPGA.Tests.LicenseHandlerRun;

namespace UpdateFPGA.Tests
{
    /// <summary>
    /// A licence handler created as Update.CreateLicenseHandler creates it, on a copy of the sample
    /// configuration with the application's licence settings, and its licence folder.
    /// </summary>
    internal sealed class LicenseHandlerRun : IDisposable
    {
        /// <summary>
        /// Keys that the tests compare with handler results; their version "1.000" matches the
        /// versions the model factory gives these features.
        /// </summary>
        internal static readonly PhysicalLicenseKey B25 = new PhysicalLicenseKey("N9030B-B25", "1.000");
        internal static readonly PhysicalLicenseKey P03 = new PhysicalLicenseKey("N9030B-P03", "1.000");
        internal static readonly PhysicalLicenseKey Fp2 = new PhysicalLicenseKey("N9068C-2FP", "1.000");
        /// <summary>
        /// Serves both as the assembly name in the settings and as the namespace prefix of the
        /// factory type names, so it must equal this test assembly's name.
        /// </summary>
        internal const string TestAssembly = "UpdateFPGA.Tests";

        /// <summary>The settings naming this assembly's model factory and logical licences.</summary>
        internal static readonly string[] FactorySettings =
        {
            "N9030B.PhysicalLicenseAssembly=" + TestAssembly,
            "N9030B.PhysicalLicenseFactory=" + TestAssembly + ".TestModelLicenceFactory",
            "DefaultHardware.LogicalLicense=" + TestAssembly,
        };

        /// <summary>
        /// Created with the run, so the constructor can point the licence path into it before any
        /// handler exists; it is deleted last in Dispose.
        /// </summary>
        internal readonly TempFolder Dir = new TempFolder();
        /// <summary>
        /// Set only by Start; it stays null when a test never starts a handler.
        /// </summary>
        private LicenseHandler _handler;

        public LicenseHandlerRun()
        {
            // Configuration and services are shared statics that Start fills again, so anything a
            // previous test left is cleared first.
            xSAConfiguration.Reset();
            InstrumentServiceProvider.Clear();
            // Sends licence files to a licences subfolder of this run; LicenceFiles reads
            // AgilentLicenseProvider.LicensePath to find what the handler wrote there.
            Environment.SetEnvironmentVariable(AgilentLicenseProvider.LicensePathVariable, Path.Combine(Dir.Path, "licenses"));
        }

        public void Dispose()
        {
            if (_handler != null)
            {
                _handler.Dispose();
            }
            // Undoes the constructor's setup only after the handler is disposed, so no later test
            // inherits this run's licence path, configuration or services.
            Environment.SetEnvironmentVariable(AgilentLicenseProvider.LicensePathVariable, null);
            xSAConfiguration.Reset();
            InstrumentServiceProvider.Clear();
            Dir.Dispose();
        }

        /// <summary>
        /// The handler as Update.CreateLicenseHandler makes it, on the sample configuration plus
        /// settings "key=value" or "[section]key=value".
        /// </summary>
        internal LicenseHandler Start(params string[] settings)
        {
            // Each Start edits its own copy of the sample configuration in this run's folder.
            string file = ConfigurationTests.CopyOfSampleConfig(Dir);
            XDocument doc = XDocument.Load(file);
            XElement root = doc.Root.Element("Settings");
            foreach (string setting in settings)
            {
                // "[xSA.Hardware.N9030B]hw1=TESTHW" splits at the first ']' into
                // "[xSA.Hardware.N9030B" and "hw1=TESTHW"; a setting without ']' gives one part
                // and goes straight under Settings.
                string[] parts = setting.Split(new[] { ']' }, 2);
                XElement parent = root;
                if (parts.Length == 2)
                {
                    // Each bracketed setting adds a new section element, even when an earlier
                    // setting named the same section; TrimStart removes the leading '['.
                    parent = new XElement("section", new XAttribute("name", parts[0].TrimStart('[')));
                    root.Add(parent);
                }
                // Splits only at the first '=', so a value may itself contain '='; every setting
                // must contain at least one '='.
                string[] pair = parts[parts.Length - 1].Split(new[] { '=' }, 2);
                parent.Add(new XElement("add", new XAttribute("key", pair[0]), new XAttribute("value", pair[1])));
            }
            // The edited file must be on disk before CreateInstance reads it.
            doc.Save(file);
            xSAConfiguration.CreateInstance("N/A", file, true);

            // ReflectedP03Licence's constructor fetches the handler through the service provider,
            // so the handler is registered before InitializeHardwareLicenses can build licences.
            _handler = new LicenseHandler();
            InstrumentServiceProvider.AddService<ILicenseHandler>(_handler);
            _handler.InitializeHardwareLicenses();
            return _handler;
        }

        /// <summary>
        /// Polls up to 100 times at 50 ms intervals (about 5 seconds) and stops as soon as the
        /// condition holds; the final assert fails the test if it never does.
        /// </summary>
        internal static void WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }
    }

    /// <summary>
    /// The licence handler's jobs, each through a handler created as Update.CreateLicenseHandler
    /// creates it; the licence classes come from this assembly, named in the settings.
    /// </summary>
    public class LicenseHandlerTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own run, temp folder and
        /// reset state.
        /// </summary>
        private readonly LicenseHandlerRun _run = new LicenseHandlerRun();
        private LicenseHandler _handler;

        public void Dispose()
        {
            _run.Dispose();
        }

        private void Start(params string[] settings)
        {
            _handler = _run.Start(settings);
        }

        /// <summary>
        /// Only .lic files in the provider's licence path are counted.
        /// </summary>
        private string[] LicenceFiles()
        {
            return Directory.GetFiles(AgilentLicenseProvider.LicensePath, "*.lic");
        }

        [Fact]
        public void QueriesAnswerFromTheBundleTheDefinitionsTheEngineAndTheMetadata()
        {
            // Saved so that finally can restore it; ProgramFiles points at the temp folder only
            // while the handler starts.
            string programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
            // An empty licence-manager executable, with a metadata file beside it that gives B25
            // its description.
            string alm = Path.Combine(_run.Dir.Path, @"Agilent\Agilent License Manager\Agilent License Manager.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(alm));
            File.WriteAllText(alm, string.Empty);
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(alm), "LicenseMetadata.xml"),
                "<my:Licenses xmlns:my='http://schemas.microsoft.com/office/infopath/2003/myXSD/2005-05-15T22:01:04'><my:HWLicenseInfo>"
                + "<my:HW_ID-FeatureName>N9030B-B25</my:HW_ID-FeatureName><my:HW_Description>Bandwidth 25 MHz</my:HW_Description></my:HWLicenseInfo></my:Licenses>");
            // GetDescription is asserted after ProgramFiles has been restored, so the metadata
            // must be read during Start.
            Environment.SetEnvironmentVariable("ProgramFiles", _run.Dir.Path);
            try
            {
                Start(FactorySettings);
            }
            finally
            {
                Environment.SetEnvironmentVariable("ProgramFiles", programFiles);
            }

            // B25 has no licence file; it is installed only through the model bundle.
            Assert.True(_handler.IsLicenseInstalled("N9030B-B25"));
            Assert.True(_handler.IsLicenseInstalled("N9030B-B25", "1.000"));
            Assert.True(_handler.IsLicenseInstalled(B25));
            Assert.True(_handler.IsLicenseInstalled((IPhysicalLicense)_handler.GetPhysicalLicenseInfo(B25)));
            // 2FP is defined by the factory but is neither bundled nor installed.
            Assert.False(_handler.IsLicenseInstalled(new Agilent.SA.PhysicalLicenses.PhysicalLicenseCreationInfo("N9068C-2FP", "1.000")));
            Assert.False(_handler.IsLicenseInstalled(typeof(ReflectedP03Licence)));
            // No LoadLogicalLicenses call comes first, so TestLogical comes from the settings; it
            // is valid at 1.000 with B25 enabled, but not at 2.000.
            Assert.True(_handler.IsValid("TestLogical"));
            Assert.False(_handler.IsValid("TestLogical", "2.000"));
            // Only licences that are both defined by the model factory and enabled by its bundle
            // are listed; B40 and B10 are bundled but not defined here.
            Assert.Equal(new[] { B25, P03 }, _handler.GetPhysicalLicenseList());
            Assert.Equal(PhysicalLicenseState.Enabled, _handler.GetPhysicalLicenseState(B25));
            // 2FP has no state entry yet, so the lookup throws; once a licence file or diagnostic
            // licence touches it, the same call answers NotInstalled.
            Assert.Throws<KeyNotFoundException>(() => _handler.GetPhysicalLicenseState(Fp2));
            Assert.Equal(B25, _handler.GetPhysicalLicenseInfo(B25).Key);
            // The installed list also names bundle entries that no factory defines, such as W47 at
            // its bundled version 2.000.
            Assert.Contains("N9030B-P03,1.000,Enabled by N9030B", _handler.GetInstalledPhysicalLicenseList(true));
            Assert.Contains("N9030B-W47,2.000,Enabled by N9030B", _handler.GetInstalledPhysicalLicenseList(true));
            // The option list drops the model prefix and is sorted; the bundle gives them in the
            // order B25, P03, B40, B10, W47.
            Assert.Equal("B10,B25,B40,P03,W47", _handler.GetHardwareOptionList(true));
            Assert.Equal(AgilentLicenseProvider.HostId, _handler.GetHostId());
            Assert.Equal("N9030B", _handler.GetModelNumber());
            // The lookup ignores case, and the metadata text wins over the factory's description
            // of B25; P03 has no metadata entry, so its description is null.
            Assert.Equal("Bandwidth 25 MHz", _handler.GetDescription("n9030b-b25"));
            Assert.Null(_handler.GetDescription("N9030B-P03"));
            Assert.True(_handler.IsHardwareOption("N9030B-B25"));
            Assert.False(_handler.IsHardwareOption("N9068C-2FP"));
        }

        [Fact]
        public void FactoriesDefineLicencesAndTheModelBundleAuthorisesItsHardwareOptions()
        {
            // Adds settings that name TestSourceLicenceFactory; its licences stay undefined until
            // InitializeSourceWaveformLicense runs.
            Start(FactorySettings.Concat(new[]
            {
                "N9030B.SourceWaveformPhysicalLicenseAssembly=" + TestAssembly,
                "N9030B.SourceWaveformPhysicalLicenseFactory=" + TestAssembly + ".TestSourceLicenceFactory",
                "N9030B.SourceWaveformLogicalLicense=" + TestAssembly,
            }).ToArray());
            PhysicalLicenseKey b40 = new PhysicalLicenseKey("N9030B-B40", "1.000");
            PhysicalLicenseKey b10 = new PhysicalLicenseKey("N9030B-B10", "1.000");

            Assert.Equal("B10,B25,B40,P03,W47", _handler.GetHardwareOptionList(true));
            // With false the list is empty here, while true gives the bundle's options.
            Assert.Equal(string.Empty, _handler.GetHardwareOptionList(false));
            Assert.DoesNotContain(b40, _handler.GetPhysicalLicenseList());

            // Defines B40 as a multi-pack licence, which the bundle already authorises, so it is
            // enabled at once.
            _handler.InitializeSourceWaveformLicense();
            Assert.Equal(PhysicalLicenseState.Enabled, _handler.GetPhysicalLicenseState(b40));

            // Loads TestAppLicenceFactory for application "SA" and so defines B10, which the
            // bundle also enables.
            _handler.LoadPhysicalLicenses("SA", TestAssembly, new StringCollection { TestAssembly + ".TestAppLicenceFactory" });
            Assert.Equal(PhysicalLicenseState.Enabled, _handler.GetPhysicalLicenseState(b10));

            // Scanning this assembly finds ReflectedP03Licence by its attribute, and it takes the
            // place of the factory-made P03 entry.
            _handler.LoadPhysicalLicenses(new[] { TestAssembly });
            Assert.IsType<ReflectedP03Licence>(_handler.GetPhysicalLicenseInfo(P03));

            _handler.SetPhysicalLicenses();
            _handler.InitializeSpecialLicenses();
            // The list now holds the four licences that are both defined and bundled, in feature
            // order; EXM and 2FP remain outside it.
            Assert.Equal(new[] { b10, B25, b40, P03 }, _handler.GetPhysicalLicenseList());
            Assert.Equal(PhysicalLicenseState.Enabled, _handler.GetPhysicalLicenseState(P03));
        }

        [Fact]
        public void HardwarePluginsNamedInTheSettingsDefineLicencesByReflection()
        {
            // Registers hardware plug-in TESTHW under the N9030B section and points its licences
            // at this assembly; with no model factory setting, nothing is defined at start.
            Start("[xSA.Hardware.N9030B]hw1=TESTHW", "TESTHW.PhysicalLicense=" + TestAssembly);

            Assert.Empty(_handler.GetPhysicalLicenseList());
            // A diagnostic licence for P03 is enough to make the reflected P03 licence listed and
            // enabled.
            _handler.InstallDiagLicenseFile("N9030B-P03");

            Assert.Equal(new[] { P03 }, _handler.GetPhysicalLicenseList());
            Assert.Equal(PhysicalLicenseState.Enabled, _handler.GetPhysicalLicenseState(P03));
        }

        [Fact]
        public void LicenceFilesAreWrittenToAndDeletedFromTheEngineFolderWhichRefusesThem()
        {
            Start(FactorySettings);

            // Both forms report success and leave two .lic files; one of them holds the feature
            // line with the provider's host id and the signature.
            Assert.True(_handler.InstallLicenseFile("N9068C-2FP", "0123456789ABCDEF"));
            Assert.True(_handler.InstallLicenseFile("FEATURE N9068C-2FP agilent 1.000 permanent uncounted"));
            string[] written = LicenceFiles().Select(File.ReadAllText).ToArray();
            Assert.Equal(2, written.Length);
            Assert.Contains(written, text => text.StartsWith("FEATURE N9068C-2FP agilent 1.000 permanent uncounted")
                                             && text.Contains("HOSTID=VDH=" + AgilentLicenseProvider.HostId) && text.Contains("SIGN=\"0123"));
            // The engine still does not install 2FP, but it now has a NotInstalled state where it
            // had none before.
            Assert.False(_handler.IsLicenseInstalled(Fp2));
            Assert.Equal(PhysicalLicenseState.NotInstalled, _handler.GetPhysicalLicenseState(Fp2));

            // RemoveLicenseFile deletes files named "<feature> <version>.lic", found by key or by
            // a "feature,version" string; the two files written earlier remain.
            File.WriteAllText(AgilentLicenseProvider.LicensePath + "\\N9068C-2FP 1.000.lic", "x");
            File.WriteAllText(AgilentLicenseProvider.LicensePath + "\\N9030B-EXM 2.000.lic", "x");
            Assert.True(_handler.RemoveLicenseFile(Fp2));
            Assert.True(_handler.RemoveLicenseFile("N9030B-EXM,2.000"));
            Assert.Equal(2, LicenceFiles().Length);
            // A key whose feature is ".." is refused with false.
            Assert.False(_handler.RemoveLicenseFile(new PhysicalLicenseKey("..", "1.000")));
        }

        [Fact]
        public void DiagnosticLicencesEnableAndRemoveDefinedLicencesInMemory()
        {
            Start(FactorySettings);

            // Diagnostic licences change the handler's state directly, without going through the
            // engine folder.
            _handler.InstallDiagLicenseFile("N9068C-2FP");
            Assert.Equal(PhysicalLicenseState.Enabled, _handler.GetPhysicalLicenseState(Fp2));
            Assert.Equal("N9068C-2FP,1.000,000000000000", _handler.GetDiagPhysicalLicenseInfo("N9068C-2FP"));
            Assert.Equal("N9068C-2FP", _handler.GetDiagLicenseFeatureList());
            // The diagnostic list shows bundle-enabled licences with the model and its version as
            // the enabler.
            Assert.Contains("N9030B-B25,1.000,Enabled by N9030B:1.000", _handler.GetInstalledDiagPhysicalLicenseList());

            _handler.RemoveDiagLicenseFile("N9068C-2FP");
            Assert.Equal(PhysicalLicenseState.NotInstalled, _handler.GetPhysicalLicenseState(Fp2));
            Assert.Equal(string.Empty, _handler.GetDiagPhysicalLicenseInfo("N9068C-2FP"));
            Assert.Equal(string.Empty, _handler.GetDiagLicenseFeatureList());

            // a diagnostic licence for one of a logical licence's licences first removes the others
            _handler.HandleDiagLicenseFile("N9030B-EXM", true);
            Assert.Equal(PhysicalLicenseState.Enabled, _handler.GetPhysicalLicenseState(new PhysicalLicenseKey("N9030B-EXM", "1.000")));
            Assert.Equal(PhysicalLicenseState.NotInstalled, _handler.GetPhysicalLicenseState(B25));
            // false takes the EXM diagnostic licence away again.
            _handler.HandleDiagLicenseFile("N9030B-EXM", false);
            Assert.Equal(PhysicalLicenseState.NotInstalled, _handler.GetPhysicalLicenseState(new PhysicalLicenseKey("N9030B-EXM", "1.000")));
        }

        [Fact]
        public void ServiceLicencesStayBehindTheirAuthorizationCode()
        {
            Start(FactorySettings);

            // The code sent back is derived from the challenge but is not one the handler accepts,
            // so EnableService throws with the inner message shown.
            uint challenge = _handler.GetServiceChallengeCode();
            Assert.NotEqual(0u, challenge);
            InstrumentException error = Assert.Throws<InstrumentException>(() => _handler.EnableService("N9068C-2FP", (challenge ^ 0x5A5A5A5Au).ToString()));
            Assert.Equal("Invalid authentication code", error.InnerException.Message);

            // After the refusal no service is listed and 2FP is still not installed.
            Assert.Empty(_handler.GetServiceList());
            Assert.False(_handler.IsServiceEnabled("N9068C-2FP"));
            Assert.Equal(PhysicalLicenseState.NotInstalled, _handler.GetPhysicalLicenseState(Fp2));
        }

        [Fact]
        public void LicenceEventsReachSubscribersThroughTheActionQueue()
        {
            Start(FactorySettings);
            var events = new List<string>();
            PhysicalLicenseChangeEventDelegate record = (key, args) => { lock (events) { events.Add(key.Feature + " " + args.EventType + " " + args.State); } };
            var groupEvents = new List<string>();
            var logicalChanges = 0;
            var rollbacks = 0;
            EventHandler rollback = (sender, args) => rollbacks++;

            // The stem id is matched without regard to case: "n9068c" receives the N9068C group's
            // Added event once the diagnostic install below is delivered.
            _handler.SubscribeToPhysicalLicenseGroup("n9068c", GroupByEnum.StemId, (group, key, license, type) => { lock (groupEvents) { groupEvents.Add(group + " " + key + " " + type); } });
            _handler.InstallDiagLicenseFile("N9068C-2FP");
            WaitUntil(() => groupEvents.Contains("N9068C N9068C-2FP:1.000 Added"));
            // The same delegate is registered three times, once securely with a wrong token; the
            // expiry below yields two entries.
            _handler.SubscribeToPhysicalLicense(Fp2, record);
            _handler.SubscribeSecurelyToPhysicalLicense(Fp2, record, "not the token");
            _handler.SubscribeToAllPhysicalLicenses(record);
            _handler.Subscribe("TestLogical", (sender, args) => Interlocked.Increment(ref logicalChanges));
            _handler.SubscribeToTimeRollbackedEvent(rollback);

            _handler.OnLicenseExpired(new AgilentLicense("N9068C-2FP", "1.000", "01-jan-2020"));
            WaitUntil(() => events.Count == 2);
            // After these calls, B25 events reach the delegate only through the secure
            // subscription that uses "null" as its token.
            _handler.UnSubscribeFromAllPhysicalLicenses(record);
            _handler.UnSubscribeFromPhysicalLicense(Fp2, record);
            _handler.SubscribeSecurelyToPhysicalLicense(B25, record, "null");

            // B25 stays enabled by its bundle when the engine removes its licence
            _handler.OnLicenseRemoved(new AgilentLicense("N9030B-B25", "1.000"));
            WaitUntil(() => events.Count == 3);
            // Removing B25's diagnostic entry reports Removed with NotInstalled; the engine
            // install that follows reports event type None with state Enabled.
            _handler.RemoveDiagLicenseFile("N9030B-B25");
            _handler.OnLicenseInstalled(new AgilentLicense("N9030B-B25", "1.000"));
            WaitUntil(() => events.Count == 5);
            Assert.Equal(new[] { "N9068C-2FP Expired Expired", "N9068C-2FP Expired Expired", "N9030B-B25 Installed Installed",
                                 "N9030B-B25 Removed NotInstalled", "N9030B-B25 None Enabled" }, events);
            // The logical subscriber sees two changes from these B25 events.
            WaitUntil(() => logicalChanges == 2);

            // Only the rollback raised before unsubscribing is counted.
            _handler.OnTimeRollbackDetected();
            _handler.UnSubscribeFromTimeRollbackedEvent(rollback);
            _handler.OnTimeRollbackDetected();
            Assert.Equal(1, rollbacks);
            // Returns true once queued event work has finished within the given wait.
            Assert.True(_handler.WaitForAlpEventComplete(5));
        }

        [Fact]
        public void LogicalLicencesFollowTheirPhysicalLicencesAndCarryProperties()
        {
            Start(FactorySettings);
            // Loads TestLogicalLicence from this assembly and then evaluates it against the
            // physical licences.
            _handler.LoadLogicalLicenses(new[] { TestAssembly });
            _handler.InitializeLogicalLicenses();

            Assert.Equal(new[] { "TestLogical" }, _handler.GetLicenseList());
            Assert.IsType<TestLogicalLicence>(_handler.GetLicenseInfo("TestLogical"));
            Assert.Null(_handler.GetLicenseInfo("none"));
            // Properties are matched by type: the int form finds Bandwidth with 25, and asking for
            // a string property finds nothing.
            ILogicalLicenseProperty<int> bandwidth;
            Assert.True(_handler.TryGetLicenseProperty("TestLogical", out bandwidth));
            Assert.Equal(25, bandwidth.Value);
            ILogicalLicenseProperty<string> text;
            Assert.False(_handler.TryGetLicenseProperty("TestLogical", out text));

            Assert.True(_handler.IsValid("TestLogical", "1.000"));
            // With B25 removed TestLogical is invalid, and enabling EXM makes it valid again, so
            // either of its two licences is enough; revalidation is asynchronous.
            _handler.RemoveDiagLicenseFile("N9030B-B25");
            Assert.False(_handler.IsValid("TestLogical"));
            _handler.InstallDiagLicenseFile("N9030B-EXM");
            WaitUntil(() => _handler.IsValid("TestLogical"));
        }

        [Fact]
        public void DisposeStopsTheQueueAndTheEngineConnection()
        {
            Start(FactorySettings);
            _handler.InstallDiagLicenseFile("N9068C-2FP");
            var events = 0;
            _handler.SubscribeToPhysicalLicense(Fp2, (key, args) => events++);

            // After Dispose, an engine event reaches no subscriber and the provider reports a lost
            // connection.
            _handler.Dispose();
            _handler.OnLicenseRemoved(new AgilentLicense("N9068C-2FP", "1.000"));

            Assert.Throws<LicenseServerConnectionFailureException>(() => AgilentLicenseProvider.InstalledFeatureDefinitions());
            // A fixed sleep is used because the expected outcome is that nothing arrives.
            Thread.Sleep(200);
            Assert.Equal(0, events);
        }
    }
}
