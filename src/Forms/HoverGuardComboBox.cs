/*
 * Modifies the list portion of a fixed-height combo box in two ways. WM_CTLCOLORLISTBOX is
 * answered with the system window-color brush, so the drop-down background follows that color. A
 * mouse move over the open list without the left button held is passed to the base control between
 * a snapshot of the edit text and selection and a restore of them, so hovering items does not
 * overwrite what the user typed.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LoginToCalmeRel.Forms
{
    // FixedHeightComboBox that paints its drop-down list with the window color and keeps the
    // edit text and selection unchanged while the mouse hovers over the open list.
    internal sealed class HoverGuardComboBox : FixedHeightComboBox
    {
        private const int WM_MOUSEMOVE = 0x0200;
        private const int MK_LBUTTON = 0x0001;
        private const int WM_CTLCOLORLISTBOX = 0x0134;
        private const int COLOR_WINDOW = 5;

        [DllImport("user32.dll")]
        private static extern IntPtr GetSysColorBrush(int nIndex);

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_CTLCOLORLISTBOX)
            {
                // Returning without calling the base handler makes this brush the list background.
                m.Result = GetSysColorBrush(COLOR_WINDOW);
                return;
            }

            // Moves while the left button is held go straight to the base handler, so dragging
            // through the list still behaves normally.
            if (m.Msg == WM_MOUSEMOVE && (m.WParam.ToInt64() & MK_LBUTTON) == 0 && IsHandleCreated && DroppedDown)
            {
                string text = Text;
                int selectionStart = SelectionStart;
                int selectionLength = SelectionLength;
                base.WndProc(ref m);

                bool textChanged = Text != text;
                // Text is assigned only when it differs, which avoids an extra TextChanged for an
                // unchanged box.
                if (textChanged) Text = text;
                if (textChanged || SelectionStart != selectionStart || SelectionLength != selectionLength)
                {
                    // The clamps keep the restored selection inside the current text, so neither
                    // the start nor the start plus the length runs past its end.
                    int length = Text?.Length ?? 0;
                    SelectionStart = Math.Min(selectionStart, length);
                    SelectionLength = Math.Min(selectionLength, Math.Max(0, length - SelectionStart));
                }
                return;
            }

            base.WndProc(ref m);
        }
    }
}
