using System;
using System.Diagnostics;
using System.Text;
using System.Management;

using Xsa.InstConfiguration;

using Agilent.SA.InstInterfaces;
using Agilent.SA.SystemApplication;
using Agilent.Sa.SystemBase;
using Agilent.SA.Utility;

using Keysight.SA.InstConfInterfaces;


namespace Agilent.Sa.SystemBase
{
    /// <summary>
    /// This class manages the instrument configuration for the xSA platform application. Adding this
    /// instrument-specific derivation of XsaConfigInstanceBase enables all the platform classes
    /// '#if appSpecific_INSTRUMENT' compiler directives that exist to run correctly.  The default
    /// class is defined in the PSP codebase.
    /// </summary>
    /// <remarks>
    /// This class should never be constructed outside itself.  The CreateInstnace() method must
    /// be used to obey the singleton patern protocol.
    /// 
    /// This object is not IXsaConfigurationControl-based but is specific to this instrument
    /// instance.
    /// </remarks>
    ///

    internal class xSAConfiguration : XsaConfigInstanceBase
    {

        // ***************
        // * Constructor *
        // ***************

        // Static constructor is called at or before the first access to any static member or the class's constructor.
        // http://msdn.microsoft.com/en-us/library/k9x6w0hc(VS.80).aspx
        // A static constructor is not run if the class does not in fact receive any static calls, ie the constructor
        // is not called as part of general instantiation usage.
        static xSAConfiguration()
        {
            // Register this class for automated static reset during unit testing
            StaticResetHandler.Register(typeof(xSAConfiguration), Reset);
        }

        /// <summary>
        /// This class must never be constructed outside the base class.  The
        /// InstanceBase.CreateInstance() must be used to obey the singleton patern.
        /// </summary>
        /// <param name="currentConfig">unique current config name</param>
        /// <param name="configFile">current config path and name</param>
        /// <param name="statusReporter">instance of UpdateConfigRacHelper defined below, this instrument
        /// class requires this base class.</param>
        private xSAConfiguration(string currentConfig, string configFile, IRacHelper statusReporter)
            : base(currentConfig, configFile, statusReporter)
        {
        }
        
        /// <summary>
        /// This public access to the base class is required.  This class can never be static.
        /// </summary>
        internal static xSAConfiguration CreateInstance(string currentConfig, string configFile = null, bool addService = true)
        {
            // Reuses an existing base-class instance if there is one, so the constructor arguments
            // only take effect on the first creation.
            xSAConfiguration inst = TheInstance as xSAConfiguration;
            if (inst == null)
            {
                inst = new xSAConfiguration(currentConfig, configFile, new UpdateConfigRacHelper());
            }

            // Register the service instance with the framework.
            if(addService)
                InstrumentServiceProvider.AddService<IxSAConfiguration>(inst.PublicInterface);

            return inst;
        }

        internal static IxSAConfiguration Instance
        {
            // Reads the base-class singleton with no null check. Check IsLoaded before calling
            // this.
            get { return XsaConfigInstanceBase.TheInstance.PublicInterface; }
        }

        internal static IxSAConfigMaintenance MaintenanceInstance
        {
            get { return XsaConfigInstanceBase.TheInstance.MaintenanceInterface; }
        }

        internal static bool IsLoaded
        {
            get { return XsaConfigInstanceBase.ConfigIsLoaded; }
        }

        /// <summary>
        /// Registered with StaticResetHandler in the static constructor, so unit tests can clear
        /// the singleton state between runs.
        /// </summary>
        internal static void Reset()
        {
            XsaConfigInstanceBase.ResetStatics();
        }
    }

    /// <summary>
    /// This class presents specifics of the GET config mechanism.  
    /// </summary>
    internal class UpdateConfigRacHelper : IRacHelper
    {
        private static TraceSwitch m_debug = new TraceSwitch("RegAndConfigHelper", "Control debug output from RegHelper and ReadWriteConfig utilities");
        /// <summary>
        /// Used as the Windows event log source for both warnings and errors.
        /// </summary>
        private const string _eventSource = "UpdateFPGA";
        
        public TraceSwitch DebugSwitch
        {
            get { return m_debug; }
        }

        internal static IStatusReporter StatusReporter { get; set; }

        #region IRacHelper Members
        public UpdateConfigRacHelper()
        {
        }

        public void OnProductNameValueAccessError(string unknownMsg)
        {
        }

        /// <summary>
        /// NoPost drops the message entirely. Any other level writes it to the status log, if a
        /// reporter is set, and to the event log.
        /// </summary>
        public void PostDebugWarning(string codeSegment, string msg, RegAndConfigHelper.PostInstErrorEnum postInstError)
        {
            if (postInstError != RegAndConfigHelper.PostInstErrorEnum.NoPost)
            {
                string outMsg = string.Format("[{0}] {1}: {2}", postInstError, codeSegment, msg);

                if (StatusReporter != null)
                {
                    StatusReporter.WriteLineToLogFile(outMsg);
                }

                // EventLog.WriteEntry can throw, for example when the source cannot be created
                // without rights. Any failure is swallowed so that reporting never stops the
                // caller.
                try
                {
                    EventLog.WriteEntry(_eventSource, outMsg, EventLogEntryType.Warning);
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Sent through PostDebugException with no exception and no assert, so errors are handled
        /// in one place.
        /// </summary>
        public void PostDebugError(string codeSegment, string msg, RegAndConfigHelper.PostInstErrorEnum postInstError)
        {
            PostDebugException(codeSegment, msg, null, false, postInstError);
        }

        /// <summary>
        /// The assert flag is not read in this method.
        /// </summary>
        public void PostDebugException(string codeSegment, string msg, Exception ex, bool assert, RegAndConfigHelper.PostInstErrorEnum postInstError)
        {
            StringBuilder reportMsg = new StringBuilder();
            reportMsg.Append(codeSegment + ": " + msg);
            // When an exception is given, its type, message and stack trace go into the event log
            // and the status log. The Trace output gets only the short message.
            if (ex != null)
            {
                reportMsg.AppendLine();
                reportMsg.Append(ex.GetType().Name + ": " + ex.Message);
                reportMsg.AppendLine();
                reportMsg.Append(ex.StackTrace);
            }

            if (postInstError != RegAndConfigHelper.PostInstErrorEnum.NoPost)
            {
                string outMsg = string.Format("[{0}] {1}: {2}", postInstError, codeSegment, msg);
                Trace.WriteLine(outMsg);
                try
                {
                    EventLog.WriteEntry(_eventSource, reportMsg.ToString(), EventLogEntryType.Error);
                }
                catch
                {

                }

                if (StatusReporter != null)
                {
                    StatusReporter.WriteLineToLogFile(string.Format("[{0}] {1}", postInstError, reportMsg.ToString()));
                }
            }
        }

        public void ReportDebugStatus(string codeSegment, string msg)
        {
            Trace.WriteLine(msg, codeSegment);
        }
        #endregion
    }
}
