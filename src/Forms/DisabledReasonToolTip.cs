using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace LoginToCalmeRel.Forms
{
    /// <summary>
    /// Shows an explanation when the cursor hovers over a *disabled*
    /// control. Disabled controls never receive mouse events — not click,
    /// not hover — so the per-control ToolTip simply can't fire for
    /// them. Instead we attach to the control's parent, whose MouseMove
    /// reports the point since the child doesn't block it; child-at-point
    /// resolves whether that is a disabled control carrying a reason.
    /// </summary>
    internal sealed class DisabledReasonToolTip : IDisposable
    {
        private const int CursorOffsetX = 12;
        private const int CursorOffsetY = 18;
        private const int HoverDelayMs = 400;

        // Long enough that a reason reads as a whole sentence rather than
        // as fragments.
        internal const int WrapAtChars = 60;

        /// <summary>
        /// ShowAlways lets the popup appear even when the form isn't the active window.
        /// </summary>
        private readonly ToolTip _toolTip =
            new ToolTip { ShowAlways = true };

        private readonly Timer _hoverTimer =
            new Timer { Interval = HoverDelayMs };

        private readonly Dictionary<Control, string> _reasons =
            new Dictionary<Control, string>();

        private readonly HashSet<Control> _hookedParents =
            new HashSet<Control>();

        private Control _hoverTarget;
        private Control _hoverParent;
        private Point _hoverPoint;
        private bool _shown;

        internal DisabledReasonToolTip()
        {
            _hoverTimer.Tick += HoverTimer_Tick;

            ShowTip = (text, parent, point) =>
                _toolTip.Show(text, parent, point);
            HideTip = parent => _toolTip.Hide(parent);
        }

        /// <summary>
        /// Injected so the hover timing can be tested without showing a
        /// real popup.
        /// </summary>
        internal Action<string, Control, Point> ShowTip;
        internal Action<Control> HideTip;

        internal Control HoverTarget => _hoverTarget;
        internal bool IsShown => _shown;

        /// <summary>
        /// Records the reason for <paramref name="control"/> and disables
        /// it; a null reason enables it again.
        /// </summary>
        internal void SetDisabled(Control control, DisabledReason reason)
        {
            if (control == null) return;
            SetReason(control, reason);
            // The reason is recorded before Enabled changes, so the EnabledChanged handler sees
            // the new state.
            control.Enabled = (reason == null);
        }

        /// <summary>
        /// Remembers why a control is disabled — and wires up the
        /// hide/re-hook bookkeeping the first time a control gets one.
        /// SetDisabled does both calls for the common case; callers that
        /// must set <c>Enabled</c> in *their own* order relative to other
        /// state go through here and keep that order themselves. Hooking
        /// must not depend on the order: a control with a reason is
        /// always hookable, whether reason or Enabled came first.
        /// </summary>
        internal void SetReason(Control control, DisabledReason reason)
        {
            if (control == null) return;

            // Null clears the reason; a popup showing the old one is hidden.
            string text = reason?.ToString();

            string known;
            if (_reasons.TryGetValue(control, out known))
            {
                _reasons[control] = text;
                // Re-setting the same reason leaves a visible popup alone; only a changed text
                // hides it.
                if (known != text) HideIfTarget(control);
                return;
            }

            _reasons[control] = text;
            // Attached once per control; later calls return at the update branch above.
            control.EnabledChanged += (s, e) => HideIfTarget(control);
            // A control that moves gets its new parent hooked. A null parent after removal is
            // ignored by HookParent.
            control.ParentChanged += (s, e) => HookParent(control.Parent);
            HookParent(control.Parent);
        }

        private void HookParent(Control parent)
        {
            // HashSet.Add returns false for a parent already hooked, so its handlers are never
            // attached twice.
            if (parent == null || !_hookedParents.Add(parent))
                return;
            parent.MouseMove += Parent_MouseMove;
            parent.MouseLeave += Parent_MouseLeave;
        }

        /// <summary>
        /// The reason for a control that is both disabled and recorded;
        /// null for anything enabled, unrecorded, or recorded against a
        /// null or empty reason.
        /// </summary>
        internal string ReasonFor(Control control)
        {
            if (control == null || control.Enabled) return null;
            string text;
            return _reasons.TryGetValue(control, out text) && !string.IsNullOrEmpty(text)
                ? text : null;
        }

        /// <summary>
        /// Wraps on word boundaries at roughly <paramref name="maxChars"/>
        /// characters, so a long reason doesn't show as one very wide line.
        /// </summary>
        internal static string Wrap(string text, int maxChars = WrapAtChars)
        {
            if (string.IsNullOrEmpty(text)) return text;

            var builder = new StringBuilder();
            // Existing line breaks are kept as paragraph breaks, and each paragraph is wrapped on
            // its own.
            foreach (string paragraph in text.Split('\n'))
            {
                if (builder.Length > 0) builder.Append('\n');

                int lineLength = 0;
                foreach (string word in paragraph.Split(' '))
                {
                    // A word is never moved onto an empty line, so a word longer than maxChars
                    // stays whole on its own line. With maxChars 10, "aaa bbb ccc" becomes "aaa
                    // bbb\nccc", because 7 + 1 + 3 = 11.
                    if (lineLength > 0 && lineLength + 1 + word.Length > maxChars)
                    {
                        builder.Append('\n');
                        lineLength = 0;
                    }
                    else if (lineLength > 0)
                    {
                        builder.Append(' ');
                        lineLength++;
                    }

                    builder.Append(word);
                    lineLength += word.Length;
                }
            }
            return builder.ToString();
        }

        private void Parent_MouseMove(object sender, MouseEventArgs e)
        {
            var parent = (Control)sender;
            // Only invisible children are skipped, so disabled ones are still found under the
            // cursor. That is what lets the parent report them.
            OnHover(parent,
                parent.GetChildAtPoint(e.Location, GetChildAtPointSkip.Invisible),
                e.Location);
        }

        /// <summary>
        /// The hover policy, separated from the event it came from so it
        /// can be tested with fake controls: the cursor must rest on the
        /// same control for 400 ms before the popup appears.
        /// </summary>
        internal void OnHover(Control parent, Control child, Point location)
        {
            // Empty space, an enabled control or one without a reason hides any popup and cancels
            // a pending one.
            if (ReasonFor(child) == null)
            {
                Hide();
                return;
            }

            // Moving within the same control neither restarts the delay nor moves the popup; the
            // point stays where the cursor entered.
            if (child == _hoverTarget)
                return;   // already counting down, or already shown

            Hide();
            _hoverTarget = child;
            _hoverParent = parent;
            _hoverPoint = new Point(
                location.X + CursorOffsetX,
                location.Y + CursorOffsetY);
            _hoverTimer.Start();
        }

        private void HoverTimer_Tick(object sender, EventArgs e)
        {
            ShowPending();
        }

        /// <summary>
        /// Shows the popup if the cursor is still resting on a disabled
        /// control with a reason. Public-within-assembly so tests can
        /// drive it directly.
        /// </summary>
        internal void ShowPending()
        {
            // Stopping first makes each hover a single tick.
            _hoverTimer.Stop();

            string reason = ReasonFor(_hoverTarget);
            // During the delay the target may have been enabled or lost its reason, or the parent
            // may have been disposed.
            if (reason == null || _hoverParent == null || _hoverParent.IsDisposed)
            {
                Hide();
                return;
            }

            ShowTip(Wrap(reason), _hoverParent, _hoverPoint);
            _shown = true;
        }

        private void Parent_MouseLeave(object sender, EventArgs e)
        {
            Hide();
        }

        private void HideIfTarget(Control control)
        {
            if (_hoverTarget == control)
                Hide();
        }

        private void Hide()
        {
            _hoverTimer.Stop();
            // HideTip is called only for a popup actually shown; a pending one just has its timer
            // stopped.
            if (_shown && _hoverParent != null)
            {
                try { HideTip(_hoverParent); }
                // The parent may already be disposed; hiding must not throw.
                catch (ObjectDisposedException) { }
            }
            _shown = false;
            _hoverTarget = null;
            _hoverParent = null;
        }

        public void Dispose()
        {
            _hoverTimer.Stop();
            _hoverTimer.Tick -= HoverTimer_Tick;
            _hoverTimer.Dispose();

            foreach (var parent in _hookedParents)
            {
                parent.MouseMove -= Parent_MouseMove;
                parent.MouseLeave -= Parent_MouseLeave;
            }
            _hookedParents.Clear();
            _toolTip.Dispose();
        }
    }
}
