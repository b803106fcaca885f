/*
 * Dialog asking for a connection name, prefilled by the caller, and an optional description,
 * exposing both trimmed once closed with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LoginToCalmeRel.Forms
{
    public partial class ConnectionInfoForm : Form
    {
        public string ConnectionName { get; private set; }
        public string Description { get; private set; }

        public ConnectionInfoForm(string connectionName)
        {
            InitializeComponent();
            this.Font = SystemFonts.MessageBoxFont;

            textBoxConnectionName.Text = connectionName;
            textBoxConnectionName.Focus();
            // Puts the caret at the start instead of selecting the prefilled text.
            textBoxConnectionName.Select(0, 0);
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            ConnectionName = textBoxConnectionName.Text.Trim();
            Description = textBoxDescription.Text.Trim();

            // Checked after trimming, so a name of only spaces fails; the dialog stays open with
            // DialogResult unset, while an empty description is accepted.
            if (string.IsNullOrWhiteSpace(ConnectionName))
            {
                MessageBox.Show(
                    "Connection Name is required.",
                    "Validation Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            DialogResult = DialogResult.OK;
            Close();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }
}
