/*
 * Runs UpdateFPGA's command line on a simulated instrument and checks the exit code, the console,
 * log, window and trace text, and the revisions left in the assemblies. Each test writes FPGA
 * files whose names carry a hardware id and revision and whose text starts with a "rev=" value. It
 * then runs one or more jobs on the same run and asserts the outcome. Later runs in a test see the
 * revisions that earlier runs flashed.
 */
using System;
using System.IO;
using Xunit;

namespace UpdateFPGA.Tests
{
    /// <summary>
    /// Each job of UpdateFPGA, run through Main on a simulated instrument (see UpdateRun)
    /// </summary>
    public class UpdateJobTests
    {
        private const string Fec = "FEC_0041.01_01.02.03.04.xsvf";
        private const string Dif = "DIF_0034.03_02.00.00.07.bit";

        [Fact]
        public void OptionErrorsShowTheUsageAndEndWithMinusOne()
        {
            using (UpdateRun run = new UpdateRun())
            {
                // Each bad command line ends with -1 and prints the usage plus its own message: no
                // options, help, an option that is not known, or two reboot options together.
                foreach ((string[] args, string error) in new[]
                {
                    (new string[0], "Usage: UpdateFPGA"),
                    (new[] { "-q", "-h" }, "Meaning of the options"),
                    (new[] { "-x" }, "No valid FPGA files found. See usage below."),
                    (new[] { "-q", "-rb", "-rboc" }, "Option -rb and option -rboc are mutually exclusive."),
                })
                {
                    run.Run(args);
                    Assert.Equal(-1, run.ExitCode);
                    Assert.Contains(error, run.Console);
                    Assert.Contains("Usage: UpdateFPGA", run.Console);
                }
            }
        }

        [Fact]
        public void QueryListsTheAssembliesInTheWindowOnTheConsoleAndInTheLogAndWaitsWithP()
        {
            using (UpdateRun run = new UpdateRun().Run("-q", "-p"))
            {
                Assert.Equal(0, run.ExitCode);
                string row = "Digital IF- HWId: 0034.03, Rev: 02.00.00.07, Specifier: 0:3";
                Assert.Contains(row, run.Console);
                Assert.Contains("Query result begin." + Environment.NewLine + "Front End Controller- HWId: 0041.01", run.Log);
                Assert.Contains(row, run.Log);
                Assert.Contains("| Digital IF, Signal Analyzer, 0034.03, 0:3, 02.00.00.07, , Query only", run.Windows);
                Assert.Contains("FPGA update finished: 0 no change, 0 updated, 0 failed. No reboot is required.", run.Windows);
                // A query run leaves the configuration's HWStatus at PreBoot_InProgress.
                Assert.Contains("HWStatus=\"PreBoot_InProgress\"", File.ReadAllText(run.ConfigFile));
            }
        }

        [Fact]
        public void FilesAreFlashedIntoTheirAssembliesAndACurrentOneOnlyWhenForced()
        {
            using (UpdateRun run = new UpdateRun())
            {
                // 600 KB of padding produces the size reported in the summary, "Updated 600 KB".
                string fec = run.Dir.Write(Fec, "rev=01.02.03.04 " + new string('x', 600 * 1024));
                string dif = run.Dir.Write(Dif, "rev=02.00.00.07");

                run.Run("-f", fec, dif);

                Assert.Equal(0, run.ExitCode);
                Assert.Equal("01.02.03.04", run.RevisionOf("Front End Controller"));
                Assert.Contains("Update not required for Digital IF. Installed version (02.00.00.07)", run.Console);
                Assert.Contains("Pass - Front End Controller updated to 01.02.03.04.", run.Log);
                Assert.Matches("UpdateInProcessForm: .*Updating Front End Controller \\(0041.01\\) FPGA from version 01.00.00.00 to 01.02.03.04", run.Windows);
                Assert.Contains("Updated 600 KB of FPGA code in 0.0 minutes. Reboot the instrument to use the new FPGA code.", run.Console);
                Assert.Contains("FPGA update finished: 1 no change, 1 updated, 0 failed. Reboot the instrument", run.Log);

                // -F flashes Dif even though it is current, so the second summary counts it as
                // updated.
                run.Run("-F", "-f", dif);

                Assert.Contains("Pass - Digital IF updated to 02.00.00.07.", run.Log);
                Assert.Contains("FPGA update finished: 0 no change, 1 updated, 0 failed.", run.Log);
            }
        }

        [Fact]
        public void AFailedUpdateIsRetriedOnceThenReportedAndCancelsRebootAndRestart()
        {
            using (UpdateRun run = new UpdateRun(platform: "PXA"))
            {
                string fec = run.Dir.Write(Fec, "rev=01.02.03.04");
                // An empty LO file fails with a data-file error; the LO keeps its earlier revision
                // 02.01.00.03.
                string lo = run.Dir.Write("LO_0029.04_02.02.00.00.xsvf", string.Empty);

                run.Run("-f", fec, lo, "-rboc", "-rs");

                Assert.Equal(-1, run.ExitCode);
                // Splitting on the message and subtracting one counts its occurrences: 2 means the
                // first try and one retry.
                Assert.Equal(2, run.Log.Split(new[] { "Fail - LO Synthesizer update failed. Error: Data file" }, StringSplitOptions.None).Length - 1);
                Assert.Contains("LO Synthesizer updated retry failed.", run.Console);
                Assert.Contains("MessageBoxForm: Update FPGA Error", run.Windows);
                Assert.Contains("FPGA update of LO Synthesizer (0029.04) failed. Do not reboot the instrument.", run.Windows);
                Assert.Contains("The requested reboot has been cancelled.", run.Log);
                // a failure outranks the shutdown a PXA update asks for
                Assert.Contains("FPGA update finished: 0 no change, 1 updated, 1 failed. Do not reboot the instrument.", run.Log);
                // Both -rboc and -rs give way to the failure: no power-management request and no
                // restart.
                Assert.DoesNotContain("PowerManagement", run.Console);
                Assert.DoesNotContain("Restarting Signal Analyzer.", run.Console);
                Assert.Equal("02.01.00.03", run.RevisionOf("LO Synthesizer"));
            }
        }

        [Fact]
        public void AFolderIsIndexedByItsIndexXmlOrByItsFileNames()
        {
            using (UpdateRun run = new UpdateRun())
            {
                Directory.CreateDirectory(Path.Combine(run.Dir.Path, "indexed"));
                run.Dir.Write(@"indexed/lo.bit", "rev=02.03.00.00");
                run.Dir.Write(@"indexed/index.xml", "<UpdateFPGA><TargetDevice><HardwareID>0029.04</HardwareID><AssemblyName>LO Synthesizer</AssemblyName>" +
                                                    "<CodeRevision>02.03.00.00</CodeRevision><CodeFile>lo.bit</CodeFile></TargetDevice></UpdateFPGA>");
                Directory.CreateDirectory(Path.Combine(run.Dir.Path, "named"));
                run.Dir.Write("named/" + Fec, "rev=01.02.03.04");

                run.Run("-d", "indexed");
                Assert.Equal(0, run.ExitCode);
                Assert.Contains("Parsed FPGA index file 'index.xml', contains 1 entries", run.Console);
                Assert.Equal("02.03.00.00", run.RevisionOf("LO Synthesizer"));

                run.Run("-d", "named");
                Assert.Equal(0, run.ExitCode);
                Assert.Contains("No valid FPGA index file, parsing file names", run.Console);
                Assert.Equal("01.02.03.04", run.RevisionOf("Front End Controller"));

                run.Run("-d", "missing");
                Assert.Equal(-1, run.ExitCode);
                Assert.Contains("Directory missing does not exist.", run.Console);

                // With an index that has no entries and the code file gone, nothing is left to
                // flash and the run ends with -1.
                run.Dir.Write(@"indexed/index.xml", "<UpdateFPGA />");
                File.Delete(Path.Combine(run.Dir.Path, @"indexed/lo.bit"));
                run.Run("-d", "indexed");
                Assert.Equal(-1, run.ExitCode);
                Assert.Contains("No valid FPGA files found. See usage below.", run.Console);
            }
        }

        [Fact]
        public void ParseOnlyShowsTheIndexParseLogWindowAndFlashesNothing()
        {
            using (UpdateRun run = new UpdateRun())
            {
                run.Dir.Write(Fec, "rev=01.02.03.04");

                // -ponly parses the run folder and shows the parse log without flashing, so the
                // FEC stays at 01.00.00.00.
                run.Run("-ponly", "-d", ".", "-pv", "4");

                Assert.Equal(0, run.ExitCode);
                Assert.Contains("LogOutputForm: FPGA Index Parse Log", run.Windows);
                Assert.Contains("Created FpgaIndexEntry from parsed file name. Entry: ID=0041.01", run.Windows);
                Assert.Equal("01.00.00.00", run.RevisionOf("Front End Controller"));
            }
        }

        [Fact]
        public void SimulateAddsTheSimulatedAssembliesAndFlashesThemWithoutTheHardware()
        {
            using (UpdateRun run = new UpdateRun(UpdateRun.SampleAssemblies, "PhysicsServer", "PhysicsImplementation=Simulated"))
            {
                string fec = run.Dir.Write(Fec, "rev=01.02.03.04");

                // Flashing is simulated even with -F, so the real FEC revision stays 01.00.00.00.
                run.Run("-simulate", "-F", "-f", fec);

                Assert.Equal(0, run.ExitCode);
                Assert.Contains("Creating simulated HW Assemblies", run.Console);
                Assert.Contains("Reference Daughter- HWId: 0037.01, Rev: 00.00.00.00, Specifier: Simulated", run.Console);
                Assert.Contains("Simulated: Pass - Front End Controller updated to 01.02.03.04", run.Log);
                Assert.Equal("01.00.00.00", run.RevisionOf("Front End Controller"));
            }
        }

        [Fact]
        public void AfterTheUpdateTheRequestedRebootShutdownRestartAndFlagFileFollow()
        {
            // Path.Combine returns a rooted second path unchanged, so both the check and the write
            // below use c:\Temp itself, not the run folder.
            const string FlagFile = @"c:\Temp\UpdateFPGASuccess.log";
            using (UpdateRun run = new UpdateRun(UpdateRun.SampleAssemblies, "PhysicsServer", "SecureStorageInitialized=true"))
            {
                string fec = run.Dir.Write(Fec, "rev=01.02.03.04");

                // The console shows the one-second debug wait, the log shows -als 0.01 rounded to
                // "0.0 minutes", -rb asks for a reboot and -flagfile writes the flag file.
                run.Run("-debug", "1", "-rb", "-flagfile", "-als", "0.01", "-f", fec);

                Assert.Equal(0, run.ExitCode);
                Assert.Contains("Waiting 1 sec for debug session to attach", run.Console);
                Assert.Contains("Giving Agilent License Service another 0.0 minutes", run.Log);
                Assert.Contains("PowerManagement: reboot requested", run.Console);
                Assert.True(File.Exists(Path.Combine(run.Dir.Path, FlagFile)));

                run.Run("-rboc", "-als", "0.01", "-F", "-f", fec);
                Assert.Contains("PowerManagement: reboot requested", run.Console);
            }

            using (UpdateRun run = new UpdateRun(platform: "PXA"))
            {
                string fec = run.Dir.Write(Fec, "rev=01.02.03.04");
                run.Dir.Write(FlagFile, string.Empty);

                // -rs restarts the analyser after a query.
                run.Run("-rs", "-q");
                Assert.Contains("Restarting Signal Analyzer.", run.Console);
                // without -flagfile the flag file is left as it is
                Assert.True(File.Exists(Path.Combine(run.Dir.Path, FlagFile)));

                // On PXA, -rboc after an update asks for a shutdown and power cycle instead of a
                // reboot.
                run.Run("-rboc", "-f", fec);
                Assert.Contains("Shut down and power cycle the instrument", run.Console);
                Assert.Contains("PowerManagement: shutdown requested", run.Console);
            }
        }

        [Fact]
        public void OneMultiInstrumentPassUpdatesEverySubInstrumentMovesFailToWarnAndBlinksItsModule()
        {
            using (UpdateRun run = new UpdateRun("<Assembly Description='Digitizer' HardwareId='0061.02' Revision='03.00.00.00' Specifier='0:1' />" +
                                                 "<Assembly Description='Downconverter' HardwareId='0062.01' Revision='02.00.00.00' Specifier='1:1' />",
                                                 "RSA", "ModelNumber=M9391A", "ModelName=RSA", "PhysicsImplementation=RSA", "DefaultConfig=VSA1"))
            {
                // Two processes share model M9391A, both start with HWStatus=Fail, and they sit on
                // buses 3 and 4.
                run.AddProcess("Name=VSA1", "DisplayName=VSA 1", "PhysicsImplementation=XModularPhysics", "PhysicsConfigurationName=M9391A",
                               "HWStatus=Fail", "BusNumber=3", "PCIAddress=0")
                   .AddProcess("Name=VSA2", "DisplayName=VSA 2", "PhysicsImplementation=XModularPhysics", "PhysicsConfigurationName=M9391A",
                               "HWStatus=Fail", "BusNumber=4", "PCIAddress=1");
                string digitizer = run.Dir.Write("DIG_0061.02_03.01.00.00.xsvf", "rev=03.01.00.00");
                string downconverter = run.Dir.Write("DC_0062.01_02.01.00.00.bit", "rev=02.01.00.00");

                // One pass flashes both assemblies; the downconverter at specifier 1:1 is reported
                // under VSA 2.
                run.Run("-f", digitizer, downconverter, "-p");

                Assert.Equal(0, run.ExitCode);
                Assert.Contains("start upgrading process...", run.Log);
                Assert.Contains("| Downconverter, VSA 2, 0062.01, 1:1, 02.00.00.00, 02.01.00.00, Updated", run.Windows);
                Assert.Equal("03.01.00.00", run.RevisionOf("Digitizer"));
                Assert.Equal("02.01.00.00", run.RevisionOf("Downconverter"));
                // No process is left with HWStatus Fail after the pass.
                Assert.DoesNotContain("HWStatus=\"Fail\"", File.ReadAllText(run.ConfigFile));
                // Rapid blinking starts just before the downconverter's update request, and the
                // LED is switched off afterwards.
                Assert.Contains("Module 1 (bus 4, device 0) LED: BlinkRapid" + Environment.NewLine +
                                "Information: SendAssemblyUpdateRequest: Starting update for Downconverter", run.Trace);
                Assert.Contains("Module 1 (bus 4, device 0) LED: Off", run.Trace);
            }
        }

        [Fact]
        public void TheTransceiverLedBlinksWhileItsAssembliesAreFlashed()
        {
            using (UpdateRun run = new UpdateRun(UpdateRun.SampleAssemblies, "PhysicsServer", "ModelNumber=M9410A", "DefaultConfig=TRX"))
            {
                run.AddProcess("Name=TRX", "DisplayName=TRx", "PhysicsImplementation=PhysicsServer", "PhysicsConfigurationName=M9410A",
                               "HostIdEnabled=true", "HostIdModel=M9410A", "HostIdSerialNumber=MY001");
                string fec = run.Dir.Write(Fec, "rev=01.02.03.04");

                run.Run("-f", fec);

                Assert.Equal(0, run.ExitCode);
                string trace = run.Trace;
                int blinking = trace.IndexOf("TRx M9410A MY001 LED: LED_BLINKING", StringComparison.Ordinal);
                int flashed = trace.IndexOf("Front End Controller updated to 01.02.03.04", StringComparison.Ordinal);
                int off = trace.IndexOf("TRx M9410A MY001 LED: LED_OFF", StringComparison.Ordinal);
                // The index order proves that blinking starts before the FEC flash and that the
                // LED goes off after it; each index must be found, and the trace is shown on
                // failure.
                Assert.True(0 <= blinking && blinking < flashed && flashed < off, trace);
            }
        }
    }
}
