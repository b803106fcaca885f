using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace LoginToCalmeRel.Forms
{
    partial class FilterDataForm
    {
        private System.ComponentModel.IContainer components = null;

        private Label lblFilters;
        private FlowLayoutPanel flowChips;
        private Label lblAddNew;
        private HoverGuardComboBox cboField;
        private RadioButton radioInclude;
        private RadioButton radioExclude;
        private Label lblValues;
        private CueTextBox txtValues;
        private Button buttonPick;
        private Label lblSource;
        private Button buttonOk;
        private Button buttonCancel;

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
            this.lblFilters = new Label();
            this.flowChips = new FlowLayoutPanel();
            this.lblAddNew = new Label();
            this.cboField = new HoverGuardComboBox();
            this.radioInclude = new RadioButton();
            this.radioExclude = new RadioButton();
            this.lblValues = new Label();
            this.txtValues = new CueTextBox();
            this.buttonPick = new Button();
            this.lblSource = new Label();
            this.buttonOk = new Button();
            this.buttonCancel = new Button();
            this.SuspendLayout();

            this.lblFilters.AutoSize = true;
            this.lblFilters.Location = new System.Drawing.Point(16, 14);
            this.lblFilters.Name = "lblFilters";
            this.lblFilters.TabIndex = 0;
            this.lblFilters.Text = "Filters on this PivotTable:";

            this.flowChips.AutoScroll = true;
            this.flowChips.BorderStyle = BorderStyle.FixedSingle;
            this.flowChips.Location = new System.Drawing.Point(16, 34);
            this.flowChips.Name = "flowChips";
            this.flowChips.Size = new System.Drawing.Size(390, 58);
            this.flowChips.TabIndex = 1;

            this.lblAddNew.AutoSize = true;
            this.lblAddNew.Location = new System.Drawing.Point(16, 108);
            this.lblAddNew.Name = "lblAddNew";
            this.lblAddNew.TabIndex = 2;
            this.lblAddNew.Text = "Add New:";

            this.cboField.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cboField.Location = new System.Drawing.Point(110, 104);
            this.cboField.Name = "cboField";
            this.cboField.Size = new System.Drawing.Size(296, 21);
            this.cboField.ClosedHeight = 23;
            this.cboField.TabIndex = 3;
            this.cboField.SelectedIndexChanged += new System.EventHandler(this.cboField_SelectedIndexChanged);

            this.radioInclude.AutoSize = true;
            this.radioInclude.Checked = true;
            this.radioInclude.Location = new System.Drawing.Point(110, 136);
            this.radioInclude.Name = "radioInclude";
            this.radioInclude.TabIndex = 4;
            this.radioInclude.TabStop = true;
            this.radioInclude.Text = "Include";
            this.radioInclude.UseVisualStyleBackColor = true;

            this.radioExclude.AutoSize = true;
            this.radioExclude.Location = new System.Drawing.Point(200, 136);
            this.radioExclude.Name = "radioExclude";
            this.radioExclude.TabIndex = 5;
            this.radioExclude.Text = "Exclude";
            this.radioExclude.UseVisualStyleBackColor = true;
            this.radioExclude.CheckedChanged += new System.EventHandler(this.radioExclude_CheckedChanged);

            this.lblValues.AutoSize = true;
            this.lblValues.Location = new System.Drawing.Point(16, 166);
            this.lblValues.Name = "lblValues";
            this.lblValues.TabIndex = 6;
            this.lblValues.Text = "Values:";

            this.txtValues.AcceptsReturn = true;
            this.txtValues.Location = new System.Drawing.Point(110, 164);
            this.txtValues.Multiline = true;
            this.txtValues.Name = "txtValues";
            this.txtValues.ScrollBars = ScrollBars.Vertical;
            this.txtValues.Size = new System.Drawing.Size(296, 84);
            this.txtValues.TabIndex = 7;
            this.txtValues.TextChanged += new System.EventHandler(this.txtValues_TextChanged);

            this.buttonPick.FlatStyle = FlatStyle.System;
            this.buttonPick.Location = new System.Drawing.Point(110, 256);
            this.buttonPick.Name = "buttonPick";
            this.buttonPick.Size = new System.Drawing.Size(90, 25);
            this.buttonPick.TabIndex = 8;
            this.buttonPick.Text = "Pick cells";
            this.buttonPick.Click += new System.EventHandler(this.buttonPick_Click);

            this.lblSource.AutoEllipsis = true;
            this.lblSource.ForeColor = SystemColors.GrayText;
            this.lblSource.Location = new System.Drawing.Point(206, 261);
            this.lblSource.Name = "lblSource";
            this.lblSource.Size = new System.Drawing.Size(200, 16);
            this.lblSource.TabIndex = 9;
            this.lblSource.Text = "";

            this.buttonOk.FlatStyle = FlatStyle.System;
            this.buttonOk.Location = new System.Drawing.Point(244, 296);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new System.Drawing.Size(75, 25);
            this.buttonOk.TabIndex = 10;
            this.buttonOk.Text = "OK";
            this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);

            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.FlatStyle = FlatStyle.System;
            this.buttonCancel.Location = new System.Drawing.Point(331, 296);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 25);
            this.buttonCancel.TabIndex = 11;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);

            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new Size(422, 335);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOk);
            this.Controls.Add(this.lblSource);
            this.Controls.Add(this.buttonPick);
            this.Controls.Add(this.txtValues);
            this.Controls.Add(this.lblValues);
            this.Controls.Add(this.radioExclude);
            this.Controls.Add(this.radioInclude);
            this.Controls.Add(this.cboField);
            this.Controls.Add(this.lblAddNew);
            this.Controls.Add(this.flowChips);
            this.Controls.Add(this.lblFilters);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FilterDataForm";
            this.ShowInTaskbar = false;
            this.ShowIcon = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Filter Data";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
