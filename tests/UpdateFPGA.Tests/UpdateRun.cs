using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Agilent.Sa.SystemBase;
using Agilent.Sa.Utility;
using Agilent.SA.SystemApplication;
using Agilent.SA.Utility;

namespace UpdateFPGA.Tests
{
    /// <summary>
    /// Runs UpdateFPGA's Main in this process on a simulated instrument of its own: a copy of the sample
    /// configuration whose process configurations point at a temp folder holding SimulatedInstrument.xml,
    /// and a platform written to InstalledConfig.xml beside the exe (restored, or removed from a shadow
    /// copy, afterwards), with the launcher stand-in LaunchXSA.exe beside it too. A "user" closes the
    /// windows that wait for one; the console, Trace, log file and the text of every window seen are kept.
    /// </summary>
    internal sealed class UpdateRun : IDisposable
    {
        internal const string SampleAssemblies =
            "<Assembly Description='Front End Controller' HardwareId='0041.01' Revision='01.00.00.00' Specifier='0:1' />" +
            "<Assembly Description='LO Synthesizer' HardwareId='0029.04' Revision='02.01.00.03' Specifier='0:2' />" +
            "<Assembly Description='Digital IF' HardwareId='0034.03' Revision='02.00.00.07' Specifier='0:3' />";

        private static readonly string InstalledConfig = Path.Combine(Path.GetDirectoryName(typeof(Update).Assembly.Location), "InstalledConfig.xml");
        private static readonly string Launcher = Path.Combine(Path.GetDirectoryName(typeof(Update).Assembly.Location), "LaunchXSA.exe");

        public readonly TempFolder Dir = new TempFolder();
        public readonly string ConfigFile;
        private readonly string _platform;
        private bool _processesAdded;

        public int ExitCode;
        public string Console;
        public string Trace;
        public string Log;
        private readonly Dictionary<Form, string> _windows = new Dictionary<Form, string>();

        /// <param name="assemblies">Assembly elements of the simulated instrument</param>
        /// <param name="platform">PhysicsImpl of InstalledConfig.xml</param>
        /// <param name="instrument">Attributes set on the configuration root, "name=value"</param>
        public UpdateRun(string assemblies = SampleAssemblies, string platform = "PhysicsServer", params string[] instrument)
        {
            _platform = platform;
            Dir.Write("SimulatedInstrument.xml", "<SimulatedInstrument>" + assemblies + "</SimulatedInstrument>");
            ConfigFile = ConfigurationTests.CopyOfSampleConfig(Dir);
            XmlDocument doc = new XmlDocument();
            doc.Load(ConfigFile);
            foreach (XmlElement process in doc.DocumentElement.SelectNodes("ProcessConfiguration"))
            {
                process.SetAttribute("PhysicsPath", Dir.Path);
            }
            doc.DocumentElement.SetAttribute("PhysicsImplementation", platform);
            // no licence service runs here: its wait is skipped unless a test turns it on
            doc.DocumentElement.SetAttribute("SecureStorageInitialized", "false");
            foreach (string attribute in instrument)
            {
                string[] nameValue = attribute.Split(new[] { '=' }, 2);
                doc.DocumentElement.SetAttribute(nameValue[0], nameValue[1]);
            }
            doc.Save(ConfigFile);
        }

        /// <summary>Adds an enabled process configuration with the given attributes, the first one in place of the sample's</summary>
        public UpdateRun AddProcess(params string[] attributes)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(ConfigFile);
            if (!_processesAdded)
            {
                foreach (XmlNode sample in doc.DocumentElement.SelectNodes("ProcessConfiguration"))
                {
                    doc.DocumentElement.RemoveChild(sample);
                }
                _processesAdded = true;
            }
            XmlElement process = doc.CreateElement("ProcessConfiguration");
            process.SetAttribute("Enabled", "true");
            process.SetAttribute("PhysicsPath", Dir.Path);
            foreach (string attribute in attributes)
            {
                string[] nameValue = attribute.Split(new[] { '=' }, 2);
                process.SetAttribute(nameValue[0], nameValue[1]);
            }
            doc.DocumentElement.AppendChild(process);
            doc.Save(ConfigFile);
            return this;
        }

        /// <summary>Type name and text (with list rows) of each window seen, as last seen</summary>
        public string Windows
        {
            get { return string.Join(Environment.NewLine, _windows.Values); }
        }

        /// <summary>Revision of the simulated assembly of that description after the run</summary>
        public string RevisionOf(string description)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(Dir.Path, "SimulatedInstrument.xml"));
            return ((XmlElement)doc.SelectSingleNode("//Assembly[@Description='" + description + "']")).GetAttribute("Revision");
        }

        public UpdateRun Run(params string[] args)
        {
            xSAConfiguration.Reset();
            xSAConfiguration.CreateInstance("N/A", ConfigFile, true);
            SubInstrumentUpdate.m_statsData = new UpdateFpgaStatsData();
            typeof(SystemInfo).GetField("_initialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            typeof(ModuleLedControl).GetField("m_LedControl", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

            if (!File.Exists(Launcher))
            {
                // built into the test output folder, of which the exe may be a shadow copy
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LaunchXSA.exe"), Launcher);
            }
            string savedInstalledConfig = File.Exists(InstalledConfig) ? File.ReadAllText(InstalledConfig) : null;
            File.WriteAllText(InstalledConfig, "<InstalledConfig><PhysicsImpl>" + _platform + "</PhysicsImpl></InstalledConfig>");
            string savedDirectory = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(Dir.Path);
            TextWriter savedOut = System.Console.Out;
            StringWriter console = new StringWriter();
            StringWriter trace = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(trace);
            System.Console.SetOut(TextWriter.Synchronized(console));
            System.Diagnostics.Trace.Listeners.Add(listener);
            bool running = true;
            Thread user = new Thread(() =>
            {
                while (Volatile.Read(ref running))
                {
                    ActAsUser();
                    Thread.Sleep(50);
                }
            });
            user.IsBackground = true;
            user.Start();
            try
            {
                // Main runs on a thread of its own, as in its process: window messages it leaves queued die with it
                Thread main = new Thread(() => typeof(Update).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args }));
                main.SetApartmentState(ApartmentState.STA);
                main.Start();
                main.Join();
            }
            finally
            {
                Volatile.Write(ref running, false);
                user.Join();
                System.Diagnostics.Trace.Listeners.Remove(listener);
                System.Console.SetOut(savedOut);
                Directory.SetCurrentDirectory(savedDirectory);
                if (savedInstalledConfig == null)
                {
                    File.Delete(InstalledConfig);
                }
                else
                {
                    File.WriteAllText(InstalledConfig, savedInstalledConfig);
                }
                xSAConfiguration.Reset();
            }
            Console = console.ToString();
            // Main's last line gives the exit code (Environment.ExitCode is not kept in a test domain)
            ExitCode = int.Parse(Regex.Match(Console, "exiting with return code: (-?[0-9]+)").Groups[1].Value);
            Trace = trace.ToString();
            string logFile = Path.Combine(Dir.Path, (_platform == "RSA" || _platform == "PXA" ? _platform + "_" : string.Empty) + @"C:\Temp\UpdateFpgaLog.txt");
            Log = File.Exists(logFile) ? File.ReadAllText(logFile) : string.Empty;
            return this;
        }

        /// <summary>Notes each new window, and closes a message box or a status form that waits for the user</summary>
        private void ActAsUser()
        {
            Form[] forms;
            try
            {
                forms = Application.OpenForms.Cast<Form>().ToArray();
            }
            catch (Exception)
            {
                return;     // the program changed its windows meanwhile
            }
            foreach (Form form in forms.Where(f => f.IsHandleCreated))
            {
                try
                {
                    // the program's window loop may end meanwhile, so wait only a while for it
                    form.BeginInvoke(new Action(() =>
                    {
                        // a look queued before the window closed would find it emptied
                        if (form.IsDisposed || !form.Visible)
                        {
                            return;
                        }
                        _windows[form] = form.GetType().Name + ": " + TextOf(form);
                        if (form.GetType().Name == "MessageBoxForm" || (form is UpdateStatusForm && form.ControlBox))
                        {
                            form.Close();
                        }
                    })).AsyncWaitHandle.WaitOne(1000);
                }
                catch (Exception)
                {
                    // the window closed meanwhile
                }
            }
        }

        private static string TextOf(Control control)
        {
            StringBuilder sb = new StringBuilder(control.Text);
            ListView list = control as ListView;
            if (list != null)
            {
                foreach (ListViewItem item in list.Items)
                {
                    sb.Append(" | " + string.Join(", ", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text)));
                }
            }
            foreach (Control child in control.Controls)
            {
                sb.Append(" " + TextOf(child));
            }
            return sb.ToString();
        }

        public void Dispose()
        {
            Dir.Dispose();
        }
    }
}
