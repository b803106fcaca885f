using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LoginToCalmeRel.Forms
{
    // A ComboBox held at a pinned closed height: once the handle exists, the item height is
    // shrunk by the difference between the control's Height and ClosedHeight.
    // HoverGuardComboBox is this class plus the hover fix.
    internal class FixedHeightComboBox : ComboBox
    {
        private const int CB_SETITEMHEIGHT = 0x0153;
        private const int CB_GETITEMHEIGHT = 0x0154;
        private int _closedHeight;

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        internal int ClosedHeight
        {
            get { return _closedHeight; }
            // Height is assigned first so the excess is measured against the new target.
            set { _closedHeight = value; Height = value; FitClosedHeight(); }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            FitClosedHeight();
        }

        /// <summary>
        /// Font and colour changes can make the control recompute its height, so the fit is
        /// reapplied each time.
        /// </summary>
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); FitClosedHeight(); }
        protected override void OnBackColorChanged(EventArgs e) { base.OnBackColorChanged(e); FitClosedHeight(); }
        protected override void OnForeColorChanged(EventArgs e) { base.OnForeColorChanged(e); FitClosedHeight(); }

        private void FitClosedHeight()
        {
            if (_closedHeight <= 0 || !IsHandleCreated) return;
            // Extra height the control has over the target; e.g. Height 24 with ClosedHeight 21
            // gives 3, so an item height of 18 becomes 15.
            int excess = Height - _closedHeight;

            // wParam -1 addresses the selection field height rather than a list item.
            int itemHeight = SendMessage(Handle, CB_GETITEMHEIGHT, new IntPtr(-1), IntPtr.Zero).ToInt32();
            if (itemHeight <= 0) return;
            int wanted = itemHeight - excess;
            // Skips non-positive results and a no-op resend, which also stops repeat calls from
            // drifting.
            if (wanted <= 0 || wanted == itemHeight) return;
            SendMessage(Handle, CB_SETITEMHEIGHT, new IntPtr(-1), new IntPtr(wanted));
        }
    }
}
