/*
 * Shows a topmost progress window for an FPGA update, with a description line, a fixed warning
 * text, a panel of no-power-off warnings and a progress bar driven by time rather than by real
 * progress. The constructor builds the controls, then shows either seven text labels or one
 * multi-language image, chosen from an installed-culture check that runs once per process.
 * SetFpgaInfo fills in the description and sizes the bar from the file length in kilobytes, then
 * starts a 3-second timer. Each tick estimates kilobytes sent from elapsed time and the shared
 * KBytesPerSecond rate, and the timer runs until StopProgressBar is called.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Globalization;

namespace Agilent.SA.Utility
{
    public class UpdateInProcessForm : Form
    {
        #region JPGData
        /// <summary>
        /// Shared by every instance and read on each timer tick, so changing it through
        /// KBytesPerSecond changes the estimate for any form that is showing.
        /// </summary>
        private static int m_kBytesPerSecond = DefaultKBytesPerSecond;
        public const int DefaultKBytesPerSecond = 21;
        public const int DefaultModularKBytesPerSecond = 18;
        #endregion
        #region Private Data
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ProgressBar UpdateProgressBar;
        private System.Windows.Forms.TextBox WarningTextBox;
        private System.Windows.Forms.Label FpgaUpdateInfoLabel;
        private System.Windows.Forms.Timer FpgaUpdateTimer;
        /// <summary>
        /// Reset when SetFpgaInfo starts the bar; the tick handler measures elapsed time from here.
        /// </summary>
        private DateTime m_startTime = DateTime.Now;
        private System.Windows.Forms.Panel panel1;
        private Label NoPowerOffWarning_Russian;
        private Label NoPowerOffWarning_German;
        private Label NoPowerOffWarning_French;
        private Label NoPowerOffWarning_Korean;
        private Label NoPowerOffWarning_Japanese;
        private Label NoPowerOffWarning_Chinese;
        private Label NoPowerOffWarning_English;
        private PictureBox NoPowerOffWarnings_Picture;
        /// <summary>
        /// These statics cache the culture scan result and the loaded image, so the scan and the
        /// image load each happen once per process, not once per form.
        /// </summary>
        private static bool m_eastAsianCheckDone = false;
        private static bool m_eastAsianLanguagesInstalled = false;
        private static Image m_noPowerOffWarningsImage = null;
        #endregion

        #region Construction and Destruction
        public UpdateInProcessForm()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            // Must run after InitializeComponent because it sets properties on the controls that
            // InitializeComponent creates.
            SetupNoPowerOffWarnings();
        }

        private void SetupNoPowerOffWarnings()
        {
            // Check to see if EastAsian Languages are installed.  Once the check is done we show the language labels
            // when they are installed and the multi-language picture otherwise
            if (!m_eastAsianCheckDone)
            {
                bool ChineseInstalled = false;
                bool KoreanInstalled = false;
                bool JapaneseInstalled = false;
                try
                {
                    // Any exception during the scan is swallowed and leaves the flags false, so
                    // the image is shown.
                    CultureInfo[] cultures = CultureInfo.GetCultures(CultureTypes.InstalledWin32Cultures);
                    foreach (CultureInfo culture in cultures)
                    {
                        // Substring tests on EnglishName; one matching culture is enough to set
                        // each flag.
                        if (culture.EnglishName.Contains("Chinese") && culture.EnglishName.Contains("Simplified"))
                        {
                            ChineseInstalled = true;
                        }
                        else if (culture.EnglishName.Contains("Korean"))
                        {
                            KoreanInstalled = true;
                        }
                        else if (culture.EnglishName.Contains("Japan"))
                        {
                            JapaneseInstalled = true;
                        }
                    }
                }
                catch (Exception)
                {
                }
                // The text labels are used only when all three East Asian groups are found; if any
                // one is missing, the image is used.
                m_eastAsianLanguagesInstalled = ChineseInstalled && JapaneseInstalled && KoreanInstalled;
                // Set even after a failed scan, so the scan is not retried by later forms.
                m_eastAsianCheckDone = true;
            }
            if (m_eastAsianLanguagesInstalled)
            {
                NoPowerOffWarnings_Picture.Visible = false;
                NoPowerOffWarning_English.Text = NoPowerOffWarnings.English;
                NoPowerOffWarning_Chinese.Text = NoPowerOffWarnings.Chinese;
                NoPowerOffWarning_Japanese.Text = NoPowerOffWarnings.Japanese;
                NoPowerOffWarning_Korean.Text = NoPowerOffWarnings.Korean;
                NoPowerOffWarning_French.Text = NoPowerOffWarnings.French;
                NoPowerOffWarning_German.Text = NoPowerOffWarnings.German;
                NoPowerOffWarning_Russian.Text = NoPowerOffWarnings.Russian;
            }
            else
            {

                NoPowerOffWarnings_Picture.Visible = true;
                NoPowerOffWarnings_Picture.WaitOnLoad = true;
                // The picture is added to the panel last, which puts it behind the labels;
                // BringToFront lets it cover them.
                NoPowerOffWarnings_Picture.BringToFront();
                if (m_noPowerOffWarningsImage == null)
                {
                    m_noPowerOffWarningsImage = NoPowerOffWarnings.MultiLanguageNoPowerOffWarnings;
                }
                NoPowerOffWarnings_Picture.Image = m_noPowerOffWarningsImage;
                NoPowerOffWarning_English.Visible = false;
                NoPowerOffWarning_Chinese.Visible = false;
                NoPowerOffWarning_Japanese.Visible = false;
                NoPowerOffWarning_Korean.Visible = false;
                NoPowerOffWarning_French.Visible = false;
                NoPowerOffWarning_German.Visible = false;
                NoPowerOffWarning_Russian.Visible = false;
            }
        }
        /// <summary>
        /// Static, so setting it affects every form, including one whose timer is already running.
        /// </summary>
        public static int KBytesPerSecond
        {
            get { return m_kBytesPerSecond; }
            set { m_kBytesPerSecond = value; }
        }
        
        #endregion

        #region Internal Members
        internal void SetFpgaInfo(HWAssembly hwAssembly)
        {
            // Set the message in the progress bar
            try
            {
                // A formatting failure is ignored and leaves the designer's placeholder text in
                // the label.
                FpgaUpdateInfoLabel.Text = string.Format(UpdateCustomerText.UpdatingFpgaFormat, 
                    hwAssembly._targetDescription,
                    hwAssembly._targetHWIdRev,
                    hwAssembly._targetRevision, 
                    hwAssembly._targetRevInFile);
            }
            catch
            {
                // ignore errors here - this will happen if string does not exactly match expectations
            }

            // Calculate the progress bar's maximum value if the file exists
            if (File.Exists(hwAssembly._filename))
            {
                FileInfo fileInfo = new System.IO.FileInfo(hwAssembly._filename);
                // Integer division by 1024 gives whole kilobytes; for example, a 5,000,000-byte
                // file gives a Maximum of 4882.
                UpdateProgressBar.Maximum = (int)(fileInfo.Length / 1024);

                // If the file is missing or smaller than 1024 bytes, the timer is never started
                // and the bar does not move.
                if (UpdateProgressBar.Maximum > 0)
                {
                    m_startTime = DateTime.Now;
                    UpdateProgressBar.Minimum = 0;
                    UpdateProgressBar.Value = 0;
                    FpgaUpdateTimer.Start();
                }
            }
        }

        internal void StopProgressBar()
        {
            // The bar keeps whatever value the last tick gave it.
            FpgaUpdateTimer.Stop();
        }
        #endregion

        #region Protected Members
        // Update the progress bar
        private void FpgaUpdateTimer_Tick(object sender, EventArgs e)
        {
            TimeSpan ts = DateTime.Now - m_startTime;
            // For example, at 21 KB/s after 30 seconds, curValue is 630.
            int curValue = (int)(KBytesPerSecond * ts.TotalSeconds);
            while (curValue > UpdateProgressBar.Maximum)
                UpdateProgressBar.Maximum = Math.Max(UpdateProgressBar.Maximum + 1, (int)(UpdateProgressBar.Maximum * 1.1));
            UpdateProgressBar.Value = curValue;
        }

        // Dispose of any resources that were allocated
        protected override void Dispose(bool disposing)
        {
            // components owns FpgaUpdateTimer, so the timer is disposed here.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region InitializeComponent Function
        /// <summary>
        /// Creates and lays out the controls and hooks the timer's Tick event to
        /// FpgaUpdateTimer_Tick. The picture starts hidden until SetupNoPowerOffWarnings decides
        /// whether to show it.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.UpdateProgressBar = new System.Windows.Forms.ProgressBar();
            this.WarningTextBox = new System.Windows.Forms.TextBox();
            this.FpgaUpdateInfoLabel = new System.Windows.Forms.Label();
            this.FpgaUpdateTimer = new System.Windows.Forms.Timer(this.components);
            this.panel1 = new System.Windows.Forms.Panel();
            this.NoPowerOffWarning_Russian = new System.Windows.Forms.Label();
            this.NoPowerOffWarning_German = new System.Windows.Forms.Label();
            this.NoPowerOffWarning_French = new System.Windows.Forms.Label();
            this.NoPowerOffWarning_Korean = new System.Windows.Forms.Label();
            this.NoPowerOffWarning_Japanese = new System.Windows.Forms.Label();
            this.NoPowerOffWarning_Chinese = new System.Windows.Forms.Label();
            this.NoPowerOffWarning_English = new System.Windows.Forms.Label();
            this.NoPowerOffWarnings_Picture = new System.Windows.Forms.PictureBox();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.NoPowerOffWarnings_Picture)).BeginInit();
            this.SuspendLayout();
            // 
            // UpdateProgressBar
            // 
            this.UpdateProgressBar.ForeColor = System.Drawing.Color.Green;
            this.UpdateProgressBar.Location = new System.Drawing.Point(12, 304);
            this.UpdateProgressBar.Name = "UpdateProgressBar";
            this.UpdateProgressBar.Size = new System.Drawing.Size(608, 23);
            this.UpdateProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.UpdateProgressBar.TabIndex = 0;
            this.UpdateProgressBar.UseWaitCursor = true;
            // 
            // WarningTextBox
            // 
            this.WarningTextBox.BackColor = System.Drawing.Color.LemonChiffon;
            this.WarningTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.WarningTextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.WarningTextBox.Location = new System.Drawing.Point(15, 263);
            this.WarningTextBox.Multiline = true;
            this.WarningTextBox.Name = "WarningTextBox";
            this.WarningTextBox.ReadOnly = true;
            this.WarningTextBox.Size = new System.Drawing.Size(605, 35);
            this.WarningTextBox.TabIndex = 1;
            this.WarningTextBox.TabStop = false;
            this.WarningTextBox.Text = "FPGA code updates may require a significant period of time. Interrupting the FPGA" +
    " update process may result in corrupt FPGA code which would require returning th" +
    "is instrument to Keysight for service.";
            this.WarningTextBox.UseWaitCursor = true;
            // 
            // FpgaUpdateInfoLabel
            // 
            this.FpgaUpdateInfoLabel.AutoSize = true;
            this.FpgaUpdateInfoLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FpgaUpdateInfoLabel.Location = new System.Drawing.Point(12, 13);
            this.FpgaUpdateInfoLabel.Name = "FpgaUpdateInfoLabel";
            this.FpgaUpdateInfoLabel.Size = new System.Drawing.Size(479, 16);
            this.FpgaUpdateInfoLabel.TabIndex = 2;
            this.FpgaUpdateInfoLabel.Text = "Updating <FPGA Name> (<ID>) FPGA from version <xx.xx.xx.xx> to <yy.yy.yy.yy>";
            this.FpgaUpdateInfoLabel.UseWaitCursor = true;
            // 
            // FpgaUpdateTimer
            // 
            this.FpgaUpdateTimer.Interval = 3000;
            this.FpgaUpdateTimer.Tick += new System.EventHandler(this.FpgaUpdateTimer_Tick);
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.Orange;
            this.panel1.Controls.Add(this.NoPowerOffWarning_Russian);
            this.panel1.Controls.Add(this.NoPowerOffWarning_German);
            this.panel1.Controls.Add(this.NoPowerOffWarning_French);
            this.panel1.Controls.Add(this.NoPowerOffWarning_Korean);
            this.panel1.Controls.Add(this.NoPowerOffWarning_Japanese);
            this.panel1.Controls.Add(this.NoPowerOffWarning_Chinese);
            this.panel1.Controls.Add(this.NoPowerOffWarning_English);
            this.panel1.Controls.Add(this.NoPowerOffWarnings_Picture);
            this.panel1.ForeColor = System.Drawing.Color.Black;
            this.panel1.Location = new System.Drawing.Point(15, 41);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(605, 206);
            this.panel1.TabIndex = 4;
            this.panel1.UseWaitCursor = true;
            // 
            // NoPowerOffWarning_Russian
            // 
            this.NoPowerOffWarning_Russian.AutoSize = true;
            this.NoPowerOffWarning_Russian.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.NoPowerOffWarning_Russian.Location = new System.Drawing.Point(3, 170);
            this.NoPowerOffWarning_Russian.Name = "NoPowerOffWarning_Russian";
            this.NoPowerOffWarning_Russian.Size = new System.Drawing.Size(500, 26);
            this.NoPowerOffWarning_Russian.TabIndex = 6;
            this.NoPowerOffWarning_Russian.Text = "Do not turn off power or interrupt this process!";
            this.NoPowerOffWarning_Russian.UseWaitCursor = true;
            // 
            // NoPowerOffWarning_German
            // 
            this.NoPowerOffWarning_German.AutoSize = true;
            this.NoPowerOffWarning_German.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.NoPowerOffWarning_German.Location = new System.Drawing.Point(3, 144);
            this.NoPowerOffWarning_German.Name = "NoPowerOffWarning_German";
            this.NoPowerOffWarning_German.Size = new System.Drawing.Size(500, 26);
            this.NoPowerOffWarning_German.TabIndex = 5;
            this.NoPowerOffWarning_German.Text = "Do not turn off power or interrupt this process!";
            this.NoPowerOffWarning_German.UseWaitCursor = true;
            // 
            // NoPowerOffWarning_French
            // 
            this.NoPowerOffWarning_French.AutoSize = true;
            this.NoPowerOffWarning_French.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.NoPowerOffWarning_French.Location = new System.Drawing.Point(3, 118);
            this.NoPowerOffWarning_French.Name = "NoPowerOffWarning_French";
            this.NoPowerOffWarning_French.Size = new System.Drawing.Size(500, 26);
            this.NoPowerOffWarning_French.TabIndex = 4;
            this.NoPowerOffWarning_French.Text = "Do not turn off power or interrupt this process!";
            this.NoPowerOffWarning_French.UseWaitCursor = true;
            // 
            // NoPowerOffWarning_Korean
            // 
            this.NoPowerOffWarning_Korean.AutoSize = true;
            this.NoPowerOffWarning_Korean.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.NoPowerOffWarning_Korean.Location = new System.Drawing.Point(3, 92);
            this.NoPowerOffWarning_Korean.Name = "NoPowerOffWarning_Korean";
            this.NoPowerOffWarning_Korean.Size = new System.Drawing.Size(500, 26);
            this.NoPowerOffWarning_Korean.TabIndex = 3;
            this.NoPowerOffWarning_Korean.Text = "Do not turn off power or interrupt this process!";
            this.NoPowerOffWarning_Korean.UseWaitCursor = true;
            // 
            // NoPowerOffWarning_Japanese
            // 
            this.NoPowerOffWarning_Japanese.AutoSize = true;
            this.NoPowerOffWarning_Japanese.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.NoPowerOffWarning_Japanese.Location = new System.Drawing.Point(3, 66);
            this.NoPowerOffWarning_Japanese.Name = "NoPowerOffWarning_Japanese";
            this.NoPowerOffWarning_Japanese.Size = new System.Drawing.Size(500, 26);
            this.NoPowerOffWarning_Japanese.TabIndex = 2;
            this.NoPowerOffWarning_Japanese.Text = "Do not turn off power or interrupt this process!";
            this.NoPowerOffWarning_Japanese.UseWaitCursor = true;
            // 
            // NoPowerOffWarning_Chinese
            // 
            this.NoPowerOffWarning_Chinese.AutoSize = true;
            this.NoPowerOffWarning_Chinese.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.NoPowerOffWarning_Chinese.Location = new System.Drawing.Point(3, 40);
            this.NoPowerOffWarning_Chinese.Name = "NoPowerOffWarning_Chinese";
            this.NoPowerOffWarning_Chinese.Size = new System.Drawing.Size(500, 26);
            this.NoPowerOffWarning_Chinese.TabIndex = 1;
            this.NoPowerOffWarning_Chinese.Text = "Do not turn off power or interrupt this process!";
            this.NoPowerOffWarning_Chinese.UseWaitCursor = true;
            // 
            // NoPowerOffWarning_English
            // 
            this.NoPowerOffWarning_English.AutoSize = true;
            this.NoPowerOffWarning_English.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.NoPowerOffWarning_English.Location = new System.Drawing.Point(3, 14);
            this.NoPowerOffWarning_English.Name = "NoPowerOffWarning_English";
            this.NoPowerOffWarning_English.Size = new System.Drawing.Size(500, 26);
            this.NoPowerOffWarning_English.TabIndex = 0;
            this.NoPowerOffWarning_English.Text = "Do not turn off power or interrupt this process!";
            this.NoPowerOffWarning_English.UseWaitCursor = true;
            // 
            // NoPowerOffWarnings_Picture
            // 
            this.NoPowerOffWarnings_Picture.Location = new System.Drawing.Point(0, 0);
            this.NoPowerOffWarnings_Picture.Name = "NoPowerOffWarnings_Picture";
            this.NoPowerOffWarnings_Picture.Size = new System.Drawing.Size(605, 206);
            this.NoPowerOffWarnings_Picture.TabIndex = 7;
            this.NoPowerOffWarnings_Picture.TabStop = false;
            this.NoPowerOffWarnings_Picture.Visible = false;
            // 
            // UpdateInProcessForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.LemonChiffon;
            this.ClientSize = new System.Drawing.Size(628, 334);
            this.ControlBox = false;
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.FpgaUpdateInfoLabel);
            this.Controls.Add(this.WarningTextBox);
            this.Controls.Add(this.UpdateProgressBar);
            this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Name = "UpdateInProcessForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.UseWaitCursor = true;
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.NoPowerOffWarnings_Picture)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
