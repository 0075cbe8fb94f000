/*
 * Builds a sorted index of FPGA image files for updating. It reads the first XML index file in a
 * directory that yields a valid entry or, if there is none, parses .xsvf and .bit file names of
 * the form <name>_<hwId>_<rev>; a second constructor parses a given file list directly. Entries go
 * into a SortedSet of FpgaIndexEntry, with duplicates reported and dropped, and after a load the
 * set is grouped by hardware id so GetEntries can return the candidates for one HWAssembly.
 * FpgaAssemblyEntry pairs an assembly with its index entry, and FpgaAssemblyEntryList keeps those
 * pairs sorted and rejects repeats. Parse messages also go to a static, lock-guarded log filtered
 * by the FpgaIndexLog trace switch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

using Agilent.SA.SystemInternal;

namespace Agilent.SA.Utility
{
    /// <summary>
    /// Pairs a hardware assembly with the index entry chosen for it; the comparison lets instances
    /// live in a SortedSet, where it also decides which pairs count as duplicates.
    /// </summary>
    internal class FpgaAssemblyEntry : IComparable<FpgaAssemblyEntry>
    {
        private HWAssembly m_hwAssembly;
        private FpgaIndexEntry m_indexEntry;

        public FpgaAssemblyEntry(HWAssembly hwAssembly, FpgaIndexEntry indexEntry)
        {
            this.m_hwAssembly = hwAssembly;
            this.m_indexEntry = indexEntry;
        }

        #region Properties

        public FpgaIndexEntry IndexEntry
        {
            get { return m_indexEntry; }
        }

        public HWAssembly PhysicsAssembly
        {
            get { return this.m_hwAssembly; }
        }

        #endregion Properties

        #region IComparable<FpgaAssemblyEntry> Members

        /// <summary>
        /// Orders first by the index entry's own comparison and, only on a tie, by the assembly's
        /// target specifier, so two pairs are equal only when both parts compare equal.
        /// </summary>
        public int CompareTo(FpgaAssemblyEntry other)
        {
            int result = this.m_indexEntry.CompareTo(other.m_indexEntry);
            if (result != 0) return result;
            result = this.m_hwAssembly._targetSpecifier.CompareTo(other.m_hwAssembly._targetSpecifier);
            return result;
        }

        #endregion IComparable<FpgaAssemblyEntry> Members

        #region ToString To Support Debugging

        /// <summary>
        /// Produces one debug line: the index entry text followed by the assembly's description,
        /// hardware id, revision and specifier.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(this.m_indexEntry.ToString());
            sb.Append("    " + m_hwAssembly._targetDescription);
            sb.Append("- HWId: "   + m_hwAssembly._targetHWIdRev);
            sb.Append(", Rev: "    + m_hwAssembly._targetRevision);
            sb.Append(", Specifier: " + m_hwAssembly._targetSpecifier);
            return sb.ToString();
        }

        #endregion ToString To Support Debugging
    }

    /// <summary>
    /// List of fpga assemblies and corresponding index entries.
    /// </summary>
    class FpgaAssemblyEntryList
    {
        /// <summary>
        /// Receives the duplicate notices from AddFpgaAssemblyEntry and the dump from
        /// ReportListContent.
        /// </summary>
        private IStatusReporter m_statusReporter;

        private SortedSet<FpgaAssemblyEntry> m_fpgaAssemblyList =
            new SortedSet<FpgaAssemblyEntry>();

        public FpgaAssemblyEntryList(IStatusReporter statusReporter)
        {
            this.m_statusReporter = statusReporter;
        }

        /// <summary>
        /// Returns the live set, not a copy, so callers that change it change this list.
        /// </summary>
        public SortedSet<FpgaAssemblyEntry> FpgaAssemblyEntryIndex
        {
            get { return this.m_fpgaAssemblyList; }
        }

        /// <summary>
        /// Contains on the SortedSet uses FpgaAssemblyEntry.CompareTo, so a pair equal in index
        /// entry and target specifier to one already present is reported and skipped; the first
        /// pair added is kept.
        /// </summary>
        public void AddFpgaAssemblyEntry(HWAssembly hwAssembly, FpgaIndexEntry indexEntry)
        {
            FpgaAssemblyEntry assemblyEntry = new FpgaAssemblyEntry(hwAssembly, indexEntry);

            if (m_fpgaAssemblyList.Contains(assemblyEntry))
            {
                string message = string.Format("FpgaAssemblyEntryList already contains an entry for {0}.", assemblyEntry.ToString());
                this.m_statusReporter.ReportStatusDetail(message);
                this.m_statusReporter.WriteLineToLogFile(message);
                return;
            }
            this.m_fpgaAssemblyList.Add(assemblyEntry);
        }

        /// <summary>
        /// One line per pair, in the set's sort order.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            
            foreach (var item in m_fpgaAssemblyList)
            {
                sb.AppendLine(item.ToString());
            }
            
            return sb.ToString();
        }

        /// <summary>
        /// Writes the count and the full list to the log file only; nothing goes to the status
        /// summary or detail.
        /// </summary>
        public void ReportListContent()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("FpgaAssemblyEntryList() total entry  " + this.m_fpgaAssemblyList.Count);
            sb.AppendLine(this.ToString());
            this.m_statusReporter.WriteLineToLogFile(sb.ToString());
        }
    }

    /// <summary>
    /// Class for fpga's.
    /// </summary>
    class FpgaFileIndex
    {
        #region Public Members

        private const string FpgaIndexFile_Extension = "xml";
        private const string FpgaIndexFile_SearchPattern = "*.xml";
        /// <summary>
        /// Shared by every load and report step below; both constructors set it first, before any
        /// parsing that may report.
        /// </summary>
        private IStatusReporter _statusReporter;

        /// <summary>
        /// Entries for all fpga hardware support (signal path) fpgas
        /// </summary>
        private SortedSet<FpgaIndexEntry> _fpgaIndex = new SortedSet<FpgaIndexEntry>();
        /// <summary>
        /// Groups entries by HardwareId. Both constructors fill it after loading.
        /// </summary>
        private SortedDictionary<string, SortedSet<FpgaIndexEntry>> _hwKeyToEntry = new SortedDictionary<string, SortedSet<FpgaIndexEntry>>();

        /// <summary>
        /// Tries the XML index first and falls back to file-name parsing only when that yields no
        /// entries; grouping runs only if one of the two produced entries, otherwise the
        /// hardware-id map stays empty and GetEntries returns null for every assembly.
        /// </summary>
        public FpgaFileIndex(string directory, IStatusReporter statusReporter)
        {
            this._statusReporter = statusReporter;
            bool loaded = this.LoadFpgaIndexData(directory);

            if (!loaded)
            {
                //
                // Could not load the fpga index from xml file in module.  So we try to parse the file names instead
                //
                this._statusReporter.ReportStatusSummary(UpdateCustomerText.NoValidFpgaIndexFile);
                string msg = "No valid FPGA index file, parsing file names to get assembly info";
                this._statusReporter.ReportStatusDetail(msg);
                this._statusReporter.WriteLineToLogFile(msg);

                // LoadFromFileNames returns false when the directory does not exist or no file
                // name parses.
                loaded = this.LoadFromFileNames(directory);
            }

            if (loaded)
            {
                this.GroupEntriesByHardwareId();
            }
        }

        /// <summary>
        /// Index of the given files, grouped by hardware id like the directory index.
        /// </summary>
        public FpgaFileIndex(List<string> fileList, IStatusReporter statusReporter)
        {
            // No XML index is consulted; each path in the list is parsed by name, and grouping
            // runs even when nothing parsed.
            this._statusReporter = statusReporter;
            this.ParseFileList(fileList);
            this.GroupEntriesByHardwareId();
        }

        public SortedSet<FpgaIndexEntry> FpgaIndex
        {
            get { return this._fpgaIndex; }
        }

        #endregion Public Members

        #region Log for File Parsing (and other Parse actions)

        /// <summary>
        /// Returns a snapshot array taken under the lock, so callers can read it while other
        /// threads keep logging.
        /// </summary>
        public static string[] ParseLog
        {
            get
            {
                lock (_parseLog)
                {
                    return (string[])_parseLog.ToArray();
                }
            }
        }

        /// <summary>
        /// Static, so messages from every FpgaFileIndex instance land in this single list; it also
        /// serves as the lock object for all access to itself.
        /// </summary>
        private static List<string> _parseLog = new List<string>();

        /// <summary>
        /// The default value 2 is TraceLevel.Warning, so unless configuration raises the level,
        /// errors and warnings are kept, Info messages are dropped, and LogEntryCreation, which
        /// needs Verbose, logs nothing.
        /// </summary>
        private static TraceSwitch _parseLogSwitch = new TraceSwitch("FpgaIndexLog", "Control the verbosity of the FPGA Index logging", "2");

        public static TraceSwitch ParseLogSwitch
        {
            get { return _parseLogSwitch; }
        }
        #endregion Log for File Parsing

        /// <summary>
        /// Looks up by the assembly's _targetHWIdRev against keys built from
        /// FpgaIndexEntry.HardwareId; returns the live grouped set, or null when no entry has that
        /// key.
        /// </summary>
        public SortedSet<FpgaIndexEntry> GetEntries(HWAssembly hwa)
        {
            string key = hwa._targetHWIdRev;
            if (this._hwKeyToEntry.ContainsKey(key))
            {
                return this._hwKeyToEntry[key];
            }
            return null;
        }


        #region Construct Private Methods

        /// <summary>
        /// Walks the sorted index once and adds each entry to the set for its hardware id, creating
        /// that set on first sight; each inner set stays sorted by the same comparison as the main
        /// index.
        /// </summary>
        private void GroupEntriesByHardwareId()
        {
            // Organise the entries by hwId and revision for later access
            foreach (FpgaIndexEntry entry in this._fpgaIndex)
            {
                string hwKey = entry.HardwareId;
                SortedSet<FpgaIndexEntry> hwEntries;
                if (this._hwKeyToEntry.ContainsKey(hwKey))
                {
                    hwEntries = this._hwKeyToEntry[hwKey];
                }
                else
                {
                    hwEntries = new SortedSet<FpgaIndexEntry>();
                    this._hwKeyToEntry.Add(hwKey, hwEntries);
                }

                hwEntries.Add(entry);
            }
        }

        /// <summary>
        /// Returns false for a null or empty directory. A missing directory or a failing file
        /// listing leaves the candidate list empty and so also gives false. Otherwise every *.xml
        /// file is tried in listing order, and the search stops at the first file that adds at
        /// least one entry.
        /// </summary>
        private bool LoadFpgaIndexData(string directory)
        {
            List<string> fpgaIndexFiles = new List<string>();

            if (string.IsNullOrEmpty(directory))
            {
                return false;
            }

            if (Directory.Exists(directory))
            {
                // Made absolute so the StartsWith test below and the directory handed to each
                // entry use the same full path.
                directory = Path.GetFullPath(directory);

                try
                {
                    foreach (string filename in Directory.GetFiles(directory, FpgaIndexFile_SearchPattern))
                    {
                        string fullname = filename;
                        // Directory.GetFiles returns paths built on the directory passed in, so
                        // this normally holds; Combine only runs for a name returned without that
                        // prefix.
                        if (!fullname.StartsWith(directory))
                        {
                            fullname = Path.Combine(directory, filename);
                        }
                        fpgaIndexFiles.Add(fullname);
                    }
                }
                catch (Exception exception)
                {
                    this._statusReporter.ReportException("LoadFpgaIndexData", "initializing FPGA Index info", exception);
                    LogParseException("LoadFpgaIndexData(), initialize data", exception);
                }
            }

            // Reports nothing when no XML files were found; the loop below then does nothing and
            // the method returns false.
            ReportXmlFilesFound(fpgaIndexFiles);

            foreach (string indexFile in fpgaIndexFiles)
            {
                string msg = "Attempting to parse fpgaIndex file: " + indexFile;
                LogParseInfo(msg);
                XmlDocument doc = new XmlDocument();
                // A malformed XML file is logged and skipped, and the next file is tried.
                try
                {
                    // Only XmlException is caught here; other failures from Load are not handled
                    // in this method.
                    doc.Load(indexFile);
                }
                catch (XmlException exception)
                {
                    this._statusReporter.ReportException("LoadFpgaIndexData", "parsing " + Path.GetFileName(indexFile), exception);
                    LogParseException("LoadFpgaIndexData(), parse " + Path.GetFileName(indexFile), exception);
                    continue;
                }

                // Selects top-level UpdateFPGA elements of the document; a valid XML file with
                // another root element adds nothing and the next file is tried.
                XmlNodeList nodeListUF = doc.SelectNodes("UpdateFPGA");
                if (nodeListUF.Count != 0)
                {
                    foreach (XmlElement elementUF in nodeListUF)
                    {
                        XmlNodeList nodeListTargetDevice = elementUF.SelectNodes("TargetDevice");
                        foreach (XmlElement elementTargetDevice in nodeListTargetDevice)
                        {
                            FpgaIndexEntry entry = new FpgaIndexEntry(elementTargetDevice, directory);

                            LogEntryCreation(entry, true);

                            // An entry missing its hardware id, revision or file name is reported
                            // and skipped rather than added.
                            if (string.IsNullOrEmpty(entry.HardwareId) || string.IsNullOrEmpty(entry.Revision) || string.IsNullOrEmpty(entry.Filename))
                            {
                                this._statusReporter.ReportStatusSummary(string.Format(UpdateCustomerText.InvalidFpgaIndexEntryFormat, Path.GetFileName(indexFile), entry));
                                string message = string.Format("Invalid FPGA Index entry in '{0}': {1}", Path.GetFileName(indexFile), entry);
                                this._statusReporter.WriteLineToLogFile(message);
                                LogParseError(message);
                            }
                            else if (!File.Exists(Path.Combine(directory, entry.Filename)))
                            {
                                this._statusReporter.ReportStatusSummary(string.Format(UpdateCustomerText.FpagIndexFileReferencesMissingFileFormat, entry, entry.Filename));
                                string message = string.Format("FPGA Index entry {0} references a missing file: {1}", entry, entry.Filename);
                                this._statusReporter.WriteLineToLogFile(message);
                                LogParseError(message);
                            }
                            else
                            {
                                AddFpgaIndexEntry(entry);
                            }
                        }
                        // Stops at the first UpdateFPGA element that yields entries; because the
                        // index only grows, this also ends the outer file loop below.
                        if (this._fpgaIndex.Count > 0)
                        {
                            ReportIndexFileLoaded(indexFile);
                            break;
                        }
                    }
                }

                if (this._fpgaIndex.Count > 0)
                {
                    break;
                }
            }

            return this._fpgaIndex.Count > 0;
        }

        private void ReportIndexFileLoaded(string indexFileFullname)
        {
            // Logs the summary and then the load order, numbering entries with two digits (#01,
            // #02, ... and #100 past 99) in the set's sort order, not the order they appeared in
            // the XML.
            this._statusReporter.ReportStatusSummary(string.Format(UpdateCustomerText.ParsedFpgaIndexFileFormat, Path.GetFileName(indexFileFullname), this._fpgaIndex.Count));
            string message = string.Format("Parsed FPGA index file '{0}', contains {1} entries for FPGA assemblies", Path.GetFileName(indexFileFullname), this._fpgaIndex.Count);
            this._statusReporter.ReportStatusDetail(message);
            this._statusReporter.WriteLineToLogFile(message);
            LogParseInfo(message);
            LogParseInfo("");
            LogParseInfo(string.Format("FPGAs will be updated from '{0}' in the following order:", Path.GetDirectoryName(indexFileFullname)));
            int i = 1;
            foreach (var entry in this._fpgaIndex)
            {
                string entryMessage = string.Format("#{0}: {1}", i.ToString("00"), entry.ToString(FpgaIndexEntry.Format.StdFileForce));
                LogParseInfo(entryMessage);
                i++;
            }
            LogParseInfo("");
        }

        /// <summary>
        /// With no files nothing is reported; with one its name is reported; with several the names
        /// are joined, e.g. "a.xml, b.xml", and the message notes that the first one that parses
        /// wins.
        /// </summary>
        private void ReportXmlFilesFound(List<string> fpgaIndexFileList)
        {
            string message = string.Empty;

            if (fpgaIndexFileList.Count == 0)
            {
                return;
            }

            if (fpgaIndexFileList.Count == 1)
            {
                message = string.Format("Found XML file {0}, attempting to parse as FPGA index file.", Path.GetFileName(fpgaIndexFileList[0]));
            }
            else // count > 1
            {
                StringBuilder fnames = new StringBuilder();
                foreach (string filename in fpgaIndexFileList)
                {
                    if (fnames.Length > 0)
                    {
                        fnames.Append(", ");
                    }
                    fnames.Append(Path.GetFileName(filename));
                }
                message = string.Format("Found {0} XML files, will use the first that parses as an FPGA index file: {1}", fpgaIndexFileList.Count, fnames.ToString());
            }

            this._statusReporter.ReportStatusDetail(message);
            this._statusReporter.WriteLineToLogFile(message);
            LogParseInfo(message);
        }

        /// <summary>
        /// Gathers .xsvf files and then .bit files; the order of sourceList does not matter for the
        /// result because entries land in a SortedSet.
        /// </summary>
        private bool LoadFromFileNames(string dir)
        {
            // xsvf are fpga
            List<string> sourceList = new List<string>();
            if (!Directory.Exists(dir))
            {
                return false;
            }

            string[] fileList = Directory.GetFiles(dir, "*.xsvf");

            // remove "C:" convert to "C:\"
            for (int i = 0; i < fileList.Length; i++)
            {
                if (fileList[i].IndexOf(":") != -1)
                {
                    if (fileList[i].IndexOf(":\\") == 0)
                    {
                        fileList[i] = fileList[i].Replace(":", @":\");
                    }
                }
                sourceList.Add(fileList[i]);
            }

            fileList = Directory.GetFiles(dir, "*.bit");
            for (int i = 0; i < fileList.Length; i++)
            {
                if (fileList[i].IndexOf(":") != -1)
                {
                    if (fileList[i].IndexOf(":\\") == 0)
                    {
                        fileList[i] = fileList[i].Replace(":", @":\");
                    }
                }
                sourceList.Add(fileList[i]);
            }

            // ParseFileList is skipped when neither extension matched, leaving the index empty so
            // the method returns false.
            if (sourceList.Count > 0)
            {
                this.ParseFileList(sourceList);
            }

            return this._fpgaIndex.Count > 0;
        }

        /// <summary>
        /// Each path supplies its own directory, so one list may mix directories; the order summary
        /// is logged only if the index is non-empty afterwards.
        /// </summary>
        private void ParseFileList(List<string> fileList)
        {
            foreach (string fileSpec in fileList)
            {
                string directory = Path.GetDirectoryName(fileSpec);
                ParseFileName(directory, Path.GetFileName(fileSpec));
            }

            if (_fpgaIndex.Count > 0)
            {
                ReportFileNamesParsed();
            }
        }

        private void ParseFileName(string directory, string fileName)
        {
            string[] strList = fileName.Replace(".xsvf", "").Replace(".bit", "").Split(new char[] { '_' });
            if (!HasValidFilenameFormat(strList))
            {
                // A rejected name is reported to the log file, the message logger, the status
                // detail and the parse log, and then skipped.
                this._statusReporter.WriteLineToLogFile("Error - ParseFileName: File " + fileName + " does not have correct format.");
                MessageLogger.Instance.PublishData("ParseFileName: File " + fileName + " does not have correct format." + Update.LogFileRef, EventLogEntryType.Error);
                this._statusReporter.ReportStatusDetail("File " + fileName + " does not have correct format.");
                LogParseError("File " + fileName + " does not have correct format (<name>_<hwId>_<rev>).");
                return;
            }

            FpgaIndexEntry entry = new FpgaIndexEntry(directory, fileName, strList[1], strList[2]);
            LogEntryCreation(entry, false);
            this.AddFpgaIndexEntry(entry);
        }

        /// <summary>
        /// Requires at least three underscore parts, a second part that parses as a number in
        /// invariant culture, and a third part whose first four dot-separated fields each parse as
        /// uint; e.g. "1.0.2" fails with only three fields and "1.0.x.3" fails on "x".
        /// </summary>
        private static bool HasValidFilenameFormat(string[] strList)
        {
            if (strList.Length < 3)
            {
                return false;
            }

            // Only the success of the parse matters; the parsed value is not used.
            double id = 0.0;
            if (!double.TryParse(strList[1], NumberStyles.Any, CultureInfo.InvariantCulture, out id))
            {
                return false;
            }

            string[] revStringList = strList[2].Split(new char[] { '.' });
            if (revStringList.Length < 4)
            {
                return false;
            }

            uint revValue = 0;

            for (int i = 0; i < 4; i++)
            {
                if (!uint.TryParse(revStringList[i], out revValue))
                {
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Same numbered order listing as for an XML index, but each entry is printed in the All
        /// format.
        /// </summary>
        private void ReportFileNamesParsed()
        {
            this._statusReporter.ReportStatusSummary(string.Format(UpdateCustomerText.ParsedFpgaFileListFormat, this._fpgaIndex.Count));
            string message = string.Format("Parsed list of files, {0} valid entries for FPGA assemblies", this._fpgaIndex.Count);
            this._statusReporter.ReportStatusDetail(message);
            this._statusReporter.WriteLineToLogFile(message);
            LogParseInfo("");
            LogParseInfo("FPGAs will be updated in the following order:");
            int i = 1;
            foreach (var entry in this._fpgaIndex)
            {
                string entryMessage = string.Format("#{0}: {1}", i.ToString("00"), entry.ToString(FpgaIndexEntry.Format.All));
                LogParseInfo(entryMessage);
                i++;
            }
            LogParseInfo("");
        }

        /// <summary>
        /// Duplicate detection uses FpgaIndexEntry's own comparison through the SortedSet, so the
        /// first entry added is kept and any later equal entry is logged as a warning and dropped.
        /// </summary>
        private void AddFpgaIndexEntry(FpgaIndexEntry entry)
        {
            if (this._fpgaIndex.Contains(entry))
            {
                string message = string.Format("FPGA index already contains an entry for {0}, ignoring duplicate: {1}.", entry.ToString(FpgaIndexEntry.Format.StdForce), entry.ToString(FpgaIndexEntry.Format.StdFileForce));
                this._statusReporter.ReportStatusDetail(message);
                this._statusReporter.WriteLineToLogFile(message);
                LogParseWarning(message);
                return;
            }
            this._fpgaIndex.Add(entry);
        }

        #endregion Construct Private Methods

        #region Parse Logging Methods

        /// <summary>
        /// TraceLevel values rise with verbosity, so a message is kept only when its level is at or
        /// below the switch level; e.g. Info (3) is dropped at the default Warning (2).
        /// </summary>
        public static void LogParseEvent(string msg, TraceLevel logLevel)
        {
            // do not log the event if it failes the trace switch criteria
            if (logLevel > _parseLogSwitch.Level) return;

            lock (_parseLog)
            {
                _parseLog.Add(msg);
            }
        }

        public static void LogParseError(string msg)
        {
            LogParseEvent(msg, TraceLevel.Error);
        }

        public static void LogParseInfo(string msg)
        {
            LogParseEvent(msg, TraceLevel.Info);
        }

        public static void LogParseWarning(string msg)
        {
            LogParseEvent(msg, TraceLevel.Warning);
        }

        public static void LogParseException(string msg, Exception ex)
        {
            // Flattens the exception to its type name and message, without the stack trace, and
            // logs it at Error level.
            LogParseError(string.Format("{0}; {1}: {2}", msg, ex.GetType().Name, ex.Message));
        }

        /// <summary>
        /// Checked before formatting so the full entry text is only built when the switch is
        /// Verbose; the message itself is then logged at Info, which a Verbose switch always
        /// admits.
        /// </summary>
        public static void LogEntryCreation(FpgaIndexEntry entry, bool fromIndex)
        {
            if (!_parseLogSwitch.TraceVerbose) return;

            LogParseEvent(string.Format("Created FpgaIndexEntry from {0}. Entry: {1}",
                fromIndex ? "XML file" : "parsed file name",
                entry.ToString(FpgaIndexEntry.Format.All))
                , TraceLevel.Info);
        }

        #endregion Parse Logging Methods
    }
}
