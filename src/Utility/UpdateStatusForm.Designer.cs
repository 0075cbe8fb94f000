namespace Agilent.SA.Utility
{
    partial class UpdateStatusForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UpdateStatusForm));
            this.FPGAGroupBox = new System.Windows.Forms.GroupBox();
            this.FPGAListView = new System.Windows.Forms.ListView();
            this.FpgaNameColumn = new System.Windows.Forms.ColumnHeader();
            this.FpgaSubInstrColumn = new System.Windows.Forms.ColumnHeader();
            this.FpgaHwIdColumn = new System.Windows.Forms.ColumnHeader();
            this.FpgaAddressColumn = new System.Windows.Forms.ColumnHeader();
            this.FpgaCurrentRevColumn = new System.Windows.Forms.ColumnHeader();
            this.FpgaTargetRevColumn = new System.Windows.Forms.ColumnHeader();
            this.FpgaUpdateStatus = new System.Windows.Forms.ColumnHeader();
            this.StatusGroupBox = new System.Windows.Forms.GroupBox();
            this.DetailedStatusGroupBox = new System.Windows.Forms.GroupBox();
            this.DetailedStatusTextBox = new System.Windows.Forms.TextBox();
            this.SummaryStatusGroupBox = new System.Windows.Forms.GroupBox();
            this.StatusTextBox = new System.Windows.Forms.TextBox();
            this.ExitButton = new System.Windows.Forms.Button();
            this.FPGAGroupBox.SuspendLayout();
            this.StatusGroupBox.SuspendLayout();
            this.DetailedStatusGroupBox.SuspendLayout();
            this.SummaryStatusGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // FPGAGroupBox
            // 
            this.FPGAGroupBox.Controls.Add(this.FPGAListView);
            this.FPGAGroupBox.Location = new System.Drawing.Point(12, 12);
            this.FPGAGroupBox.Name = "FPGAGroupBox";
            this.FPGAGroupBox.Size = new System.Drawing.Size(662, 215);
            this.FPGAGroupBox.TabIndex = 1;
            this.FPGAGroupBox.TabStop = false;
            this.FPGAGroupBox.Text = "FPGA Assemblies";
            // 
            // FPGAListView
            // 
            this.FPGAListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.FpgaNameColumn,
            this.FpgaSubInstrColumn,
            this.FpgaHwIdColumn,
            this.FpgaAddressColumn,
            this.FpgaCurrentRevColumn,
            this.FpgaTargetRevColumn,
            this.FpgaUpdateStatus});
            this.FPGAListView.FullRowSelect = true;
            this.FPGAListView.GridLines = true;
            this.FPGAListView.Location = new System.Drawing.Point(7, 19);
            this.FPGAListView.MultiSelect = false;
            this.FPGAListView.Name = "FPGAListView";
            this.FPGAListView.Size = new System.Drawing.Size(636, 190);
            this.FPGAListView.TabIndex = 0;
            this.FPGAListView.UseCompatibleStateImageBehavior = false;
            this.FPGAListView.View = System.Windows.Forms.View.Details;
            // 
            // FpgaNameColumn
            // 
            this.FpgaNameColumn.Tag = "TagName";
            this.FpgaNameColumn.Text = "Name";
            this.FpgaNameColumn.Width = 138;
            // 
            // FpgaSubInstrColumn
            // 
            this.FpgaSubInstrColumn.Tag = "TagSubInstrument";
            this.FpgaSubInstrColumn.Text = "SubInstrument";
            this.FpgaSubInstrColumn.Width = 82;
            // 
            // FpgaHwIdColumn
            // 
            this.FpgaHwIdColumn.Tag = "TagHwId";
            this.FpgaHwIdColumn.Text = "HW ID";
            this.FpgaHwIdColumn.Width = 66;
            // 
            // FpgaAddressColumn
            // 
            this.FpgaAddressColumn.Tag = "TagAddress";
            this.FpgaAddressColumn.Text = "Address";
            this.FpgaAddressColumn.Width = 57;
            // 
            // FpgaCurrentRevColumn
            // 
            this.FpgaCurrentRevColumn.Tag = "TagCurrentRev";
            this.FpgaCurrentRevColumn.Text = "Current Rev";
            this.FpgaCurrentRevColumn.Width = 95;
            // 
            // FpgaTargetRevColumn
            // 
            this.FpgaTargetRevColumn.Tag = "TagTargetRev";
            this.FpgaTargetRevColumn.Text = "Target Rev";
            this.FpgaTargetRevColumn.Width = 90;
            // 
            // FpgaUpdateStatus
            // 
            this.FpgaUpdateStatus.Tag = "TagUpdateStatus";
            this.FpgaUpdateStatus.Text = "Update Status";
            this.FpgaUpdateStatus.Width = 139;
            // 
            // StatusGroupBox
            // 
            this.StatusGroupBox.Controls.Add(this.DetailedStatusGroupBox);
            this.StatusGroupBox.Controls.Add(this.SummaryStatusGroupBox);
            this.StatusGroupBox.Location = new System.Drawing.Point(12, 233);
            this.StatusGroupBox.Name = "StatusGroupBox";
            this.StatusGroupBox.Size = new System.Drawing.Size(662, 185);
            this.StatusGroupBox.TabIndex = 3;
            this.StatusGroupBox.TabStop = false;
            this.StatusGroupBox.Text = "Status";
            // 
            // DetailedStatusGroupBox
            // 
            this.DetailedStatusGroupBox.Controls.Add(this.DetailedStatusTextBox);
            this.DetailedStatusGroupBox.Location = new System.Drawing.Point(6, 192);
            this.DetailedStatusGroupBox.Name = "DetailedStatusGroupBox";
            this.DetailedStatusGroupBox.Size = new System.Drawing.Size(591, 159);
            this.DetailedStatusGroupBox.TabIndex = 4;
            this.DetailedStatusGroupBox.TabStop = false;
            this.DetailedStatusGroupBox.Text = "Details";
            this.DetailedStatusGroupBox.Visible = false;
            // 
            // DetailedStatusTextBox
            // 
            this.DetailedStatusTextBox.Location = new System.Drawing.Point(7, 20);
            this.DetailedStatusTextBox.Multiline = true;
            this.DetailedStatusTextBox.Name = "DetailedStatusTextBox";
            this.DetailedStatusTextBox.ReadOnly = true;
            this.DetailedStatusTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.DetailedStatusTextBox.Size = new System.Drawing.Size(578, 133);
            this.DetailedStatusTextBox.TabIndex = 0;
            this.DetailedStatusTextBox.Visible = false;
            // 
            // SummaryStatusGroupBox
            // 
            this.SummaryStatusGroupBox.Controls.Add(this.StatusTextBox);
            this.SummaryStatusGroupBox.Location = new System.Drawing.Point(7, 15);
            this.SummaryStatusGroupBox.Name = "SummaryStatusGroupBox";
            this.SummaryStatusGroupBox.Size = new System.Drawing.Size(656, 162);
            this.SummaryStatusGroupBox.TabIndex = 3;
            this.SummaryStatusGroupBox.TabStop = false;
            this.SummaryStatusGroupBox.Text = "Summary";
            // 
            // StatusTextBox
            // 
            this.StatusTextBox.Location = new System.Drawing.Point(0, 17);
            this.StatusTextBox.Multiline = true;
            this.StatusTextBox.Name = "StatusTextBox";
            this.StatusTextBox.ReadOnly = true;
            this.StatusTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.StatusTextBox.Size = new System.Drawing.Size(651, 139);
            this.StatusTextBox.TabIndex = 0;
            // 
            // ExitButton
            // 
            this.ExitButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.ExitButton.Enabled = false;
            this.ExitButton.Location = new System.Drawing.Point(289, 425);
            this.ExitButton.Name = "ExitButton";
            this.ExitButton.Size = new System.Drawing.Size(75, 23);
            this.ExitButton.TabIndex = 4;
            this.ExitButton.Text = "Exit";
            this.ExitButton.UseVisualStyleBackColor = true;
            this.ExitButton.Visible = false;
            this.ExitButton.Click += new System.EventHandler(this.ExitButton_Click);
            // 
            // UpdateStatusForm
            // 
            this.AcceptButton = this.ExitButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.ExitButton;
            this.ClientSize = new System.Drawing.Size(698, 455);
            this.ControlBox = false;
            this.Controls.Add(this.ExitButton);
            this.Controls.Add(this.StatusGroupBox);
            this.Controls.Add(this.FPGAGroupBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "UpdateStatusForm";
            this.Text = "Update FPGA Status";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.UpdateStatusForm_FormClosing);
            this.FPGAGroupBox.ResumeLayout(false);
            this.StatusGroupBox.ResumeLayout(false);
            this.DetailedStatusGroupBox.ResumeLayout(false);
            this.DetailedStatusGroupBox.PerformLayout();
            this.SummaryStatusGroupBox.ResumeLayout(false);
            this.SummaryStatusGroupBox.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.GroupBox FPGAGroupBox;
        private System.Windows.Forms.ListView FPGAListView;
        private System.Windows.Forms.ColumnHeader FpgaNameColumn;
        private System.Windows.Forms.ColumnHeader FpgaHwIdColumn;
        private System.Windows.Forms.ColumnHeader FpgaAddressColumn;
        private System.Windows.Forms.ColumnHeader FpgaCurrentRevColumn;
        private System.Windows.Forms.ColumnHeader FpgaTargetRevColumn;
        private System.Windows.Forms.ColumnHeader FpgaUpdateStatus;
        private System.Windows.Forms.GroupBox StatusGroupBox;
        private System.Windows.Forms.GroupBox DetailedStatusGroupBox;
        private System.Windows.Forms.TextBox DetailedStatusTextBox;
        private System.Windows.Forms.GroupBox SummaryStatusGroupBox;
        private System.Windows.Forms.TextBox StatusTextBox;
        private System.Windows.Forms.Button ExitButton;
        private System.Windows.Forms.ColumnHeader FpgaSubInstrColumn;
    }
}
