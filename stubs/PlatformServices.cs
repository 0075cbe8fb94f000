// Stand-in for the instrument's platform services (event-log publisher and the other system
// helpers the program calls). It does their work on this machine: messages go to Trace and, where
// the platform allows, to the event log. PowerManagement never reboots or shuts this machine down:
// it reports what it was asked to do.
using System;
using System.Diagnostics;

namespace Agilent.SA.SystemInternal
{
    /// <summary>
    /// Publishes messages to the event log under <see cref="LogEntrySource"/>, and to Trace.
    /// </summary>
    public class MessageLogger
    {
        #region Fields + Properties

        private static readonly MessageLogger _instance = new MessageLogger();
        private static string _logEntrySource = "Application";

        /// <summary>
        /// The one publisher of this process
        /// </summary>
        public static MessageLogger Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Event source the entries are written under
        /// </summary>
        public static string LogEntrySource
        {
            get { return _logEntrySource; }
            set { _logEntrySource = value; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Writes a message with the given entry type
        /// </summary>
        public void PublishData(string msg, EventLogEntryType type)
        {
            Trace.WriteLine(msg, type.ToString());
            try
            {
                EventLog.WriteEntry(_logEntrySource, msg, type);
            }
            catch (Exception)
            {
                // no event log on this platform; Trace already has the message
            }
        }

        /// <summary>
        /// Writes a message with the given entry type
        /// </summary>
        public void Publish(string msg, EventLogEntryType type)
        {
            PublishData(msg, type);
        }

        /// <summary>
        /// Writes a message and the full exception, with stack trace, as an error
        /// </summary>
        public void PublishException(string msg, Exception ex)
        {
            PublishData(msg + Environment.NewLine + ExceptionToFormattedString(ex), EventLogEntryType.Error);
        }

        /// <summary>
        /// The exception and its inner exceptions, each with type, message and stack trace
        /// </summary>
        public static string ExceptionToFormattedString(Exception ex)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                sb.AppendLine(e.GetType().FullName + ": " + e.Message);
                sb.AppendLine(e.StackTrace);
            }
            return sb.ToString();
        }

        #endregion
    }
}

namespace Agilent.SA.InstInterfaces
{
    using System.Collections.Generic;

    /// <summary>
    /// Services of the application, one per interface type
    /// </summary>
    public static class InstrumentServiceProvider
    {
        private static readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        /// <summary>
        /// Registers the service under T, replacing any earlier one
        /// </summary>
        public static void AddService<T>(T service)
        {
            lock (_services)
            {
                _services[typeof(T)] = service;
            }
        }

        /// <summary>
        /// The service registered under T, or null
        /// </summary>
        public static T GetService<T>() where T : class
        {
            lock (_services)
            {
                object service;
                return _services.TryGetValue(typeof(T), out service) ? (T)service : null;
            }
        }

        /// <summary>
        /// Drops every registered service
        /// </summary>
        public static void Clear()
        {
            lock (_services)
            {
                _services.Clear();
            }
        }
    }

    /// <summary>
    /// Reset callbacks of classes with static state, for unit testing
    /// </summary>
    public static class StaticResetHandler
    {
        private static readonly Dictionary<Type, Action> _resetActions = new Dictionary<Type, Action>();

        public static void Register(Type type, Action reset)
        {
            lock (_resetActions)
            {
                _resetActions[type] = reset;
            }
        }
    }
}

namespace Agilent.SA.Utils
{
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;

    /// <summary>
    /// Locations of installed programs
    /// </summary>
    public static class UserUtil
    {
        /// <summary>
        /// The Program Files folder (the ProgramFiles environment value where it is set)
        /// </summary>
        public static string GetProgramFilesPath()
        {
            string path = Environment.GetEnvironmentVariable("ProgramFiles");
            return string.IsNullOrEmpty(path) ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) : path;
        }

        /// <summary>
        /// Full path of the folder under either Program Files folder, or null when it is in neither
        /// </summary>
        public static string FindFolderInProgramFiles(string folder)
        {
            return FindInProgramFiles(folder, Directory.Exists);
        }

        /// <summary>
        /// Full path of the file under either Program Files folder, or null when it is in neither
        /// </summary>
        public static string FindFileInProgramFiles(string file)
        {
            return FindInProgramFiles(file, File.Exists);
        }

        private static string FindInProgramFiles(string relativePath, Func<string, bool> exists)
        {
            foreach (string root in ProgramFilesFolders())
            {
                string path = Path.Combine(root, relativePath.TrimStart('\\'));
                if (exists(path))
                {
                    return path;
                }
            }
            return null;
        }

        private static IEnumerable<string> ProgramFilesFolders()
        {
            yield return GetProgramFilesPath();
            string x86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            if (!string.IsNullOrEmpty(x86))
            {
                yield return x86;
            }
        }
    }

    /// <summary>
    /// Ends the running signal analyzer application
    /// </summary>
    public class TermXsa
    {
        private const string XsaProcessName = "Agilent.SA.xSA";

        /// <summary>
        /// Asks every analyzer process to close and, if waitForExit, blocks until each has exited
        /// </summary>
        public TermXsa(bool waitForExit)
        {
            foreach (Process process in Process.GetProcessesByName(XsaProcessName))
            {
                process.CloseMainWindow();
                if (waitForExit)
                {
                    process.WaitForExit();
                }
            }
        }
    }

    /// <summary>
    /// Version and description of an assembly
    /// </summary>
    public static class AssemblyUtil
    {
        public static string GetVersion(Assembly assembly)
        {
            AssemblyFileVersionAttribute fileVersion = (AssemblyFileVersionAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyFileVersionAttribute));
            return fileVersion != null ? fileVersion.Version : assembly.GetName().Version.ToString();
        }

        public static string GetDescription(Assembly assembly)
        {
            AssemblyDescriptionAttribute description = (AssemblyDescriptionAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyDescriptionAttribute));
            return description != null ? description.Description : string.Empty;
        }
    }
}

namespace Keysight.SA.Ccl.SystemManagement
{
    /// <summary>
    /// Processes of this machine
    /// </summary>
    public static class ProcessControl
    {
        /// <summary>
        /// True when a process of that name (".exe" optional) runs
        /// </summary>
        public static bool IsProcessRunning(string processName)
        {
            string name = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? processName.Substring(0, processName.Length - 4) : processName;
            return Process.GetProcessesByName(name).Length > 0;
        }
    }

    /// <summary>
    /// Reboot and shutdown of the instrument: reported to the console and Trace, never performed
    /// </summary>
    public static class PowerManagement
    {
        public static void RebootSystem(bool forceAppClose)
        {
            Report("reboot", forceAppClose);
        }

        public static void ShutdownSystem(bool forceAppClose)
        {
            Report("shutdown", forceAppClose);
        }

        private static void Report(string action, bool forceAppClose)
        {
            string message = string.Format("PowerManagement: {0} requested (force application close: {1}); not performed on this machine.", action, forceAppClose);
            Console.WriteLine(message);
            Trace.WriteLine(message);
        }
    }
}
