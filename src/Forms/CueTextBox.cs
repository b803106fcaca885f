/*
 * Shows grey placeholder text inside a TextBox. The cue is painted directly onto the control's
 * window after the base control has handled WM_PAINT. Focus, text and cue changes invalidate the
 * box, so the following paint either draws the cue or leaves it out, as ShouldPaintCue decides.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LoginToCalmeRel.Forms
{
    // TextBox with a placeholder ("cue") shown while the box is enabled, empty and unfocused.
    internal sealed class CueTextBox : TextBox
    {
        private const int WM_PAINT = 0x0F;

        private string _cueText;
        public string CueText
        {
            get { return _cueText; }
            set
            {
                // Setting the same text does nothing. Before the handle exists there is nothing to
                // repaint, and the first paint picks up the stored value.
                if (_cueText == value) return;
                _cueText = value;
                if (IsHandleCreated) Invalidate();
            }
        }

        internal bool ShouldPaintCue
        {
            // Checks TextLength, so the window text is measured without building a string.
            get { return Enabled && !Focused && TextLength == 0 && !string.IsNullOrEmpty(_cueText); }
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

        // Drawn from WM_PAINT after the base control has painted, so the cue lands on top.
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg != WM_PAINT || !ShouldPaintCue) return;
            using (Graphics g = Graphics.FromHwnd(Handle))
            {
                // NoPrefix prints an ampersand literally. A multiline box wraps the cue, and a
                // single-line box keeps it on one line.
                TextFormatFlags flags = TextFormatFlags.NoPrefix
                    | (Multiline ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine);
                TextRenderer.DrawText(g, _cueText, Font, ClientRectangle,
                    SystemColors.GrayText, BackColor, flags);
            }
        }
    }
}
