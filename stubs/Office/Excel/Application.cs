// Stand-in for Excel's Application object (Microsoft.Office.Interop.Excel.Application): the
// open workbooks, the active workbook/sheet/cell and selection, the status bar and cursor, the
// built-in commands, the application events the add-in subscribes to, and the stand-in window.
using System;
using System.Linq;
using OfficeStandIn.Window;

namespace Microsoft.Office.Interop.Excel
{
    public delegate void AppEvents_WorkbookOpenEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookBeforeSaveEventHandler(Workbook Wb, bool SaveAsUI, ref bool Cancel);
    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);
    public delegate void AppEvents_WorkbookActivateEventHandler(Workbook Wb);
    public delegate void AppEvents_SheetActivateEventHandler(object Sh);
    public delegate void AppEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetBeforeDoubleClickEventHandler(object Sh, Range Target, ref bool Cancel);
    public delegate void AppEvents_SheetPivotTableUpdateEventHandler(object Sh, PivotTable Target);

    public partial class Application
    {
        private object statusBar = false;
        private XlMousePointer cursor = XlMousePointer.xlDefault;
        private ExcelWindow window;
        private Workbook activeWorkbook;
        private bool editing;

        public Application()
        {
            Workbooks = new Workbooks(this);
            CommandBars = new Microsoft.Office.Core.CommandBars(this);
        }

        public event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        public event AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSave;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        public event AppEvents_SheetActivateEventHandler SheetActivate;
        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
        public event AppEvents_SheetBeforeDoubleClickEventHandler SheetBeforeDoubleClick;
        public event AppEvents_SheetPivotTableUpdateEventHandler SheetPivotTableUpdate;

        /// <summary>Raised (stand-in only) after any change the window should show.</summary>
        internal event Action Changed;

        public Workbooks Workbooks { get; }

        public Microsoft.Office.Core.CommandBars CommandBars { get; }

        public Workbook ActiveWorkbook => activeWorkbook;

        public dynamic ActiveSheet => activeWorkbook?.ActiveSheet;

        public Range ActiveCell => (activeWorkbook?.ActiveSheet as Worksheet)?.ActiveCell;

        public dynamic Selection => (activeWorkbook?.ActiveSheet as Worksheet)?.Selection;

        /// <summary>The status bar text, or false when Excel shows its own ("Ready").</summary>
        public object StatusBar
        {
            get => statusBar;
            set { statusBar = value is string s ? (object)s : false; NotifyChanged(); }
        }

        public XlMousePointer Cursor
        {
            get => cursor;
            set { cursor = value; NotifyChanged(); }
        }

        /// <summary>Stand-in only: true while a cell editor is open in the window (Excel's edit mode).</summary>
        public bool IsEditingCell
        {
            get => editing;
            set { editing = value; NotifyChanged(); }
        }

        /// <summary>Stand-in only: the Excel window; its RibbonHost panel carries the add-in's ribbon.</summary>
        public ExcelWindow Window => window ?? (window = new ExcelWindow(this));

        public bool Visible
        {
            get => window != null && window.Visible;
            set { if (value) Window.Show(); else window?.Hide(); }
        }

        /// <summary>Double-clicks the active cell, as a user would.</summary>
        public void DoubleClick()
        {
            var cell = ActiveCell;
            if (cell != null) RaiseSheetBeforeDoubleClick(cell.Worksheet, cell);
        }

        /// <summary>Closes every workbook without saving (each raising WorkbookBeforeClose, whose Cancel stops
        /// the quit) and then the window.</summary>
        public void Quit()
        {
            foreach (Workbook wb in Workbooks.List.ToList())
            {
                if (RaiseWorkbookBeforeClose(wb)) return;
                wb.CloseNow();
            }
            window?.CloseForQuit();
        }

        internal void SetActiveWorkbook(Workbook wb, bool raise)
        {
            activeWorkbook = wb;
            if (raise && wb != null)
            {
                WorkbookActivate?.Invoke(wb);
                if (wb.ActiveSheet is Worksheet ws) SheetActivate?.Invoke(ws);
            }
            NotifyChanged();
        }

        internal void RaiseWorkbookOpen(Workbook wb) => WorkbookOpen?.Invoke(wb);

        internal bool RaiseWorkbookBeforeSave(Workbook wb, bool saveAsUI)
        {
            bool cancel = false;
            WorkbookBeforeSave?.Invoke(wb, saveAsUI, ref cancel);
            return cancel;
        }

        internal bool RaiseWorkbookBeforeClose(Workbook wb)
        {
            bool cancel = false;
            WorkbookBeforeClose?.Invoke(wb, ref cancel);
            return cancel;
        }

        internal void RaiseSheetActivate(Worksheet ws) { SheetActivate?.Invoke(ws); NotifyChanged(); }

        internal void RaiseSheetSelectionChange(Worksheet ws, Range target) { SheetSelectionChange?.Invoke(ws, target); NotifyChanged(); }

        internal bool RaiseSheetBeforeDoubleClick(Worksheet ws, Range target)
        {
            bool cancel = false;
            SheetBeforeDoubleClick?.Invoke(ws, target, ref cancel);
            return cancel;
        }

        internal void RaiseSheetPivotTableUpdate(PivotTable pt)
        {
            SheetPivotTableUpdate?.Invoke(pt.Parent, pt);
            NotifyChanged();
        }

        internal void NotifyChanged() => Changed?.Invoke();
    }

    public class Workbooks : ComItems<Workbook>
    {
        private readonly Application app;
        private int created;

        internal Workbooks(Application app) { this.app = app; }

        internal override string NameOf(Workbook item) => item.Name;

        /// <summary>A new workbook "BookN" with one empty sheet, made active.</summary>
        public Workbook Add(object Template = null)
        {
            var wb = NewWorkbook();
            app.SetActiveWorkbook(wb, true);
            return wb;
        }

        private Workbook NewWorkbook()
        {
            var wb = new Workbook(app, "Book" + (++created));
            wb.Worksheets.AddSheet("Sheet1");
            List.Add(wb);
            return wb;
        }

        /// <summary>Opens a workbook saved by this stand-in, or an .odc connection file (which, as in
        /// Excel, gives a new workbook holding that connection and a PivotTable on it).</summary>
        public Workbook Open(string Filename)
        {
            var full = System.IO.Path.GetFullPath(Filename);
            var open = List.FirstOrDefault(w => string.Equals(w.FullName, full, StringComparison.OrdinalIgnoreCase));
            if (open != null) { open.Activate(); return open; }

            Workbook wb;
            if (OdcFile.IsOdc(full))
            {
                wb = NewWorkbook();
                var conn = wb.Connections.AddFromFile(full);
                try
                {
                    var cache = wb.PivotCaches().Create(XlPivotTableSourceType.xlExternal, conn);
                    ((Worksheet)wb.ActiveSheet).PivotTables().Add(cache, ((Worksheet)wb.ActiveSheet).Cells[1, 1], "PivotTable1");
                }
                catch (Exception ex)
                {
                    // Excel reports the failed connection and keeps the workbook.
                    app.StatusBar = ex.Message;
                }
            }
            else
            {
                wb = WorkbookFile.Load(app, full);
                List.Add(wb);
            }
            app.SetActiveWorkbook(wb, true);
            app.RaiseWorkbookOpen(wb);
            return wb;
        }
    }
}
