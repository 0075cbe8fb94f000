// Stand-in for the instrument's platform services (event-log publisher and the other system
// helpers the program calls). It does their work on this machine: messages go to Trace and, where
// the platform allows, to the event log.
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
