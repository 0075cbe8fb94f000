using System;



namespace Agilent.SA.Utility
{
    /// <summary>
    /// StatusReporter class exposes interfaces for different
    /// type of messages to be used by the startup/program
    /// </summary>
    internal interface IStatusReporter
    {
        /// <summary>
        /// Report methods that fail abruptly; instrument must exit upon later
        /// </summary>
        /// <param name="method">Method failed</param>
        /// <param name="taskDescription">Task being performed when the failure occurred</param>
        /// <param name="ex">Exception thrown</param>
        void ReportException(string method, string taskDescription, Exception ex);


        /// <summary>
        /// Method to report concise status information
        /// </summary>
        /// <param name="statusMsg">Status Message</param>
        void ReportStatusSummary(string statusMsg);


        /// <summary>
        /// Method to report verbose status information
        /// </summary>
        /// <param name="statusMsg">Status Message</param>
        void ReportStatusDetail(string statusMsg);


        /// <summary>
        /// Method to write status information to the log file
        /// </summary>
        /// <param name="msg">Message to write to file</param>
        void WriteToLogFile(string msg);


        /// <summary>
        /// Method to write status information line to the log file
        /// </summary>
        /// <param name="msg">Message to write to line in file</param>
        void WriteLineToLogFile(string msg);


        /// <summary>
        /// Method to report FPGA status
        /// </summary>
        /// <param name="hwAssembly">HW Assembly identifier</param>
        /// <param name="fpgaStatus">FPGA Status</param>
        void ReportFpgaStatus(HWAssembly hwAssembly, FpgaUpdateStatusEnum fpgaStatus);


        /// <summary>
        /// Adjust the failure to take specified corrective actions
        /// </summary>
        /// <param name="hwa">Failed hardware assembly</param>
        void ReportFailureActions(HWAssembly hwa);
    }
}
