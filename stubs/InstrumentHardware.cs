// Stand-in for the instrument hardware ("Physics"): the FPGA capability flags and the assembly
// update model. It answers from a simulated-instrument file instead of a device: the file
// SimulatedInstrument.xml in the folder the hardware model is built from (the process
// configuration's PhysicsPath, relative to the exe folder unless rooted) lists the assemblies
// (description, hardware id, revision, specifier). A query reads that file; an update "flashes" a
// readable, non-empty data file and records its revision ("rev=..." in the file, else the
// <name>_<hwId>_<rev> part of its name) in the file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Agilent.Physics;
using Agilent.SAPhysics.AssemblyUpdate;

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

    /// <summary>
    /// Chassis and slot of the module a hardware model is built for
    /// </summary>
    public class ConstructionSpecifier
    {
        public ConstructionSpecifier(ushort chassis, ushort slot)
        {
        }
    }

    /// <summary>
    /// Builds the hardware model of the instrument, one per process: here, the simulated
    /// instrument found in the HADS folder.
    /// </summary>
    public class SAHardwareControlFactory
    {
        #region Fields + Properties

        private static readonly SAHardwareControlFactory _instance = new SAHardwareControlFactory();
        private readonly Hashtable _algorithmBuilders = new Hashtable();

        public static SAHardwareControlFactory Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// True once the hardware of the last Construct was found
        /// </summary>
        public bool HardwareVerified { get; private set; }

        /// <summary>
        /// Why the last Construct found no hardware; empty when it did
        /// </summary>
        public string ConstructionErrors { get; private set; } = string.Empty;

        /// <summary>
        /// Request builders of the constructed hardware, by request name
        /// </summary>
        public Hashtable AlgorithmBuilders
        {
            get { return _algorithmBuilders; }
        }

        #endregion

        #region Public Methods

        public void Construct(string hadsPath, string modelNumber, string physicsFamily, string[] hwOptions, int flags)
        {
            Construct(hadsPath, modelNumber, physicsFamily, hwOptions, string.Empty, new List<ConstructionSpecifier>(), flags);
        }

        public void Construct(string hadsPath, string modelNumber, string physicsFamily, string[] hwOptions, string serialNumber,
                              List<ConstructionSpecifier> specifiers, int flags)
        {
            _algorithmBuilders.Clear();
            try
            {
                _algorithmBuilders[AssemblyUpdateRequest.RequestName] = new SimulatedInstrument(hadsPath);
                HardwareVerified = true;
                ConstructionErrors = string.Empty;
            }
            catch (Exception ex)
            {
                HardwareVerified = false;
                ConstructionErrors = ex.Message;
            }
        }

        public void Shutdown()
        {
            _algorithmBuilders.Clear();
            HardwareVerified = false;
        }

        #endregion
    }

    /// <summary>
    /// The in-process physics server: serves requests with the builders it was started with
    /// </summary>
    public class PhysicsServer
    {
        private readonly Hashtable _algorithmBuilders;
        private bool _running;

        public PhysicsServer(Hashtable algorithmBuilders)
        {
            _algorithmBuilders = new Hashtable(algorithmBuilders);
        }

        public void Init()
        {
            _running = true;
        }

        public void Stop()
        {
            _running = false;
        }

        internal object GetBuilder(string name)
        {
            return _running ? _algorithmBuilders[name] : null;
        }
    }

    /// <summary>
    /// Creates requests served by a physics server
    /// </summary>
    public class PhysicsRequestFactory
    {
        private readonly PhysicsServer _server;

        public PhysicsRequestFactory(PhysicsServer server)
        {
            _server = server;
        }

        /// <summary>
        /// A new request of the given name, or null when the server has no builder for it
        /// </summary>
        public object ConstructRequest(string name)
        {
            SimulatedInstrument instrument = _server.GetBuilder(name) as SimulatedInstrument;
            return instrument == null ? null : new AssemblyUpdateRequest(instrument);
        }
    }

    /// <summary>
    /// The simulated instrument: its assemblies are the Assembly elements of its file
    /// </summary>
    internal class SimulatedInstrument
    {
        internal const string FileName = "SimulatedInstrument.xml";

        /// <summary>
        /// Flash speed of the simulated hardware
        /// </summary>
        private const long FlashBytesPerSecond = 1024 * 1024;

        private static readonly object _fileLock = new object();
        private readonly string _file;

        /// <summary>
        /// Throws when the folder holds no readable instrument file
        /// </summary>
        public SimulatedInstrument(string hadsPath)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, hadsPath.Replace('\\', Path.DirectorySeparatorChar));
            _file = Path.Combine(folder, FileName);
            Load();
        }

        private XmlDocument Load()
        {
            XmlDocument doc = new XmlDocument();
            lock (_fileLock)
            {
                doc.Load(_file);
            }
            return doc;
        }

        /// <summary>
        /// The assemblies of the instrument
        /// </summary>
        internal ArrayList Query()
        {
            ArrayList targets = new ArrayList();
            foreach (XmlElement element in Load().DocumentElement.SelectNodes("Assembly"))
            {
                TargetAssembly target = new TargetAssembly();
                target.TargetDescription = element.GetAttribute("Description");
                target.TargetHardwareIdRev = element.GetAttribute("HardwareId");
                target.TargetRevision = element.GetAttribute("Revision");
                target.TargetSpecifier = element.GetAttribute("Specifier");
                targets.Add(target);
            }
            return targets;
        }

        /// <summary>
        /// Writes the data file into the target assembly and records its revision. Returns the
        /// error, or null on success.
        /// </summary>
        internal string Update(TargetAssembly target, string dataFileName)
        {
            FileInfo data = new FileInfo(dataFileName);
            if (!data.Exists || data.Length == 0)
            {
                return "Data file " + dataFileName + " is missing or empty";
            }
            byte[] header = new byte[(int)Math.Min(data.Length, 4096)];
            using (FileStream stream = data.OpenRead())
            {
                stream.Read(header, 0, header.Length);
            }

            Thread.Sleep((int)(data.Length * 1000 / FlashBytesPerSecond));
            lock (_fileLock)
            {
                XmlDocument doc = Load();
                foreach (XmlElement element in doc.DocumentElement.SelectNodes("Assembly"))
                {
                    if (element.GetAttribute("Description") == target.TargetDescription &&
                        element.GetAttribute("HardwareId") == target.TargetHardwareIdRev &&
                        element.GetAttribute("Specifier") == target.TargetSpecifier)
                    {
                        element.SetAttribute("Revision", RevisionOf(data.Name, Encoding.ASCII.GetString(header), element.GetAttribute("Revision")));
                        doc.Save(_file);
                        return null;
                    }
                }
            }
            return "No assembly " + target.TargetDescription + " (" + target.TargetHardwareIdRev + ") at " + target.TargetSpecifier;
        }

        private static string RevisionOf(string fileName, string header, string unknown)
        {
            Match match = Regex.Match(header, @"rev=([0-9.]+)");
            if (!match.Success)
            {
                match = Regex.Match(fileName, @"^[^_]+_[^_]+_([0-9]+(\.[0-9]+){3,})");
            }
            return match.Success ? match.Groups[1].Value : unknown;
        }
    }
}

namespace Agilent.SAPhysics.AssemblyUpdate
{
    /// <summary>
    /// Handler of a finished request: msvc is its CompleteEventArgs
    /// </summary>
    public delegate void CompleteHandler(object sender, object msvc);

    public enum CommandEnum
    {
        Query,
        Update,
    }

    /// <summary>
    /// Adapts a handler to the request's Complete event
    /// </summary>
    public static class AssemblyUpdateShim
    {
        public static CompleteHandler Create(CompleteHandler handler)
        {
            return handler;
        }
    }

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

    /// <summary>
    /// Result of a request: empty ResultInformation on success, the error(s) otherwise
    /// </summary>
    public class CompleteEventArgs
    {
        public object[] ResultInformation { get; set; } = new object[0];
        public CommandEnum CommandExecuted { get; set; }
        public ArrayList TargetAssemblies { get; set; }
    }

    /// <summary>
    /// Queries the assemblies of the instrument or updates one of them. Process() runs the
    /// command on a pool thread and raises Complete once when it is done.
    /// </summary>
    public class AssemblyUpdateRequest
    {
        internal const string RequestName = "AssemblyUpdate";

        private readonly SimulatedInstrument _instrument;

        internal AssemblyUpdateRequest(SimulatedInstrument instrument)
        {
            _instrument = instrument;
        }

        public event CompleteHandler Complete;

        public CommandEnum Command { get; set; }
        public string DataFileName { get; set; }
        public TargetAssembly TargetLocation { get; set; }

        public void Process()
        {
            CommandEnum command = Command;
            string dataFileName = DataFileName;
            TargetAssembly target = TargetLocation;
            ThreadPool.QueueUserWorkItem(state =>
            {
                CompleteEventArgs result = new CompleteEventArgs();
                result.CommandExecuted = command;
                result.TargetAssemblies = new ArrayList();
                try
                {
                    string error = null;
                    if (command == CommandEnum.Query)
                    {
                        result.TargetAssemblies = _instrument.Query();
                    }
                    else
                    {
                        error = _instrument.Update(target, dataFileName);
                    }
                    result.ResultInformation = error == null ? new object[0] : new object[] { error };
                }
                catch (Exception ex)
                {
                    result.ResultInformation = new object[] { ex.Message };
                }

                CompleteHandler complete = Complete;
                if (complete != null)
                {
                    complete(this, result);
                }
            });
        }
    }
}
