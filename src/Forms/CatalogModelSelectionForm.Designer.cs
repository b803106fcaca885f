using System;
using System.Windows.Forms;
using LoginToCalmeRel.Models;
namespace LoginToCalmeRel.Forms
{
    partial class CatalogModelSelectionForm
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label labelCatalog;
        private System.Windows.Forms.Label labelModel;
        private System.Windows.Forms.ComboBox comboBoxCatalogs;
        private System.Windows.Forms.ComboBox comboBoxModels;
        private System.Windows.Forms.Button buttonConnect;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel;
        private System.Windows.Forms.FlowLayoutPanel buttonPanel;

        private void InitializeComponent()
        {
            tableLayoutPanel = new TableLayoutPanel();
            labelCatalog = new Label();
            labelModel = new Label();
            comboBoxCatalogs = new ComboBox();
            comboBoxModels = new ComboBox();
            buttonPanel = new FlowLayoutPanel();
            buttonConnect = new Button();
            buttonCancel = new Button();
            tableLayoutPanel.SuspendLayout();
            buttonPanel.SuspendLayout();
            SuspendLayout();
            // 
            // tableLayoutPanel
            // 
            tableLayoutPanel.AutoSize = true;
            tableLayoutPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tableLayoutPanel.ColumnCount = 1;
            tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel.Controls.Add(labelCatalog, 0, 0);
            tableLayoutPanel.Controls.Add(comboBoxCatalogs, 0, 1);
            tableLayoutPanel.Controls.Add(labelModel, 0, 2);
            tableLayoutPanel.Controls.Add(comboBoxModels, 0, 3);
            tableLayoutPanel.Controls.Add(buttonPanel, 0, 4);
            tableLayoutPanel.Dock = DockStyle.Fill;
            tableLayoutPanel.Location = new System.Drawing.Point(0, 0);
            tableLayoutPanel.Name = "tableLayoutPanel";
            tableLayoutPanel.Padding = new Padding(12);
            tableLayoutPanel.RowCount = 5;
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tableLayoutPanel.TabIndex = 0;
            // 
            // labelCatalog
            // 
            labelCatalog.AutoSize = true;
            labelCatalog.Dock = DockStyle.Fill;
            labelCatalog.Name = "labelCatalog";
            labelCatalog.Padding = new Padding(0, 0, 0, 4);
            labelCatalog.TabIndex = 0;
            labelCatalog.Text = "Select a Catalog:";
            // 
            // comboBoxCatalogs
            // 
            comboBoxCatalogs.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            comboBoxCatalogs.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBoxCatalogs.FormattingEnabled = true;
            comboBoxCatalogs.Margin = new Padding(0, 0, 0, 12);
            comboBoxCatalogs.MinimumSize = new System.Drawing.Size(300, 0);
            comboBoxCatalogs.Name = "comboBoxCatalogs";
            comboBoxCatalogs.TabIndex = 1;
            // 
            // labelModel
            // 
            labelModel.AutoSize = true;
            labelModel.Dock = DockStyle.Fill;
            labelModel.Name = "labelModel";
            labelModel.Padding = new Padding(0, 0, 0, 4);
            labelModel.TabIndex = 2;
            labelModel.Text = "Select a Model:";
            // 
            // comboBoxModels
            // 
            comboBoxModels.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            comboBoxModels.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBoxModels.FormattingEnabled = true;
            comboBoxModels.Margin = new Padding(0, 0, 0, 16);
            comboBoxModels.MinimumSize = new System.Drawing.Size(300, 0);
            comboBoxModels.Name = "comboBoxModels";
            comboBoxModels.TabIndex = 3;
            // 
            // buttonPanel
            // 
            buttonPanel.AutoSize = true;
            buttonPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            buttonPanel.Controls.Add(buttonCancel);
            buttonPanel.Controls.Add(buttonConnect);
            buttonPanel.Dock = DockStyle.Fill;
            buttonPanel.FlowDirection = FlowDirection.RightToLeft;
            buttonPanel.Name = "buttonPanel";
            buttonPanel.TabIndex = 4;
            // 
            // buttonConnect
            // 
            buttonConnect.AutoSize = true;
            buttonConnect.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            buttonConnect.MinimumSize = new System.Drawing.Size(75, 28);
            buttonConnect.Name = "buttonConnect";
            buttonConnect.Padding = new Padding(8, 2, 8, 2);
            buttonConnect.TabIndex = 0;
            buttonConnect.Text = "Next";
            buttonConnect.UseVisualStyleBackColor = true;
            buttonConnect.Click += new System.EventHandler(buttonConnect_Click);
            // 
            // buttonCancel
            // 
            buttonCancel.AutoSize = true;
            buttonCancel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            buttonCancel.MinimumSize = new System.Drawing.Size(75, 28);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Padding = new Padding(8, 2, 8, 2);
            buttonCancel.TabIndex = 1;
            buttonCancel.Text = "Cancel";
            buttonCancel.UseVisualStyleBackColor = true;
            buttonCancel.Click += new System.EventHandler(buttonCancel_Click);
            // 
            // CatalogModelSelectionForm
            // 
            AcceptButton = buttonConnect;
            AutoScaleMode = AutoScaleMode.Font;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            CancelButton = buttonCancel;
            ClientSize = new System.Drawing.Size(350, 200);
            Controls.Add(tableLayoutPanel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new System.Drawing.Size(350, 180);
            Name = "CatalogModelSelectionForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Select Data Model";
            tableLayoutPanel.ResumeLayout(false);
            tableLayoutPanel.PerformLayout();
            buttonPanel.ResumeLayout(false);
            buttonPanel.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
