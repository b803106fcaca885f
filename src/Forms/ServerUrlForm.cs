/*
 * Collects a server address in a modal dialog. OnLoad pre-fills the box with the constructor's
 * default and selects it. Next trims the text and rejects empty input or anything that is not an
 * absolute http or https URI, warning the user and refocusing the box. Only a passing value is
 * stored in ServerUrl before the form closes with OK; Cancel closes with Cancel and leaves
 * ServerUrl null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LoginToCalmeRel.Forms
{
    /// <summary>
    /// Form to collect the CalmeRel server URL from the user
    /// </summary>
    public partial class ServerUrlForm : Form
    {
        /// <summary>
        /// Gets the server URL entered by the user
        /// </summary>
        public string ServerUrl { get; private set; }

        public ServerUrlForm(string defaultServerUrl = "")
        {
            InitializeComponent();
            Font = SystemFonts.MessageBoxFont;
            // Null is folded to empty so OnLoad can assign it to the text box and test it without
            // a separate null case.
            _defaultServerUrl = defaultServerUrl ?? "";
        }

        private readonly string _defaultServerUrl;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            textBoxUrl.Text = _defaultServerUrl;
            textBoxUrl.Focus();
            // Selecting a pre-filled default lets the first keystroke replace it; an empty box has
            // nothing to select.
            if (!string.IsNullOrEmpty(_defaultServerUrl))
            {
                textBoxUrl.SelectAll();
            }
        }

        private void buttonNext_Click(object sender, EventArgs e)
        {
            string url = textBoxUrl.Text?.Trim();

            if (string.IsNullOrEmpty(url))
            {
                MessageBox.Show(
                    "Please enter the CalmeRel server URL.",
                    "Server URL Required",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                textBoxUrl.Focus();
                return;
            }

            if (!IsValidServerUrl(url))
            {
                MessageBox.Show(
                    "Please enter a valid URL starting with http:// or https://",
                    "Invalid URL",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                textBoxUrl.Focus();
                textBoxUrl.SelectAll();
                return;
            }

            // ServerUrl is assigned only on this path.
            ServerUrl = url;
            DialogResult = DialogResult.OK;
            Close();
        }

        private static bool IsValidServerUrl(string value)
        {
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
            {
                return false;
            }
            return uri.Scheme == Uri.UriSchemeHttp ||
                   uri.Scheme == Uri.UriSchemeHttps;
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
