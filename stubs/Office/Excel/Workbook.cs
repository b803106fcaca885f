// Stand-in for Excel's Workbook, Sheets, Worksheet (_Worksheet) and Range objects
// (Microsoft.Office.Interop.Excel): plain state, saved in the stand-in's own XML file format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Holds a workbook's sheets, connections, pivot caches and custom XML parts as plain in-memory
    /// state. Saving goes through WorkbookFile after the Application's before-save event, and
    /// closing follows the before-close event; either handler can cancel. Cell values live in each
    /// Worksheet's dictionary, keyed by row and column. A Range is just a sheet plus a rectangle
    /// with its corners put in order, and it reads or writes that dictionary. Changes the window
    /// must show call Application.NotifyChanged.
    /// </summary>
    public class Workbook
    {
        private Worksheet activeSheet;
        private string fullPath;
        private bool showFieldList;

        internal Workbook(Application app, string name)
        {
            Application = app;
            Name = name;
            Worksheets = new Sheets(this);
            Connections = new Connections(this);
            Caches = new PivotCaches(this);
            CustomXMLParts = new Microsoft.Office.Core.CustomXMLParts();
            Saved = true;
        }

        public Application Application { get; }

        public string Name { get; private set; }

        /// <summary>The folder the workbook was saved in; empty for a workbook never saved.</summary>
        public string Path => fullPath == null ? string.Empty : System.IO.Path.GetDirectoryName(fullPath);

        public string FullName => fullPath ?? Name;

        public bool Saved { get; set; }

        /// <summary>Whether the window shows the PivotTable field list.</summary>
        public bool ShowPivotTableFieldList
        {
            get => showFieldList;
            set { showFieldList = value; Application.NotifyChanged(); }
        }

        public Sheets Worksheets { get; }

        public Connections Connections { get; }

        internal PivotCaches Caches { get; }

        public Microsoft.Office.Core.CustomXMLParts CustomXMLParts { get; }

        public dynamic ActiveSheet => activeSheet;

        public PivotCaches PivotCaches() => Caches;

        internal Worksheet ActiveWorksheet { get => activeSheet; set => activeSheet = value; }

        internal IEnumerable<PivotTable> AllPivotTables => Worksheets.List.SelectMany(ws => ws.Tables.List);

        public void Activate() => Application.SetActiveWorkbook(this, true);

        /// <summary>Saves to its file; a workbook never saved goes to the current folder as Name.xlsx.</summary>
        public void Save() => SaveTo(fullPath ?? System.IO.Path.GetFullPath(Name + ".xlsx"), fullPath == null);

        /// <summary>
        /// Only Filename is taken here, and a relative name resolves against the current folder;
        /// Excel's other SaveAs arguments, such as FileFormat, are not accepted.
        /// </summary>
        public void SaveAs(object Filename) => SaveTo(System.IO.Path.GetFullPath((string)Filename), true);

        private void SaveTo(string path, bool saveAsUI)
        {
            if (Application.RaiseWorkbookBeforeSave(this, saveAsUI)) return;
            WorkbookFile.Save(this, path);
            fullPath = path;
            Name = System.IO.Path.GetFileName(path);
            Saved = true;
            Application.NotifyChanged();
        }

        internal void SetLoadedPath(string path)
        {
            fullPath = path;
            Name = System.IO.Path.GetFileName(path);
        }

        /// <summary>Closes the workbook after WorkbookBeforeClose (which may cancel); SaveChanges true saves first.</summary>
        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            // When SaveChanges is omitted, this stub closes without saving even if the workbook
            // has changes, unlike Excel, which asks the user whether to save; RouteWorkbook is
            // ignored.
            if (Application.RaiseWorkbookBeforeClose(this)) return;
            if (SaveChanges is bool save && save)
            {
                if (Filename is string name) SaveAs(name); else Save();
            }
            CloseNow();
        }

        internal void CloseNow()
        {
            var books = Application.Workbooks.List;
            books.Remove(this);
            if (ReferenceEquals(Application.ActiveWorkbook, this))
                Application.SetActiveWorkbook(books.LastOrDefault(), books.Count > 0);
            Application.NotifyChanged();
        }
    }

    public class Sheets : ComItems<Worksheet>
    {
        private readonly Workbook wb;

        internal Sheets(Workbook wb) { this.wb = wb; }

        internal override string NameOf(Worksheet item) => item.Name;

        internal Worksheet AddSheet(string name)
        {
            var ws = new Worksheet(wb, name);
            List.Add(ws);
            if (wb.ActiveWorksheet == null) wb.ActiveWorksheet = ws;
            return ws;
        }
    }

    public interface _Worksheet
    {
        dynamic PivotTables(object Index = null);
    }

    public class Worksheet : _Worksheet
    {
        internal readonly Dictionary<(int Row, int Col), object> Values = new Dictionary<(int, int), object>();
        internal Range SelectionRange;

        internal Worksheet(Workbook wb, string name)
        {
            Workbook = wb;
            Name = name;
            Tables = new PivotTables(this);
            SelectionRange = new Range(this, 1, 1, 1, 1);
        }

        internal Workbook Workbook { get; }

        internal PivotTables Tables { get; }

        public string Name { get; set; }

        public dynamic Parent => Workbook;

        public Application Application => Workbook.Application;

        /// <summary>Every cell of the sheet; index it as Cells[row, column].</summary>
        public Range Cells => new Range(this, 1, 1, 1048576, 16384);

        /// <summary>The sheet's PivotTables collection, or one PivotTable by index or name.</summary>
        public dynamic PivotTables(object Index = null) => Com.IsMissing(Index) ? (object)Tables : Tables.Get(Index);

        internal Range ActiveCell => new Range(this, SelectionRange.Row, SelectionRange.Column, SelectionRange.Row, SelectionRange.Column);

        internal Range Selection => SelectionRange;

        public void Activate()
        {
            if (!ReferenceEquals(Application.ActiveWorkbook, Workbook)) Workbook.Activate();
            if (ReferenceEquals(Workbook.ActiveWorksheet, this)) return;
            Workbook.ActiveWorksheet = this;
            Application.RaiseSheetActivate(this);
        }

        internal PivotTable PivotAt(int row, int col) => Tables.List.FirstOrDefault(p => p.Contains(row, col));
    }

    public class Range
    {
        internal Range(Worksheet ws, int row1, int col1, int row2, int col2)
        {
            Worksheet = ws;
            Row = Math.Min(row1, row2);
            Column = Math.Min(col1, col2);
            LastRow = Math.Max(row1, row2);
            LastColumn = Math.Max(col1, col2);
        }

        public Worksheet Worksheet { get; }

        internal Application Application => Worksheet.Application;

        public int Row { get; }

        public int Column { get; }

        internal int LastRow { get; }

        internal int LastColumn { get; }

        internal int Count => (LastRow - Row + 1) * (LastColumn - Column + 1);

        /// <summary>The cell at (RowIndex, ColumnIndex), counted from this range's top-left cell.</summary>
        [IndexerName("_Default")]
        public dynamic this[object RowIndex, object ColumnIndex]
        {
            get
            {
                int r = Row + Convert.ToInt32(RowIndex) - 1, c = Column + Convert.ToInt32(ColumnIndex) - 1;
                return new Range(Worksheet, r, c, r, c);
            }
        }

        /// <summary>A cell's value, or for several cells a 1-based object[rows, columns]; assigning sets every
        /// cell of the range (null or "" clears).</summary>
        public dynamic Value2
        {
            get
            {
                if (Count == 1) return Cell(Row, Column);
                var values = (object[,])Array.CreateInstance(typeof(object), new[] { LastRow - Row + 1, LastColumn - Column + 1 }, new[] { 1, 1 });
                for (int r = Row; r <= LastRow; r++)
                    for (int c = Column; c <= LastColumn; c++) values[r - Row + 1, c - Column + 1] = Cell(r, c);
                return values;
            }
            set
            {
                // Unlike Excel, which spreads an array value over the range's cells, this stub
                // stores the same value, array or not, in every cell.
                for (int r = Row; r <= LastRow; r++)
                    for (int c = Column; c <= LastColumn; c++)
                    {
                        if (value == null || (value is string s && s.Length == 0)) Worksheet.Values.Remove((r, c));
                        else Worksheet.Values[(r, c)] = (object)value;
                    }
                Worksheet.Workbook.Saved = false;
                Application.NotifyChanged();
            }
        }

        private object Cell(int row, int col) => Worksheet.Values.TryGetValue((row, col), out var v) ? v : null;

        public string Address => Address1(Row, Column) + (Count > 1 ? ":" + Address1(LastRow, LastColumn) : string.Empty);

        /// <summary>The PivotTable holding the top-left cell; a COMException outside any PivotTable.</summary>
        public PivotTable PivotTable =>
            Worksheet.PivotAt(Row, Column) ?? throw Com.Error("The cell is not in a PivotTable.");

        public PivotCell PivotCell => new PivotCell(PivotTable);

        /// <summary>Selects this range on the active sheet, as a user would, raising SheetSelectionChange.</summary>
        public void Select()
        {
            // Unlike Excel, where Select fails on a sheet that is not active, this stub first
            // activates the sheet and, if needed, its workbook.
            Worksheet.Activate();
            Worksheet.SelectionRange = this;
            Application.RaiseSheetSelectionChange(Worksheet, this);
        }

        internal static string ColumnName(int col)
        {
            var s = string.Empty;
            for (; col > 0; col = (col - 1) / 26) s = (char)('A' + (col - 1) % 26) + s;
            return s;
        }

        private static string Address1(int row, int col) => "$" + ColumnName(col) + "$" + row;
    }

    public class PivotCell
    {
        internal PivotCell(PivotTable pt) { PivotTable = pt; }

        public PivotTable PivotTable { get; }
    }
}
