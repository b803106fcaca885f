/*
 * Draws a clickable chip with a caption on the left and a hand-drawn cross on the right. Its size
 * comes from fixed paddings, the measured caption and the cross size, so GetPreferredSize,
 * CrossBounds and OnPaint all share the same geometry. A left click is routed by IsOnCross to
 * DeleteClicked or CaptionClicked. The chip never takes focus or a tab stop.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LoginToCalmeRel.Forms
{
    // A small "[caption ×]" token with two hit zones: a click on the caption raises
    // CaptionClicked, a click on the × raises DeleteClicked.
    internal sealed class FilterChip : Control
    {
        /// <summary>
        /// SidePadding, CaptionToCross and CrossSize add up to the chip's width, so changing one
        /// moves the cross and the hit zone with it.
        /// </summary>
        internal const int SidePadding = 6;
        internal const int CaptionToCross = 10;
        internal const int CrossSize = 7;
        private const TextFormatFlags CaptionFlags =
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;

        internal event EventHandler CaptionClicked;
        internal event EventHandler DeleteClicked;

        internal FilterChip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            AutoSize = true;
            Cursor = Cursors.Hand;
        }

        private int CaptionWidth
        {
            // Uses the same flags as drawing so that the measured width matches what OnPaint
            // renders.
            get { return TextRenderer.MeasureText(Text, Font, Size.Empty, CaptionFlags).Width; }
        }

        // Fixed height from a font alone, so callers can size around a chip before one exists.
        internal static int HeightFor(Font font)
        {
            // A font of height 15 gives a chip 21 pixels high.
            return font.Height + 6;
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            // A caption 40 pixels wide gives 6 + 40 + 10 + 7 + 6 = 69 pixels.
            return new Size(SidePadding + CaptionWidth + CaptionToCross + CrossSize + SidePadding,
                            HeightFor(Font));
        }

        internal Rectangle CrossBounds
        {
            // For a 69 by 21 chip the cross sits at x 56, y 7 and is 7 by 7.
            get { return new Rectangle(Width - SidePadding - CrossSize, (Height - CrossSize) / 2, CrossSize, CrossSize); }
        }

        internal bool IsOnCross(Point p)
        {
            // Only X is tested, and the zone reaches 5 pixels left of the cross. For a 69-wide
            // chip any click at x 51 or greater deletes.
            return p.X >= CrossBounds.Left - 5;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Text, Font,
                new Rectangle(SidePadding, 0, CaptionWidth, Height),
                ForeColor, BackColor, CaptionFlags);

            Rectangle c = CrossBounds;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen p = new Pen(ForeColor, 1.2f))
            {
                // The two diagonals of CrossBounds, drawn inside its right and bottom edges, form
                // the ×.
                e.Graphics.DrawLine(p, c.Left, c.Top, c.Right - 1, c.Bottom - 1);
                e.Graphics.DrawLine(p, c.Left, c.Bottom - 1, c.Right - 1, c.Top);
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left) return;
            // Clicks other than the left button raise neither event.
            EventHandler handler = IsOnCross(e.Location) ? DeleteClicked : CaptionClicked;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }
}
