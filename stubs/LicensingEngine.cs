// Stand-in for the licensing engine (Keysight.Ccl.Licensing.Api, .Api.Full) and the instrument's
// SCPI error type (Keysight.Ccl.Api). The engine starts, answers this host's id and its license
// folder, and refuses every license: it has no installed feature definitions, TryValidate is
// false, and a .lic file written into its LicensePath is never accepted. Nothing makes it grant one.
using System;
using System.Collections.Generic;
using System.IO;

namespace Keysight.Ccl.Licensing.Api
{
    /// <summary>
    /// The license engine could not be reached
    /// </summary>
    public class LicenseServerConnectionFailureException : Exception
    {
        public LicenseServerConnectionFailureException(string message)
            : base(message)
        {
        }
    }
}

namespace Keysight.Ccl.Licensing.Api.Full
{
    using Keysight.Ccl.Licensing.Api;

    /// <summary>
    /// A license as the engine describes it
    /// </summary>
    public class AgilentLicense
    {
        private const string Permanent = "permanent";

        public AgilentLicense(string feature, string version, string expirationDate = Permanent)
        {
            Feature = feature;
            Version = version;
            ExpirationDate = expirationDate;
            Signature = string.Empty;
            SerialNumber = string.Empty;
            IsUsableLocally = true;
        }

        public string Feature { get; private set; }
        public string Version { get; private set; }

        /// <summary>
        /// "permanent" or a date such as "31-dec-2030"
        /// </summary>
        public string ExpirationDate { get; private set; }

        /// <summary>
        /// The expiration date; DateTime.MaxValue for a permanent license
        /// </summary>
        public DateTime ExpirationDateAsDateTime
        {
            get { return ExpirationDate == Permanent ? DateTime.MaxValue : DateTime.Parse(ExpirationDate, System.Globalization.CultureInfo.InvariantCulture); }
        }

        public string Signature { get; private set; }
        public bool Transportable { get; private set; }
        public string SerialNumber { get; private set; }
        public bool IsServedRemotely { get; private set; }
        public bool IsUsableLocally { get; private set; }
        public bool IsCountedLicense { get; private set; }

        public override string ToString()
        {
            return Feature + " " + Version + " " + ExpirationDate;
        }
    }

    /// <summary>
    /// The engine. Its license folder is LicensePath (the UPDATEFPGA_LICENSE_PATH environment value
    /// where set, else Keysight\Licensing under the local application data folder).
    /// </summary>
    public static class AgilentLicenseProvider
    {
        /// <summary>
        /// The environment value that moves the license folder
        /// </summary>
        public const string LicensePathVariable = "UPDATEFPGA_LICENSE_PATH";

        private static readonly object _lock = new object();
        private static bool _connected;

        // The engine raises these for the licenses it accepts, and it accepts none.
#pragma warning disable 0067
        public static event Action<AgilentLicense> LicenseInstalledEvent;
        public static event Action<AgilentLicense> LicenseRemovedEvent;
        public static event Action<AgilentLicense> LicenseExpiredEvent;
        public static event Action TimeRollbackEvent;
#pragma warning restore 0067

        /// <summary>
        /// The license folder, ending with a directory separator so that names joined to it with
        /// a backslash stay inside it on this platform, too
        /// </summary>
        public static string LicensePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable(LicensePathVariable);
                if (string.IsNullOrEmpty(path))
                {
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Keysight", "Licensing");
                }
                return path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            }
        }

        /// <summary>
        /// This host's id: the machine name
        /// </summary>
        public static string HostId
        {
            get { return Environment.MachineName; }
        }

        /// <summary>
        /// Connects to the engine; its license folder is created when missing
        /// </summary>
        public static void Init()
        {
            lock (_lock)
            {
                try
                {
                    Directory.CreateDirectory(LicensePath);
                }
                catch (Exception ex)
                {
                    throw new LicenseServerConnectionFailureException("License folder " + LicensePath + " is not available: " + ex.Message);
                }
                _connected = true;
            }
        }

        /// <summary>
        /// Disconnects from the engine
        /// </summary>
        public static void Finish()
        {
            lock (_lock)
            {
                _connected = false;
            }
        }

        /// <summary>
        /// The licenses the engine accepts: none
        /// </summary>
        public static IEnumerable<AgilentLicense> InstalledFeatureDefinitions()
        {
            CheckConnected();
            return new AgilentLicense[0];
        }

        /// <summary>
        /// Whether the license validates: never
        /// </summary>
        public static bool TryValidate(string feature, string version)
        {
            CheckConnected();
            return false;
        }

        private static void CheckConnected()
        {
            if (!_connected)
            {
                throw new LicenseServerConnectionFailureException("Not connected to the license engine");
            }
        }
    }
}

namespace Keysight.Ccl.Api
{
    /// <summary>
    /// SCPI error numbers
    /// </summary>
    public enum ScpiStatusNumber
    {
        CommandError = -100,
    }

    /// <summary>
    /// An error reported to the instrument's remote user as a SCPI error
    /// </summary>
    public class InstrumentException : Exception
    {
        public InstrumentException(ScpiStatusNumber status, Exception innerException)
            : base(string.Format("{0}, {1}", (int)status, status), innerException)
        {
        }
    }
}
