using System;
using System.Windows.Forms;

namespace LoginToCalmeRel.Forms
{
    partial class ConnectionInfoForm
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel;
        private System.Windows.Forms.Label labelConnectionName;
        private System.Windows.Forms.Label labelDescription;
        private System.Windows.Forms.TextBox textBoxConnectionName;
        private System.Windows.Forms.TextBox textBoxDescription;
        private System.Windows.Forms.FlowLayoutPanel buttonPanel;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Button buttonCancel;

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
            tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            labelConnectionName = new System.Windows.Forms.Label();
            labelDescription = new System.Windows.Forms.Label();
            textBoxConnectionName = new System.Windows.Forms.TextBox();
            textBoxDescription = new System.Windows.Forms.TextBox();
            buttonPanel = new System.Windows.Forms.FlowLayoutPanel();
            buttonOK = new System.Windows.Forms.Button();
            buttonCancel = new System.Windows.Forms.Button();
            tableLayoutPanel.SuspendLayout();
            buttonPanel.SuspendLayout();
            SuspendLayout();
            // 
            // tableLayoutPanel
            // 
            tableLayoutPanel.AutoSize = true;
            tableLayoutPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tableLayoutPanel.ColumnCount = 2;
            tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutPanel.Controls.Add(labelConnectionName, 0, 0);
            tableLayoutPanel.Controls.Add(textBoxConnectionName, 1, 0);
            tableLayoutPanel.Controls.Add(labelDescription, 0, 1);
            tableLayoutPanel.Controls.Add(textBoxDescription, 1, 1);
            tableLayoutPanel.Controls.Add(buttonPanel, 0, 2);
            tableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            tableLayoutPanel.Location = new System.Drawing.Point(0, 0);
            tableLayoutPanel.Name = "tableLayoutPanel";
            tableLayoutPanel.Padding = new System.Windows.Forms.Padding(12);
            tableLayoutPanel.RowCount = 3;
            tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tableLayoutPanel.SetColumnSpan(buttonPanel, 2);
            tableLayoutPanel.TabIndex = 0;
            // 
            // labelConnectionName
            // 
            labelConnectionName.Anchor = AnchorStyles.Left;
            labelConnectionName.AutoSize = true;
            labelConnectionName.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
            labelConnectionName.Name = "labelConnectionName";
            labelConnectionName.TabIndex = 0;
            labelConnectionName.Text = "Connection Name:";
            // 
            // textBoxConnectionName
            // 
            textBoxConnectionName.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            textBoxConnectionName.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
            textBoxConnectionName.MinimumSize = new System.Drawing.Size(250, 0);
            textBoxConnectionName.Name = "textBoxConnectionName";
            textBoxConnectionName.TabIndex = 1;
            // 
            // labelDescription
            // 
            labelDescription.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            labelDescription.AutoSize = true;
            labelDescription.Margin = new System.Windows.Forms.Padding(0, 4, 8, 0);
            labelDescription.Name = "labelDescription";
            labelDescription.TabIndex = 2;
            labelDescription.Text = "Description:";
            // 
            // textBoxDescription
            // 
            textBoxDescription.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            textBoxDescription.Margin = new System.Windows.Forms.Padding(0, 0, 0, 12);
            textBoxDescription.MinimumSize = new System.Drawing.Size(250, 60);
            textBoxDescription.Multiline = true;
            textBoxDescription.Name = "textBoxDescription";
            textBoxDescription.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            textBoxDescription.Size = new System.Drawing.Size(250, 60);
            textBoxDescription.TabIndex = 3;
            // 
            // buttonPanel
            // 
            buttonPanel.AutoSize = true;
            buttonPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            buttonPanel.Controls.Add(buttonCancel);
            buttonPanel.Controls.Add(buttonOK);
            buttonPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            buttonPanel.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            buttonPanel.Name = "buttonPanel";
            buttonPanel.TabIndex = 4;
            // 
            // buttonOK
            // 
            buttonOK.AutoSize = true;
            buttonOK.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            buttonOK.MinimumSize = new System.Drawing.Size(75, 28);
            buttonOK.Name = "buttonOK";
            buttonOK.Padding = new System.Windows.Forms.Padding(8, 2, 8, 2);
            buttonOK.TabIndex = 0;
            buttonOK.Text = "OK";
            buttonOK.UseVisualStyleBackColor = true;
            buttonOK.Click += new System.EventHandler(buttonOK_Click);
            // 
            // buttonCancel
            // 
            buttonCancel.AutoSize = true;
            buttonCancel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            buttonCancel.MinimumSize = new System.Drawing.Size(75, 28);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Padding = new System.Windows.Forms.Padding(8, 2, 8, 2);
            buttonCancel.TabIndex = 1;
            buttonCancel.Text = "Cancel";
            buttonCancel.UseVisualStyleBackColor = true;
            buttonCancel.Click += new System.EventHandler(buttonCancel_Click);
            // 
            // ConnectionInfoForm
            // 
            AcceptButton = buttonOK;
            AutoScaleMode = AutoScaleMode.Font;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            CancelButton = buttonCancel;
            ClientSize = new System.Drawing.Size(400, 160);
            Controls.Add(tableLayoutPanel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new System.Drawing.Size(380, 150);
            Name = "ConnectionInfoForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Connection Information";
            tableLayoutPanel.ResumeLayout(false);
            tableLayoutPanel.PerformLayout();
            buttonPanel.ResumeLayout(false);
            buttonPanel.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
