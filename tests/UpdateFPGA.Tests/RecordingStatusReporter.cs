/*
 * Keeps every status, log, exception and FPGA message as a string in Lines, in call order, so
 * tests can search what the update reported; exceptions keep only the method and message, and
 * assemblies appear in their string form.
 */
using System;
using System.Collections.Generic;
using Agilent.SA.Utility;

namespace UpdateFPGA.Tests
{
    /// <summary>
    /// Status reporter that keeps every line it is given, for the tests to read.
    /// </summary>
    internal class RecordingStatusReporter : IStatusReporter
    {
        public readonly List<string> Lines = new List<string>();

        public void ReportException(string method, string taskDescription, Exception ex) { Lines.Add(method + ": " + ex.Message); }
        public void ReportStatusSummary(string statusMsg) { Lines.Add(statusMsg); }
        public void ReportStatusDetail(string statusMsg) { Lines.Add(statusMsg); }
        public void WriteToLogFile(string msg) { Lines.Add(msg); }
        public void WriteLineToLogFile(string msg) { Lines.Add(msg); }
        /// <summary>
        /// The assembly is joined through its ToString, so the entry's text depends on that form.
        /// </summary>
        public void ReportFpgaStatus(HWAssembly hwAssembly, FpgaUpdateStatusEnum fpgaStatus) { Lines.Add(hwAssembly + ": " + fpgaStatus); }
        public void ReportFailureActions(HWAssembly hwa) { Lines.Add("failure " + hwa); }
    }
}
