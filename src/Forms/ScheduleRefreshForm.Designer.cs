using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace LoginToCalmeRel.Forms
{
    partial class ScheduleRefreshForm
    {
        private System.ComponentModel.IContainer components = null;

        private Label lblDate;
        private DateTimePicker dtpDate;
        private Label lblTime;
        private ComboBox cboHour;
        private Label lblColon;
        private ComboBox cboMinute;
        private CheckBox chkRepeatDaily;
        private CheckBox chkKeepAwake;
        private Label lblNotice;
        private Button buttonOk;
        private Button buttonCancel;
        private Button buttonTurnOff;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
                _disabledTips?.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblDate = new Label();
            this.dtpDate = new DateTimePicker();
            this.lblTime = new Label();
            this.cboHour = new ComboBox();
            this.lblColon = new Label();
            this.cboMinute = new ComboBox();
            this.chkRepeatDaily = new CheckBox();
            this.chkKeepAwake = new CheckBox();
            this.lblNotice = new Label();
            this.buttonOk = new Button();
            this.buttonCancel = new Button();
            this.buttonTurnOff = new Button();
            this.SuspendLayout();

            this.lblDate.AutoSize = true;
            this.lblDate.Location = new System.Drawing.Point(16, 20);
            this.lblDate.Name = "lblDate";
            this.lblDate.Size = new System.Drawing.Size(60, 13);
            this.lblDate.TabIndex = 0;
            this.lblDate.Text = "Refresh on:";

            this.dtpDate.Format = DateTimePickerFormat.Short;
            this.dtpDate.Location = new System.Drawing.Point(110, 16);
            this.dtpDate.Name = "dtpDate";
            this.dtpDate.Size = new System.Drawing.Size(130, 20);
            this.dtpDate.TabIndex = 1;

            this.lblTime.AutoSize = true;
            this.lblTime.Location = new System.Drawing.Point(16, 54);
            this.lblTime.Name = "lblTime";
            this.lblTime.Size = new System.Drawing.Size(22, 13);
            this.lblTime.TabIndex = 2;
            this.lblTime.Text = "At:";

            this.cboHour.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cboHour.Location = new System.Drawing.Point(110, 50);
            this.cboHour.Name = "cboHour";
            this.cboHour.Size = new System.Drawing.Size(90, 21);
            this.cboHour.TabIndex = 3;

            this.lblColon.AutoSize = true;
            this.lblColon.Location = new System.Drawing.Point(206, 54);
            this.lblColon.Name = "lblColon";
            this.lblColon.Size = new System.Drawing.Size(10, 13);
            this.lblColon.TabIndex = 4;
            this.lblColon.Text = ":";

            this.cboMinute.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cboMinute.Location = new System.Drawing.Point(222, 50);
            this.cboMinute.Name = "cboMinute";
            this.cboMinute.Size = new System.Drawing.Size(70, 21);
            this.cboMinute.TabIndex = 5;

            this.chkRepeatDaily.AutoSize = true;
            this.chkRepeatDaily.Location = new System.Drawing.Point(110, 86);
            this.chkRepeatDaily.Name = "chkRepeatDaily";
            this.chkRepeatDaily.Size = new System.Drawing.Size(160, 17);
            this.chkRepeatDaily.TabIndex = 6;
            this.chkRepeatDaily.Text = "Repeat daily at this time";
            this.chkRepeatDaily.UseVisualStyleBackColor = true;

            this.chkKeepAwake.AutoSize = true;
            this.chkKeepAwake.Location = new System.Drawing.Point(110, 109);
            this.chkKeepAwake.Name = "chkKeepAwake";
            this.chkKeepAwake.Size = new System.Drawing.Size(230, 17);
            this.chkKeepAwake.TabIndex = 7;
            this.chkKeepAwake.Text = "Keep this PC awake until the refresh runs";
            this.chkKeepAwake.UseVisualStyleBackColor = true;

            this.lblNotice.ForeColor = SystemColors.GrayText;
            this.lblNotice.Location = new System.Drawing.Point(16, 136);
            this.lblNotice.Name = "lblNotice";
            this.lblNotice.Size = new System.Drawing.Size(374, 32);
            this.lblNotice.TabIndex = 8;
            this.lblNotice.Text = "";

            this.buttonTurnOff.FlatStyle = FlatStyle.System;
            this.buttonTurnOff.Location = new System.Drawing.Point(16, 176);
            this.buttonTurnOff.Name = "buttonTurnOff";
            this.buttonTurnOff.Size = new System.Drawing.Size(110, 25);
            this.buttonTurnOff.TabIndex = 9;
            this.buttonTurnOff.Text = "Turn off schedule";
            this.buttonTurnOff.Click += new System.EventHandler(this.buttonTurnOff_Click);

            this.buttonOk.FlatStyle = FlatStyle.System;
            this.buttonOk.Location = new System.Drawing.Point(228, 176);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new System.Drawing.Size(75, 25);
            this.buttonOk.TabIndex = 10;
            this.buttonOk.Text = "OK";
            this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);

            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.FlatStyle = FlatStyle.System;
            this.buttonCancel.Location = new System.Drawing.Point(315, 176);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 25);
            this.buttonCancel.TabIndex = 11;
            this.buttonCancel.Text = "Cancel";

            this.AcceptButton = this.buttonOk;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new Size(406, 215);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOk);
            this.Controls.Add(this.buttonTurnOff);
            this.Controls.Add(this.lblNotice);
            this.Controls.Add(this.chkKeepAwake);
            this.Controls.Add(this.chkRepeatDaily);
            this.Controls.Add(this.cboMinute);
            this.Controls.Add(this.lblColon);
            this.Controls.Add(this.cboHour);
            this.Controls.Add(this.lblTime);
            this.Controls.Add(this.dtpDate);
            this.Controls.Add(this.lblDate);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ScheduleRefreshForm";
            this.ShowInTaskbar = false;
            this.ShowIcon = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Schedule Refresh";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
