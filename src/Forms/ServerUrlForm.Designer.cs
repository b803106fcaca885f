using System.ComponentModel;
using System.Windows.Forms;

namespace LoginToCalmeRel.Forms
{
    partial class ServerUrlForm
    {
        private System.ComponentModel.IContainer components = null;

        private TableLayoutPanel tableLayoutPanel;
        private Label labelUrl;
        private TextBox textBoxUrl;
        private FlowLayoutPanel buttonPanel;
        private Button buttonNext;
        private Button buttonCancel;

        private void InitializeComponent()
        {
            this.tableLayoutPanel = new TableLayoutPanel();
            this.labelUrl = new Label();
            this.textBoxUrl = new TextBox();
            this.buttonPanel = new FlowLayoutPanel();
            this.buttonNext = new Button();
            this.buttonCancel = new Button();
            this.tableLayoutPanel.SuspendLayout();
            this.buttonPanel.SuspendLayout();
            this.SuspendLayout();

            // tableLayoutPanel
            this.tableLayoutPanel.AutoSize = true;
            this.tableLayoutPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.tableLayoutPanel.ColumnCount = 1;
            this.tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel.Controls.Add(this.labelUrl, 0, 0);
            this.tableLayoutPanel.Controls.Add(this.textBoxUrl, 0, 1);
            this.tableLayoutPanel.Controls.Add(this.buttonPanel, 0, 2);
            this.tableLayoutPanel.Dock = DockStyle.Fill;
            this.tableLayoutPanel.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel.Name = "tableLayoutPanel";
            this.tableLayoutPanel.Padding = new Padding(12);
            this.tableLayoutPanel.RowCount = 3;
            this.tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tableLayoutPanel.TabIndex = 0;

            // labelUrl
            this.labelUrl.AutoSize = true;
            this.labelUrl.Dock = DockStyle.Fill;
            this.labelUrl.Name = "labelUrl";
            this.labelUrl.Padding = new Padding(0, 0, 0, 4);
            this.labelUrl.TabIndex = 0;
            this.labelUrl.Text = "Enter Server URL:";

            // textBoxUrl - stretches horizontally, but keeps a comfortable minimum width on DPI-scaled displays
            this.textBoxUrl.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this.textBoxUrl.Margin = new Padding(0, 0, 0, 16);
            this.textBoxUrl.MinimumSize = new System.Drawing.Size(340, 0);
            this.textBoxUrl.Name = "textBoxUrl";
            this.textBoxUrl.TabIndex = 1;

            // buttonPanel - right-aligned by its RightToLeft flow
            this.buttonPanel.AutoSize = true;
            this.buttonPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.buttonPanel.Controls.Add(this.buttonCancel);
            this.buttonPanel.Controls.Add(this.buttonNext);
            this.buttonPanel.Dock = DockStyle.Fill;
            this.buttonPanel.FlowDirection = FlowDirection.RightToLeft;
            this.buttonPanel.Name = "buttonPanel";
            this.buttonPanel.TabIndex = 2;

            // buttonNext - sized by its caption
            this.buttonNext.AutoSize = true;
            this.buttonNext.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.buttonNext.MinimumSize = new System.Drawing.Size(75, 28);
            this.buttonNext.Name = "buttonNext";
            this.buttonNext.Padding = new Padding(8, 2, 8, 2);
            this.buttonNext.TabIndex = 0;
            this.buttonNext.Text = "Next";
            this.buttonNext.UseVisualStyleBackColor = true;
            this.buttonNext.Click += new System.EventHandler(this.buttonNext_Click);

            // buttonCancel - sized by its caption
            this.buttonCancel.AutoSize = true;
            this.buttonCancel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.buttonCancel.MinimumSize = new System.Drawing.Size(75, 28);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Padding = new Padding(8, 2, 8, 2);
            this.buttonCancel.TabIndex = 1;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);

            // ServerUrlForm
            this.AcceptButton = this.buttonNext;
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(390, 135);
            this.Controls.Add(this.tableLayoutPanel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(380, 120);
            this.Name = "ServerUrlForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Add CalmeRel Connection";
            this.tableLayoutPanel.ResumeLayout(false);
            this.tableLayoutPanel.PerformLayout();
            this.buttonPanel.ResumeLayout(false);
            this.buttonPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
