using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Agilent.SA.Utility
{
    public class LogOutputForm : Form
    {
        public LogOutputForm(string title) : base()
        {
            InitializeComponent();
            this.Text = title;
        }

        /// <summary>
        /// Add a string to the Log Output
        /// </summary>
        /// <remarks>
        ///<para>Manipulate text box in the proper thread</para>
        /// </remarks>
        public void AddLogEntry(string logEntry)
        {
            // Called from worker threads, so the work is posted to the UI thread and the method
            // then runs again there.
            if (this.InvokeRequired)
            {   // must use BeginInvoke, not Invoke, since we're making multiple async calls to report status, we may need to wait for a while.
                this.BeginInvoke(new Action(() => AddLogEntry(logEntry)));
                return;
            }

            // Records whether anything was selected before Text is reassigned, because reassigning
            // Text resets the selection.
            bool restoreSelectedText = (LogOutputTextBox.SelectionLength == 0);   // don't highlight
            // Auto-scroll only when the caret was at the end, so a user reading earlier lines is
            // not pulled down.
            bool scrollToBottom = !string.IsNullOrEmpty(LogOutputTextBox.Text)    // have prior text
                    && !((LogOutputTextBox.SelectionStart + LogOutputTextBox.SelectionLength) < LogOutputTextBox.Text.Length); // is at or past end of text

            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(LogOutputTextBox.Text))
                sb.Append(LogOutputTextBox.Text);
            sb.AppendLine(logEntry);
            LogOutputTextBox.Text = sb.ToString();

            if (scrollToBottom)
            {
                // Lines ends with an empty line after the final newline, so this puts the caret at
                // the start of that line, just below the last entry.
                int idx = (LogOutputTextBox.Text.Length == 0) ? 0 : LogOutputTextBox.GetFirstCharIndexFromLine(LogOutputTextBox.Lines.Length - 1);
                LogOutputTextBox.Select(idx, 0);    // no highlight
                LogOutputTextBox.ScrollToCaret();
            }

            if (restoreSelectedText)
            {
                LogOutputTextBox.SelectionLength = 0;
            }
        }

        /// <summary>
        /// Add an array of strings to text box in one "add" operation
        /// </summary>
        /// <remarks>
        ///<para>Manipulate text box in the proper thread, and wait for text to be added</para>
        ///<para>Since it's an async call, we need to poll for success, or the caller
        ///may terminate the application prior to this call completing.</para>
        /// </remarks>
        public void AddLogEntries(string[] logEntries)
        {
            // The caller is blocked until the UI thread has added the text, so exiting straight
            // after this call does not lose the entries. If the UI thread is itself blocked, this
            // loop never ends.
            if (this.InvokeRequired)
            {   // must use BeginInvoke, not Invoke, since we're making multiple async calls to report status, we may need to wait for a while.
                  IAsyncResult idsp = this.BeginInvoke(new Action(() => AddLogEntries(logEntries)));
                  while (!idsp.IsCompleted)
                  {
                      Thread.Sleep(10);
                  }
                return;
            }

            bool restoreSelectedText = (LogOutputTextBox.SelectionLength == 0);   // don't highlight
            bool scrollToBottom = !string.IsNullOrEmpty(LogOutputTextBox.Text)    // have prior text
                    && !((LogOutputTextBox.SelectionStart + LogOutputTextBox.SelectionLength) < LogOutputTextBox.Text.Length); // is at or past end of text

            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(LogOutputTextBox.Text))
                sb.Append(LogOutputTextBox.Text);
            foreach (string s in logEntries)
            {
                sb.AppendLine(s);
            }
            LogOutputTextBox.Text = sb.ToString();

            if (scrollToBottom)
            {
                int idx = (LogOutputTextBox.Text.Length == 0) ? 0 : LogOutputTextBox.GetFirstCharIndexFromLine(LogOutputTextBox.Lines.Length - 1);
                LogOutputTextBox.Select(idx, 0);    // no highlight
                LogOutputTextBox.ScrollToCaret();
            }

            if (restoreSelectedText)
            {
                LogOutputTextBox.SelectionLength = 0;
            }
        }

        private int m_widthPad;
        private int m_heightPad;

        /// <summary>
        /// Records the margin between the form and the text box at load time, so that Resize keeps
        /// that margin as the form changes size.
        /// </summary>
        private void LogOutputForm_Load(object sender, EventArgs e)
        {
            m_widthPad = this.Width - LogOutputTextBox.Width;
            m_heightPad = this.Height - LogOutputTextBox.Height;
        }

        private void LogOutputForm_Resize(object sender, EventArgs e)
        {
            LogOutputTextBox.Width = this.Width - m_widthPad;
            LogOutputTextBox.Height = this.Height - m_heightPad;
        }

        private System.ComponentModel.IContainer components = null;
        private TextBox LogOutputTextBox;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.LogOutputTextBox = new TextBox();
            this.SuspendLayout();
            // 
            // LogOutputTextBox
            // 
            this.LogOutputTextBox.Location = new System.Drawing.Point(12, 12);
            this.LogOutputTextBox.Multiline = true;
            this.LogOutputTextBox.Name = "LogOutputTextBox";
            this.LogOutputTextBox.ReadOnly = true;
            this.LogOutputTextBox.ScrollBars = ScrollBars.Both;
            this.LogOutputTextBox.Size = new System.Drawing.Size(894, 375);
            this.LogOutputTextBox.TabIndex = 1;
            // 
            // LogOutputForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(918, 399);
            this.Controls.Add(this.LogOutputTextBox);
            this.Name = "LogOutputForm";
            this.Text = "LogOutputForm";
            this.Load += new EventHandler(this.LogOutputForm_Load);
            this.Resize += new EventHandler(this.LogOutputForm_Resize);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
