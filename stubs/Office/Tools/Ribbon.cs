// Stand-in for VSTO's designer ribbon (Microsoft.Office.Tools.Ribbon): a ribbon's tabs, groups,
// buttons and labels, drawn as WinForms controls in the panel the Excel window offers. A button
// shows its Enabled state and its ScreenTip/SuperTip as a tooltip, and a click raises Click.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Microsoft.Office.Tools.Ribbon
{
    public delegate void RibbonControlEventHandler(object sender, RibbonControlEventArgs e);

    public delegate void RibbonUIEventHandler(object sender, RibbonUIEventArgs e);

    public class RibbonControlEventArgs : EventArgs { }

    public class RibbonUIEventArgs : EventArgs { }

    /// <summary>The Office ribbon as a whole, as a tab's RibbonUI gives it.</summary>
    public interface IRibbonUI
    {
        void ActivateTab(string controlId);
    }

    public abstract class RibbonBase : IRibbonUI
    {
        private TabControl tabControl;

        public string Name { get; set; }

        public List<RibbonTab> Tabs { get; } = new List<RibbonTab>();

        public event RibbonUIEventHandler Load;

        /// <summary>Draws the ribbon's tabs into the host's ribbon panel, then raises Load.</summary>
        public void Render(Control host)
        {
            var tips = new ToolTip { ShowAlways = true };
            tabControl = new TabControl { Dock = DockStyle.Fill };
            foreach (var tab in Tabs)
            {
                tab.RibbonUI = this;
                var page = new TabPage(tab.Label) { Name = tab.Name };
                var row = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
                foreach (var group in tab.Groups)
                {
                    var box = new GroupBox { Text = group.Label, Name = group.Name };
                    foreach (var item in group.Items)
                    {
                        var control = item.Render(tips);
                        control.TextChanged += (s, e) => Arrange(box);
                        box.Controls.Add(control);
                    }
                    Arrange(box);
                    ShowDisabledTips(box, tips);
                    row.Controls.Add(box);
                }
                page.Controls.Add(row);
                tabControl.TabPages.Add(page);
            }
            host.Controls.Add(tabControl);
            Load?.Invoke(this, new RibbonUIEventArgs());
        }

        // A disabled control gets no mouse events, so its group shows the control's tip for it.
        private static void ShowDisabledTips(GroupBox box, ToolTip tips)
        {
            Control tipFor = null;
            box.MouseMove += (s, e) =>
            {
                var under = box.GetChildAtPoint(e.Location);
                if (under == tipFor) return;
                tipFor = under != null && !under.Enabled ? under : null;
                if (tipFor == null) tips.Hide(box);
                else tips.Show(tips.GetToolTip(tipFor), box, e.X + 12, e.Y + 18);
            };
            box.MouseLeave += (s, e) => { tipFor = null; tips.Hide(box); };
        }

        // Two rows of controls, in as many columns as the group needs.
        private static void Arrange(GroupBox box)
        {
            int x = 6, width = 0, i = 0;
            foreach (Control control in box.Controls)
            {
                control.Location = new Point(x, 16 + i % 2 * 30);
                width = Math.Max(width, control.PreferredSize.Width);
                if (++i % 2 == 0) { x += width + 6; width = 0; }
            }
            box.Size = new Size(x + width + 6, 78);
        }

        public void ActivateTab(string controlId)
        {
            var page = tabControl?.TabPages.Cast<TabPage>().FirstOrDefault(p => p.Name == controlId);
            if (page != null) tabControl.SelectedTab = page;
        }
    }

    public class RibbonTab
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public List<RibbonGroup> Groups { get; } = new List<RibbonGroup>();
        public IRibbonUI RibbonUI { get; internal set; }
    }

    public class RibbonGroup
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public List<RibbonControl> Items { get; } = new List<RibbonControl>();
    }

    /// <summary>A control on a group; its properties follow onto the drawn control.</summary>
    public abstract class RibbonControl
    {
        private string label, screenTip, superTip;
        private bool enabled = true;
        private ToolTip tips;

        internal Control Drawn { get; private set; }

        public string Name { get; set; }

        public string Label { get => label; set { label = value; if (Drawn != null) Drawn.Text = value; } }

        public bool Enabled { get => enabled; set { enabled = value; if (Drawn != null) Drawn.Enabled = value; } }

        public string ScreenTip { get => screenTip; set { screenTip = value; ShowTip(); } }

        public string SuperTip { get => superTip; set { superTip = value; ShowTip(); } }

        internal Control Render(ToolTip tips)
        {
            this.tips = tips;
            Drawn = Create();
            Drawn.Name = Name;
            Drawn.Text = label;
            Drawn.Enabled = enabled;
            Drawn.AutoSize = true;
            ShowTip();
            return Drawn;
        }

        protected abstract Control Create();

        private void ShowTip()
        {
            if (Drawn == null) return;
            tips.SetToolTip(Drawn, string.IsNullOrEmpty(superTip) ? screenTip : screenTip + "\n" + superTip);
        }
    }

    public class RibbonButton : RibbonControl
    {
        public event RibbonControlEventHandler Click;

        /// <summary>Clicks the button as a user would: nothing happens while it is disabled.</summary>
        public void PerformClick()
        {
            if (Enabled) Click?.Invoke(this, new RibbonControlEventArgs());
        }

        protected override Control Create()
        {
            var button = new Button();
            button.Click += (s, e) => PerformClick();
            return button;
        }
    }

    public class RibbonLabel : RibbonControl
    {
        protected override Control Create() => new Label();
    }
}
