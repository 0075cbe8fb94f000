using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Threading;

using Agilent.SA.Utility;
using Keysight.SA.InstConfInterfaces;

namespace Agilent.SA.Utility
{
    public partial class UpdateStatusForm : Form
    {
        #region private member variable

        /// <summary>
        /// Column indexes into each ListViewItem's sub-items. They must follow the order of
        /// FPGAListView.Columns in the designer file.
        /// </summary>
        private const int FPGA_NAME = 0;
        private const int FPGA_SUB_INSTRUMENT = 1;
        private const int FPGA_HW_ID = 2;
        private const int FPGA_ADDRESS = 3;
        private const int FPGA_CURRENT_REV = 4;
        private const int FPGA_TARGET_REV = 5;
        private const int FPGA_UPDATE_STATUS = 6;

        private object m_lockObject = new Object();
        private AutoResetEvent m_waitForClose = new AutoResetEvent(false);
        private UpdateInProcessForm m_inProcessForm = null;
        private LogOutputForm m_logOutputForm = null;
        private SortedDictionary<FpgaLineKey, ListViewItem> m_fpgaLines = new SortedDictionary<FpgaLineKey, ListViewItem>();

        #endregion

        #region Constructor

        public UpdateStatusForm()
        {
            InitializeComponent();

            StatusTextBox.Text = String.Empty;
            DetailedStatusTextBox.Text = String.Empty;
        }

        #endregion

        #region Methods

        public void AddStatusSummaryMessage(string statusMsg)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() =>
                    {
                        AddStatusSummaryMessage(statusMsg);
                    }));
                return;
            }

            // Update the main or summary text window first
            StringBuilder builder = new StringBuilder();
            // Line breaks go only between messages. The first message has no leading newline, and
            // the box never ends with one. For example, "A" then "B" gives "A\r\nB".
            if (!String.IsNullOrEmpty(StatusTextBox.Text))
            {
                builder.AppendLine(StatusTextBox.Text);
            }
            builder.Append(statusMsg);

            StatusTextBox.Text = builder.ToString();
            StatusTextBox.SelectionStart = StatusTextBox.Text.Length;
            StatusTextBox.SelectionLength = 0;//don't select the text, just put cursor at end
            StatusTextBox.ScrollToCaret();    //see end of text box

            // Update the secondary or detailled log next
            if (!String.IsNullOrEmpty(DetailedStatusTextBox.Text))
            {
                // This separator is added here, and AddStatusDetailMessage also adds a line break
                // when the box is not empty. So each summary message is preceded by a blank line
                // in the detailed log.
                DetailedStatusTextBox.Text = DetailedStatusTextBox.Text + Environment.NewLine;
            }

            // Add the summary message to the detailled log as well
            AddStatusDetailMessage(statusMsg);
            DetailedStatusTextBox.SelectionStart = DetailedStatusTextBox.Text.Length;
            DetailedStatusTextBox.SelectionLength = 0;//don't select the text, just put cursor at end
            DetailedStatusTextBox.ScrollToCaret();    //see end of text box
        }

        public void AddStatusDetailMessage(string statusMsg)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() =>
                {
                    AddStatusDetailMessage(statusMsg);
                }));
                return;
            }

            StringBuilder builder = new StringBuilder();
            if (!String.IsNullOrEmpty(DetailedStatusTextBox.Text))
            {
                builder.AppendLine(DetailedStatusTextBox.Text);
            }

            builder.Append(statusMsg);
            DetailedStatusTextBox.Text = builder.ToString();
        }

        internal void UpdateFpgaData(HWAssembly hwAssembly, FpgaUpdateStatusEnum fpgaStatus)
        {
            // ExitStatusForm sets m_fpgaLines to null. After that, late status updates from the
            // worker are dropped instead of touching a closing form. The check is made again when
            // the marshalled call runs on the UI thread.
            if (m_fpgaLines == null)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(new Action(() =>
                {
                    UpdateFpgaData(hwAssembly, fpgaStatus);
                }));
                return;
            }

            // An F6X can contain multiple FPGAs with the same assembly name - multiple interfaces, multiple modules
            // So, use a combination of those three keys determine a particular FPGA
            ListViewItem item;
            // Rows are keyed by HW ID, description and sub-instrument together, so two FPGAs that
            // differ in only one of these get separate rows. A repeat call with the same three
            // values rewrites the existing row's target revision and status. It never adds a
            // duplicate row.
            FpgaLineKey key = new FpgaLineKey(hwAssembly._targetHWIdRev, hwAssembly._targetDescription, hwAssembly._targetSubInstrument);
            if (m_fpgaLines.ContainsKey(key))
            {
                // Use the same list view item
                item = (ListViewItem)m_fpgaLines[key];
            }
            else
            {
                // Add a new list view item
                string[] fields = new string[FPGAListView.Columns.Count];
                fields[FPGA_NAME] = hwAssembly._targetDescription;
                fields[FPGA_SUB_INSTRUMENT] = hwAssembly._targetSubInstrument;
                fields[FPGA_HW_ID] = hwAssembly._targetHWIdRev;
                fields[FPGA_ADDRESS] = hwAssembly._targetSpecifier;
                // The current revision is captured only when the row is first created. Later
                // updates change just the target revision and status columns.
                fields[FPGA_CURRENT_REV] = hwAssembly._targetRevision;
                fields[FPGA_TARGET_REV] = String.Empty;
                fields[FPGA_UPDATE_STATUS] = String.Empty;

                item = new ListViewItem(fields);
                m_fpgaLines.Add(key, item);
                FPGAListView.Items.Add(item);
            }

            // Then update the fields in this list view item
            item.SubItems[FPGA_TARGET_REV].Text = hwAssembly._targetRevInFile;

            ListViewItem.ListViewSubItem fpgaStatusItem = item.SubItems[FPGA_UPDATE_STATUS];
            fpgaStatusItem.Text = StatusEnumToString(fpgaStatus);

            FPGAListView.Refresh();
        }

        // Need to convert update status enum into a string that can be shown in the primary FPGA list view
        private string StatusEnumToString(FpgaUpdateStatusEnum fpgaStatus)
        {
            switch (fpgaStatus)
            {
                case FpgaUpdateStatusEnum.Unknown:
                    return UpdateCustomerText.StatusCheckingForUpdates;
                case FpgaUpdateStatusEnum.QueryOnly:
                    return UpdateCustomerText.StatusQueryOnly;
                case FpgaUpdateStatusEnum.NotNeeded:
                    return UpdateCustomerText.StatusAlreadyCurrent;
                case FpgaUpdateStatusEnum.Required:
                    return UpdateCustomerText.StatusUpdateRequired;
                case FpgaUpdateStatusEnum.InProgress:
                    return UpdateCustomerText.StatusUpdateInProcess;
                case FpgaUpdateStatusEnum.Completed:
                    return UpdateCustomerText.StatusUpdateCompleted;
                case FpgaUpdateStatusEnum.Failed:
                    return UpdateCustomerText.StatusUpdateFailed;
                case FpgaUpdateStatusEnum.FileNotFound:
                    return UpdateCustomerText.StatusUpdateFileNotFound;
                default:
                    // Any enum value not listed falls back to its identifier name. The row still
                    // shows something, just not localised text.
                    return fpgaStatus.ToString();
            }
        }

        internal void ShowFpgaUpdateInProcess(HWAssembly hwAssembly, PhysicsImplementationEnum physicsImpl)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() =>
                {
                    ShowFpgaUpdateInProcess(hwAssembly, physicsImpl);
                }));
                return;
            }

            lock (m_lockObject)
            {
                // Create forms only while needed
                if (m_inProcessForm == null)
                {
                    m_inProcessForm = new UpdateInProcessForm();

                    // KBytesPerSecond is static. Setting it here changes the rate for every later
                    // UpdateInProcessForm in the process, and it is never reset for other physics
                    // implementations.
                    if (physicsImpl == PhysicsImplementationEnum.PhysicsServer)
                    {
                        UpdateInProcessForm.KBytesPerSecond = 18;
                    }
                }

                // The form is reused across FPGAs while it stays open. Only the FPGA info is
                // refreshed until HideFpgaUpdateInProcess closes it and clears the field.
                m_inProcessForm.SetFpgaInfo(hwAssembly);

                // Check if the UserInteractive flag is set before invoking a communications
                // method that uses this process' message pump thread.
                if (SystemInformation.UserInteractive == true)
                {
                    m_inProcessForm.Show(this);
                }
                else
                {
                    try
                    {
                        // Without a user-interactive session, the form is shown with no owner. An
                        // exception here is swallowed, and the method returns with the form left
                        // assigned.
                        m_inProcessForm.Show();
                    }
                    catch
                    {
                        // We have to catch the exception since the BeginInvoke postMessage resolution may be too slow to keep
                        // in sync with the UserInteractive property, in which case a thread exception may be thrown later by .NET Base.
                        return;
                    }
                }
            }
        }

        internal void HideFpgaUpdateInProcess()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() =>
                {
                    HideFpgaUpdateInProcess();
                }));
                return;
            }

            lock (m_lockObject)
            {
                if (m_inProcessForm != null)
                {
                    // The progress bar is stopped before Close, and the field is cleared
                    // afterwards. The next ShowFpgaUpdateInProcess then builds a new form instead
                    // of using a closed one.
                    m_inProcessForm.StopProgressBar();
                    m_inProcessForm.Close();
                    m_inProcessForm = null;
                }
            }
        }

        internal void ShowLogOutput(string title)
        {
            if (InvokeRequired)
            {
                // SendMessage version of Invoke does not return on this thread until message is processed on other thread
                // So, use Post version and poll for completion
                IAsyncResult asyncResult = BeginInvoke(new Action(() =>
                {
                    ShowLogOutput(title);
                }));
                // Blocks this worker thread until the posted call has run, so m_logOutputForm
                // exists before the caller reads LogOutputWindow. Polling IsCompleted lets the
                // thread wait without a synchronous Invoke.
                while (!asyncResult.IsCompleted)
                {
                    Thread.Sleep(10);
                }
                return;
            }

            lock (m_lockObject)
            {
                // Create forms only while needed
                if (m_logOutputForm == null)
                {
                    m_logOutputForm = new LogOutputForm(title);
                }

                // The handler is attached on every call, including when the form already exists.
                // Each show of the same window adds one more subscription. Only one is removed, in
                // LogOutputForm_FormClosed or HideLogOutputForm.
                m_logOutputForm.FormClosed += new FormClosedEventHandler(LogOutputForm_FormClosed);

                // If session is not UserInteractive(0), invoking UI from service thread will cause catastrophic failure (but
                // try-catch doesn't catch it)  So avoid that situation below
                if (SystemInformation.UserInteractive)
                {
                    m_logOutputForm.Show(this);
                }
                else
                {
                    try
                    {
                        m_logOutputForm.Show();
                    }
                    catch
                    {
                        // We have to catch the exception since the BeginInvoke postMessage resolution may be too slow to keep
            // in sync with the UserInteractive property, in which case a thread exception may be thrown later by .NET Base.
                        return;
                    }
                }
            }
        }

        // If user closed the window manually, let us know to save resources (avoid internal buffer growth) & CPU cycles
        private void LogOutputForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            lock (m_lockObject)
            {
                if (m_logOutputForm != null)
                {
                    // Removing a new delegate instance works because delegate equality compares
                    // target and method. After this line the field is null, so later ShowLogOutput
                    // calls create a fresh window.
                    m_logOutputForm.FormClosed -= new FormClosedEventHandler(LogOutputForm_FormClosed);
                    m_logOutputForm = null;
                }
            }
        }

        internal void HideLogOutputForm()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() =>
                {
                    HideLogOutputForm();
                }));
                return;
            }

            lock (m_lockObject)
            {
                if (m_logOutputForm != null)
                {
                    m_logOutputForm.FormClosed -= new FormClosedEventHandler(LogOutputForm_FormClosed);
                    m_logOutputForm.Close();
                    m_logOutputForm = null;
                }
            }
        }

        internal LogOutputForm LogOutputWindow
        {
            get
            {
                return m_logOutputForm;
            }
        }

        public void ShowErrorPopup(string errorMessage)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() =>
                {
                    ShowErrorPopup(errorMessage);
                }));
                return;
            }

            try
            {
                MessageBox.Show(this, errorMessage, "Update FPGA Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception) { } // no-op; just don't crash if we can't show this dialog
        }

        public void WaitForFormExit()
        {
            // EnableMinMaxClose posts to the UI thread when called off it, so the Exit button can
            // appear after this thread is already blocked. If WaitForFormExit is called on the UI
            // thread, WaitOne blocks that thread, and neither the close button nor Exit can ever
            // be processed.
            EnableMinMaxClose();

            // Efficient to wait on a Win32 handle for the calling program using WaitOne:
            m_waitForClose.WaitOne();
        }

        private void EnableMinMaxClose()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() =>
                {
                    EnableMinMaxClose();
                }));
                return;
            }

            // Let user click X to close
            ControlBox = true;

            // Make the dialog exactly bottom justified, just below the status group box.
            // The status box can grow or shrink in size, so make the dialog box fit it.
            int bottomBorder = Height - (StatusGroupBox.Top + StatusGroupBox.Height);
            Height = ExitButton.Top + ExitButton.Height + bottomBorder;
            ExitButton.Enabled = true;
            ExitButton.Visible = true;

            ExitButton.Focus();
        }

        private void ExitButton_Click(object sender, EventArgs e)
        {
            // Close is allowed only after EnableMinMaxClose has run. Before that, Enter and
            // Escape, which are wired to ExitButton, do nothing.
            if (ControlBox && ExitButton.Enabled)
            {
                Close();
            }
        }

        public void ExitStatusForm()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() =>
                {
                    ExitStatusForm();
                }));
                return;
            }

            try
            {
                // Force disposal of fpga list
                m_fpgaLines = null;
                // Both child forms are closed before this form, so none is left owned by a
                // disposed form.
                HideFpgaUpdateInProcess();
                HideLogOutputForm();
                // Allow service/calling thread to exit too by triggering the form to close
                Close();

                // Exit any waiting User Interface loop
                Application.ExitThread();
            }
            catch (Exception) { } // no-op; just don't crash if we can't exit
        }

        private void UpdateStatusForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing the window requests shut down
            m_waitForClose.Set();
        }
        #endregion


        // private inner class 
        private class FpgaLineKey : IComparable<FpgaLineKey>
        {
            private string _hwID;
            private string _name;
            private string _subInstrument;

            public FpgaLineKey(string hwId, string name, string subInstument)
            {
                _hwID = hwId;
                _name = name;
                _subInstrument = subInstument;
            }

            public string HwID
            {
                get
                {
                    return _hwID;
                }
            }

            public string Name
            {
                get
                {
                    return _name;
                }
            }

            public string SubInstument
            {
                get
                {
                    return _subInstrument;
                }
            }

            /// <summary>
            /// Orders keys by HW ID, then name, then sub-instrument. At each level, a null or empty
            /// value sorts before any non-empty one, and null equals empty. The string comparisons
            /// use the current culture.
            /// </summary>
            public int CompareTo(FpgaLineKey other)
            {
                // Attempt to compare by HW ID first
                int compareResult = 0;
                // The null-or-empty checks let keys with a null field be compared without
                // dereferencing null.
                if (String.IsNullOrEmpty(_hwID) && String.IsNullOrEmpty(other._hwID))
                {
                    compareResult = 0;
                }
                else if (String.IsNullOrEmpty(_hwID))
                {
                    compareResult = -1;
                }
                else if (String.IsNullOrEmpty(other._hwID))
                {
                    compareResult = +1;
                }
                else
                {
                    compareResult = _hwID.CompareTo(other._hwID);
                }
                if (compareResult != 0)
                {
                    return compareResult; // smaller of HW ID's is first
                }

                // Must be the same HW ID, attempt to compare by filename
                if (String.IsNullOrEmpty(_name) && String.IsNullOrEmpty(other._name))
                {
                    compareResult = 0;
                }
                else if (String.IsNullOrEmpty(_name))
                {
                    return -1;
                }
                else if (String.IsNullOrEmpty(other._name))
                {
                    return +1;
                }
                else
                {
                    compareResult = _name.CompareTo(other._name);
                }
                if (compareResult != 0)
                {
                    return compareResult; // smaller of names is first
                }

                // Must be the same HW ID, and same filename, attempt now to compare by subinstrument
                if (String.IsNullOrEmpty(_subInstrument) && String.IsNullOrEmpty(other._subInstrument))
                {
                    return 0;
                }
                else if (String.IsNullOrEmpty(_subInstrument))
                {
                    return -1;
                }
                else if (String.IsNullOrEmpty(other._subInstrument))
                {
                    return +1;
                }
                else
                {
                    compareResult = _subInstrument.CompareTo(other._subInstrument);
                }

                return compareResult; // smaller of subinstruments is first
            }
        }
    }
}
