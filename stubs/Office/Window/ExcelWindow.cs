// Stand-in for Excel's main window (WinForms): a File menu, the panel the add-in's ribbon tab is
// hosted in, the active sheet's cells in a grid with sheet tabs (PivotTables shown by name and
// fields), the PivotTable field list, the Queries & Connections pane and a status bar.
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace OfficeStandIn.Window
{
    /// <summary>
    /// Shows the Application's workbooks in a WinForms form and turns user actions into calls on
    /// the object model. Menu items open, save and close workbooks; grid selections and edits go
    /// through Range.Select and Range.Value2; field-list buttons set a cube field's orientation and
    /// update its PivotTable. The model's Changed event only schedules a refresh, and RefreshView
    /// then rebuilds the title, workbook list, sheet tabs, grid, field list and connections from
    /// the model. While it runs, syncing is set so the controls' own change events are not fed
    /// back. COMExceptions from these calls appear as warning boxes instead of propagating.
    /// </summary>
    public class ExcelWindow : Form
    {
        private readonly Application app;
        private readonly ComboBox books = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        private readonly Label address = new Label { AutoSize = false, Width = 80, TextAlign = ContentAlignment.MiddleLeft };
        private readonly DataGridView grid = new DataGridView
        {
            Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false, RowHeadersWidth = 50, EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2,
        };
        private readonly TabControl sheetTabs = new TabControl { Dock = DockStyle.Bottom, Height = 24 };
        private readonly ToolStripStatusLabel status = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        private readonly Panel fieldPane = new Panel { Dock = DockStyle.Right, Width = 240, Visible = false };
        private readonly Label fieldTitle = new Label { Dock = DockStyle.Top, Height = 40 };
        private readonly ListBox fieldList = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        private readonly Panel connectionsPane = new Panel { Dock = DockStyle.Right, Width = 260, Visible = false };
        private readonly ListBox connectionList = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        private bool refreshPending, syncing, quitting, allowEdit;

        internal ExcelWindow(Application app)
        {
            this.app = app;
            Text = "Excel";
            Size = new Size(1100, 720);

            RibbonHost = new Panel { Dock = DockStyle.Top, Height = 120, BackColor = SystemColors.ControlLight };

            var menu = new MenuStrip();
            var file = new ToolStripMenuItem("&File");
            file.DropDownItems.Add("&New", null, (s, e) => Try(() => app.Workbooks.Add()));
            file.DropDownItems.Add("&Open...", null, (s, e) => OpenFile());
            file.DropDownItems.Add("&Save", null, (s, e) => SaveBook(false));
            file.DropDownItems.Add("Save &As...", null, (s, e) => SaveBook(true));
            file.DropDownItems.Add("&Close", null, (s, e) => CloseBook(app.ActiveWorkbook));
            file.DropDownItems.Add("E&xit", null, (s, e) => Close());
            var view = new ToolStripMenuItem("&View");
            view.DropDownItems.Add("PivotTable &Field List", null, (s, e) =>
            {
                if (app.ActiveWorkbook != null) app.ActiveWorkbook.ShowPivotTableFieldList = !app.ActiveWorkbook.ShowPivotTableFieldList;
            });
            view.DropDownItems.Add("&Queries && Connections", null, (s, e) => ShowQueriesAndConnections());
            menu.Items.Add(file);
            menu.Items.Add(view);

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30, Padding = new Padding(2) };
            bar.Controls.Add(new Label { Text = "Workbook:", AutoSize = true, Margin = new Padding(3, 7, 3, 0) });
            bar.Controls.Add(books);
            bar.Controls.Add(address);
            books.SelectedIndexChanged += (s, e) =>
            {
                if (!syncing && books.SelectedItem is string name && app.Workbooks.Find(name) is Workbook wb) wb.Activate();
            };

            var fieldButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 64 };
            foreach (var (label, area) in new[] { ("Filters", XlPivotFieldOrientation.xlPageField), ("Columns", XlPivotFieldOrientation.xlColumnField),
                                                  ("Rows", XlPivotFieldOrientation.xlRowField), ("Remove", XlPivotFieldOrientation.xlHidden) })
            {
                var button = new Button { Text = label, Width = 105 };
                button.Click += (s, e) => MoveField(area);
                fieldButtons.Controls.Add(button);
            }
            fieldPane.Controls.Add(fieldList);
            fieldPane.Controls.Add(fieldButtons);
            fieldPane.Controls.Add(fieldTitle);

            var closeConnections = new Button { Text = "Close", Dock = DockStyle.Bottom };
            closeConnections.Click += (s, e) => connectionsPane.Visible = false;
            connectionsPane.Controls.Add(connectionList);
            connectionsPane.Controls.Add(closeConnections);
            connectionsPane.Controls.Add(new Label { Text = "Queries & Connections", UseMnemonic = false, Dock = DockStyle.Top, Font = new Font(Font, FontStyle.Bold) });

            var statusStrip = new StatusStrip();
            statusStrip.Items.Add(status);

            grid.SelectionChanged += (s, e) => OnGridSelection();
            grid.CellDoubleClick += (s, e) => OnGridDoubleClick(e);
            grid.CellBeginEdit += (s, e) =>
            {
                if (Sheet?.PivotAt(e.RowIndex + 1, e.ColumnIndex + 1) != null) e.Cancel = true;
                // As in Excel a click does not open the cell editor; typing, F2 or a double-click does.
                else if (MouseButtons != MouseButtons.None && !allowEdit) e.Cancel = true;
                else app.IsEditingCell = true;
            };
            grid.CellEndEdit += (s, e) => OnCellEdited(e.RowIndex, e.ColumnIndex);
            sheetTabs.SelectedIndexChanged += (s, e) =>
            {
                if (!syncing && sheetTabs.SelectedTab?.Tag is Worksheet ws) ws.Activate();
            };

            Controls.Add(grid);
            Controls.Add(fieldPane);
            Controls.Add(connectionsPane);
            Controls.Add(sheetTabs);
            Controls.Add(bar);
            Controls.Add(RibbonHost);
            Controls.Add(menu);
            Controls.Add(statusStrip);
            MainMenuStrip = menu;

            app.Changed += ScheduleRefresh;
            HandleCreated += (s, e) => RefreshView();
            Shown += (s, e) => RefreshView();
        }

        /// <summary>The panel the add-in's ribbon tab is placed in.</summary>
        public Panel RibbonHost { get; }

        private Worksheet Sheet => app.ActiveWorkbook?.ActiveSheet as Worksheet;

        internal void ShowQueriesAndConnections()
        {
            connectionsPane.Visible = true;
            ScheduleRefresh();
        }

        internal void CloseForQuit()
        {
            quitting = true;
            if (InvokeRequired) BeginInvoke((Action)Close); else Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The user closing the window closes each workbook as Excel does, asking to save changes.
            if (!quitting)
                foreach (Workbook wb in app.Workbooks.List.ToList())
                    if (!CloseBook(wb)) { e.Cancel = true; return; }
            base.OnFormClosing(e);
        }

        // Model changes may come from any thread and in bursts; the view is rebuilt once, on the UI thread.
        private void ScheduleRefresh()
        {
            if (!IsHandleCreated || refreshPending) return;
            refreshPending = true;
            BeginInvoke((Action)RefreshView);
        }

        private void RefreshView()
        {
            refreshPending = false;
            syncing = true;
            try
            {
                var wb = app.ActiveWorkbook;
                var ws = Sheet;
                Text = (wb == null ? "" : wb.Name + " - ") + "Excel";
                books.Items.Clear();
                foreach (Workbook b in app.Workbooks.List) books.Items.Add(b.Name);
                books.SelectedItem = wb?.Name;
                status.Text = app.StatusBar as string ?? (app.IsEditingCell ? "Edit" : "Ready");
                UseWaitCursor = app.Cursor == XlMousePointer.xlWait;
                address.Text = app.ActiveCell?.Address.Replace("$", "");

                // Rebuilt only when the sheets change: rebuilding moves the focus, which ends cell editing.
                var sheets = wb?.Worksheets.List.ToList() ?? new System.Collections.Generic.List<Worksheet>();
                if (!sheets.SequenceEqual(sheetTabs.TabPages.Cast<TabPage>().Select(p => (Worksheet)p.Tag)))
                {
                    sheetTabs.TabPages.Clear();
                    foreach (var sheet in sheets) sheetTabs.TabPages.Add(new TabPage(sheet.Name) { Tag = sheet });
                }
                var tab = sheetTabs.TabPages.Cast<TabPage>().FirstOrDefault(p => p.Tag == ws);
                if (tab != null && sheetTabs.SelectedTab != tab) sheetTabs.SelectedTab = tab;
                if (!grid.IsCurrentCellInEditMode) FillGrid(ws);
                FillFieldList(wb, ws);
                connectionList.Items.Clear();
                if (wb != null)
                    foreach (WorkbookConnection c in wb.Connections.List)
                        connectionList.Items.Add(c.Name + (string.IsNullOrEmpty(c.Description) ? "" : " - " + c.Description.Split('\n')[0]));
            }
            finally { syncing = false; }
        }

        private void FillGrid(Worksheet ws)
        {
            grid.Visible = ws != null;
            if (ws == null) return;
            int rows = Math.Max(60, ws.Values.Keys.Select(k => k.Row).Concat(ws.Tables.List.Select(p => p.Row + p.Height)).DefaultIfEmpty(0).Max() + 10);
            int cols = Math.Max(20, ws.Values.Keys.Select(k => k.Col).Concat(ws.Tables.List.Select(p => p.Col + p.Width)).DefaultIfEmpty(0).Max() + 5);
            if (grid.ColumnCount != cols)
            {
                grid.Columns.Clear();
                for (int c = 1; c <= cols; c++)
                    grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Range.ColumnName(c), Width = 90, SortMode = DataGridViewColumnSortMode.NotSortable });
            }
            if (grid.RowCount != rows) grid.RowCount = rows;
            for (int r = 0; r < rows; r++)
            {
                grid.Rows[r].HeaderCell.Value = (r + 1).ToString();
                for (int c = 0; c < cols; c++)
                {
                    var cell = grid.Rows[r].Cells[c];
                    ws.Values.TryGetValue((r + 1, c + 1), out var v);
                    cell.Value = v;
                    cell.Style.BackColor = Color.Empty;
                    cell.Style.Font = null;
                }
            }
            foreach (PivotTable pt in ws.Tables.List)
            {
                var layout = pt.Layout();
                for (int r = 0; r < pt.Height && pt.Row - 1 + r < rows; r++)
                    for (int c = 0; c < pt.Width && pt.Col - 1 + c < cols; c++)
                    {
                        var cell = grid.Rows[pt.Row - 1 + r].Cells[pt.Col - 1 + c];
                        cell.Value = layout[r, c];
                        cell.Style.BackColor = pt.ShowDrillIndicators ? Color.AliceBlue : Color.Gainsboro;
                        if (r == 0) cell.Style.Font = new Font(grid.Font, FontStyle.Bold);
                    }
            }
            // Columns widen to their longest text, so PivotTable names and fields can be read.
            foreach (DataGridViewColumn column in grid.Columns)
                column.Width = Math.Max(90, grid.Rows.Cast<DataGridViewRow>()
                    .Select(r => TextRenderer.MeasureText(r.Cells[column.Index].Value?.ToString() ?? "", grid.Font).Width + 12).Max());
            var sel = ws.Selection;
            if (sel.Row <= rows && sel.Column <= cols)
            {
                grid.CurrentCell = grid.Rows[sel.Row - 1].Cells[sel.Column - 1];
                grid.ClearSelection();
                for (int r = sel.Row; r <= Math.Min(sel.LastRow, rows); r++)
                    for (int c = sel.Column; c <= Math.Min(sel.LastColumn, cols); c++)
                        grid.Rows[r - 1].Cells[c - 1].Selected = true;
            }
        }

        private void FillFieldList(Workbook wb, Worksheet ws)
        {
            PivotTable pt = null;
            var cell = app.ActiveCell;
            if (cell != null) pt = ws?.PivotAt(cell.Row, cell.Column);
            fieldPane.Visible = wb != null && wb.ShowPivotTableFieldList && pt != null;
            fieldPane.Tag = pt;
            var selected = (fieldList.SelectedItem as FieldItem)?.Field.Name;
            fieldList.Items.Clear();
            if (pt == null) return;
            fieldTitle.Text = "PivotTable Fields: " + pt.Name + "\nSelect a field, then choose its area.";
            foreach (CubeField cf in pt.CubeFields.List)
            {
                var item = new FieldItem(cf);
                fieldList.Items.Add(item);
                if (cf.Name == selected) fieldList.SelectedItem = item;
            }
        }

        private void MoveField(XlPivotFieldOrientation area)
        {
            if (!(fieldList.SelectedItem is FieldItem item) || !(fieldPane.Tag is PivotTable pt)) return;
            Try(() =>
            {
                item.Field.Orientation = area;
                pt.Update();
            });
        }

        private void OnGridSelection()
        {
            var ws = Sheet;
            // Only the user's selecting (a click, or keys in the focused grid) counts; the grid also
            // moves its current cell by itself when shown.
            if (syncing || !(grid.Focused || MouseButtons != MouseButtons.None) || ws == null || grid.SelectedCells.Count == 0) return;
            var cells = grid.SelectedCells.Cast<DataGridViewCell>().ToList();
            var range = new Range(ws, cells.Min(c => c.RowIndex) + 1, cells.Min(c => c.ColumnIndex) + 1,
                                      cells.Max(c => c.RowIndex) + 1, cells.Max(c => c.ColumnIndex) + 1);
            var old = ws.Selection;
            if (old.Row == range.Row && old.Column == range.Column && old.LastRow == range.LastRow && old.LastColumn == range.LastColumn) return;
            Try(range.Select);
        }

        private void OnGridDoubleClick(DataGridViewCellEventArgs e)
        {
            var ws = Sheet;
            if (ws == null || e.RowIndex < 0 || e.ColumnIndex < 0) return;
            var cell = new Range(ws, e.RowIndex + 1, e.ColumnIndex + 1, e.RowIndex + 1, e.ColumnIndex + 1);
            bool cancel = false;
            Try(() => cancel = app.RaiseSheetBeforeDoubleClick(ws, cell));
            if (cancel || ws.PivotAt(cell.Row, cell.Column) != null) return;
            allowEdit = true;
            try { grid.BeginEdit(true); }
            finally { allowEdit = false; }
        }

        private void OnCellEdited(int row, int col)
        {
            var ws = Sheet;
            var text = grid.Rows[row].Cells[col].Value?.ToString();
            app.IsEditingCell = false;
            if (ws == null) return;
            // Typed text becomes a double when it parses as one in the current culture and
            // otherwise stays a string; unlike Excel, text such as TRUE, a date or a percentage is
            // not converted.
            object value = double.TryParse(text, out var number) ? (object)number : text;
            ws.Values.TryGetValue((row + 1, col + 1), out var old);
            if (Equals(old, value) || (old == null && string.IsNullOrEmpty(text))) return;
            Try(() => new Range(ws, row + 1, col + 1, row + 1, col + 1).Value2 = value);
        }

        private void OpenFile()
        {
            using (var dialog = new OpenFileDialog { Filter = "Workbooks (*.xlsx)|*.xlsx|Connection files (*.odc)|*.odc|All files (*.*)|*.*" })
                if (dialog.ShowDialog(this) == DialogResult.OK) Try(() => app.Workbooks.Open(dialog.FileName));
        }

        private bool SaveBook(bool saveAs, Workbook wb = null)
        {
            wb = wb ?? app.ActiveWorkbook;
            if (wb == null) return true;
            if (!saveAs && !string.IsNullOrEmpty(wb.Path)) return Try(wb.Save);
            using (var dialog = new SaveFileDialog { Filter = "Workbooks (*.xlsx)|*.xlsx|All files (*.*)|*.*", FileName = wb.Name })
                return dialog.ShowDialog(this) == DialogResult.OK && Try(() => wb.SaveAs(dialog.FileName));
        }

        // Asks to save unsaved changes, then closes; false when the user (or a handler) cancelled.
        private bool CloseBook(Workbook wb)
        {
            if (wb == null) return true;
            if (!wb.Saved)
            {
                var answer = MessageBox.Show(this, "Save changes to '" + wb.Name + "'?", "Excel", MessageBoxButtons.YesNoCancel);
                if (answer == DialogResult.Cancel || (answer == DialogResult.Yes && !SaveBook(false, wb))) return false;
            }
            Try(() => wb.Close(false));
            return !app.Workbooks.List.Contains(wb);
        }

        private bool Try(Action action)
        {
            try { action(); return true; }
            catch (COMException ex)
            {
                MessageBox.Show(this, ex.Message, "Excel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        private sealed class FieldItem
        {
            internal FieldItem(CubeField field) { Field = field; }

            internal CubeField Field { get; }

            public override string ToString()
            {
                var area = Field.Orientation == XlPivotFieldOrientation.xlPageField ? "Filters"
                    : Field.Orientation == XlPivotFieldOrientation.xlColumnField ? "Columns"
                    : Field.Orientation == XlPivotFieldOrientation.xlRowField ? "Rows" : "-";
                return Field.Caption + "   [" + area + "]";
            }
        }
    }
}
