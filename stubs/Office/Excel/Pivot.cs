// Stand-in for Excel's PivotTable object model (Microsoft.Office.Interop.Excel PivotCaches,
// PivotCache, PivotTables, PivotTable, CubeFields, CubeField, PivotFields, PivotField,
// PivotFilters, PivotFilter): plain state for an OLAP PivotTable's layout and filters, filled
// from the cube's hierarchies by the connection's provider part. No values are calculated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public class PivotCaches : ComItems<PivotCache>
    {
        private readonly Workbook wb;

        internal PivotCaches(Workbook wb) { this.wb = wb; }

        internal override string NameOf(PivotCache item) => item.Index.ToString();

        /// <summary>A cache over an external connection (a WorkbookConnection or its name).</summary>
        public PivotCache Create(XlPivotTableSourceType SourceType, object SourceData = null, object Version = null)
        {
            // SourceType and Version are ignored in this stub, and SourceData must be a connection
            // or its name, so every cache is external. Excel also builds caches from worksheet
            // ranges when SourceType is xlDatabase.
            var conn = SourceData as WorkbookConnection
                       ?? (SourceData is string name ? wb.Connections.Get(name) : throw Com.Error("A connection is required."));
            var cache = new PivotCache(this, conn);
            List.Add(cache);
            return cache;
        }
    }

    public class PivotCache
    {
        private readonly PivotCaches owner;

        internal PivotCache(PivotCaches owner, WorkbookConnection connection)
        {
            this.owner = owner;
            WorkbookConnection = connection;
        }

        /// <summary>
        /// This is always xlExternal here, unlike Excel, where it reports the source type the cache
        /// was created with.
        /// </summary>
        public XlPivotTableSourceType SourceType => XlPivotTableSourceType.xlExternal;

        public WorkbookConnection WorkbookConnection { get; internal set; }

        public bool EnableRefresh { get; set; } = true;

        public int Index => owner.List.IndexOf(this) + 1;

        public DateTime RefreshDate { get; internal set; } = OLEDBConnection.OleZero;

        internal IEnumerable<PivotTable> Pivots =>
            WorkbookConnection.Workbook.AllPivotTables.Where(p => p.Cache == this);

        /// <summary>Refreshes the PivotTables on this cache through its connection.</summary>
        public void Refresh()
        {
            if (!EnableRefresh) throw Com.Error("Refresh is disabled for this PivotTable's cache.");
            var conn = WorkbookConnection.OLEDBConnection;
            if (!conn.EnableRefresh) throw Com.Error($"Refresh is disabled for the connection '{WorkbookConnection.Name}'.");
            conn.Fetch(Pivots.ToList(), true, true);
        }
    }

    public class PivotTables : ComItems<PivotTable>
    {
        private readonly Worksheet ws;

        internal PivotTables(Worksheet ws) { this.ws = ws; }

        internal override string NameOf(PivotTable item) => item.Name;

        /// <summary>Adds a PivotTable at TableDestination (a cell); an OLAP cache loads the cube's fields at once.</summary>
        public PivotTable Add(PivotCache PivotCache, object TableDestination, object TableName = null)
        {
            var at = TableDestination as Range ?? throw Com.Error("TableDestination must be a cell.");
            var name = TableName as string;
            if (string.IsNullOrEmpty(name))
                for (int i = 1; Find(name = "PivotTable" + i) != null; i++) { }
            if (Find(name) != null) throw Com.Error($"A PivotTable named '{name}' already exists on this sheet.");
            var pt = new PivotTable(ws, PivotCache, name, at.Row, at.Column);
            if (List.Any(p => p.Overlaps(pt))) throw Com.Error("A PivotTable report cannot overlap another PivotTable report.");
            List.Add(pt);
            try { PivotCache.WorkbookConnection.OLEDBConnection.Fetch(new List<PivotTable> { pt }, true, false); }
            catch { List.Remove(pt); throw; }
            ws.Workbook.Saved = false;
            ws.Application.NotifyChanged();
            return pt;
        }
    }

    public class PivotTable
    {
        private bool showDrillIndicators = true;

        internal PivotTable(Worksheet ws, PivotCache cache, string name, int row, int col)
        {
            Sheet = ws;
            Cache = cache;
            Name = name;
            Row = row;
            Col = col;
            CubeFields = new CubeFields(this);
        }

        internal Worksheet Sheet { get; }
        internal PivotCache Cache { get; }
        internal int Row { get; }
        internal int Col { get; }

        public string Name { get; set; }

        public dynamic Parent => Sheet;

        public CubeFields CubeFields { get; }

        /// <summary>
        /// This stub only stores the value. In Excel, true holds back the PivotTable's
        /// recalculation after layout changes until it is set to false again.
        /// </summary>
        public bool ManualUpdate { get; set; }

        /// <summary>Drawn grey in the window when false (the add-in's blocked state).</summary>
        public bool ShowDrillIndicators
        {
            get => showDrillIndicators;
            set { showDrillIndicators = value; Sheet.Application.NotifyChanged(); }
        }

        /// <summary>
        /// This stub only stores the value. In Excel it shows or hides the grand-total row, but
        /// this stub draws no values at all.
        /// </summary>
        public bool RowGrand { get; set; } = true;

        public PivotCache PivotCache() => Cache;

        public PivotFields PageFields => Axis(XlPivotFieldOrientation.xlPageField);
        public PivotFields RowFields => Axis(XlPivotFieldOrientation.xlRowField);
        public PivotFields ColumnFields => Axis(XlPivotFieldOrientation.xlColumnField);
        public PivotFields DataFields => Axis(XlPivotFieldOrientation.xlDataField);

        public dynamic get_PageFields(object Index = null) => Pick(PageFields, Index);
        public dynamic get_RowFields(object Index = null) => Pick(RowFields, Index);
        public dynamic get_ColumnFields(object Index = null) => Pick(ColumnFields, Index);
        public dynamic get_DataFields(object Index = null) => Pick(DataFields, Index);

        /// <summary>Refreshes from the server through the cache (see PivotCache.Refresh).</summary>
        public bool RefreshTable()
        {
            Cache.Refresh();
            return true;
        }

        /// <summary>Redraws the PivotTable after layout changes, raising SheetPivotTableUpdate.</summary>
        public void Update() => Sheet.Application.RaiseSheetPivotTableUpdate(this);

        private static object Pick(PivotFields fields, object index) => Com.IsMissing(index) ? (object)fields : fields.Get(index);

        private PivotFields Axis(XlPivotFieldOrientation orientation)
        {
            var fields = new PivotFields();
            foreach (var cf in CubeFields.OnAxis(orientation)) fields.List.AddRange(cf.PivotFields.List);
            return fields;
        }

        // The area the PivotTable covers: a title row, one row per filter field, a header row
        // naming the column fields, then one row per row field.
        internal int Height => 2 + CubeFields.OnAxis(XlPivotFieldOrientation.xlPageField).Count
                                 + Math.Max(1, CubeFields.OnAxis(XlPivotFieldOrientation.xlRowField).Count);
        internal int Width => Math.Max(3, 1 + CubeFields.OnAxis(XlPivotFieldOrientation.xlColumnField).Count);

        internal bool Contains(int row, int col) => row >= Row && row < Row + Height && col >= Col && col < Col + Width;

        internal bool Overlaps(PivotTable other) =>
            Row < other.Row + other.Height && other.Row < Row + Height && Col < other.Col + other.Width && other.Col < Col + Width;

        /// <summary>The text the window shows in the PivotTable's area (names and fields, no values).</summary>
        internal string[,] Layout()
        {
            var text = new string[Height, Width];
            text[0, 0] = Name + " (" + Cache.WorkbookConnection.Name + ")";
            int r = 1;
            foreach (var cf in CubeFields.OnAxis(XlPivotFieldOrientation.xlPageField))
            {
                text[r, 0] = cf.Caption;
                text[r++, 1] = cf.FilterText() ?? "(All)";
            }
            text[r, 0] = "Row Labels";
            int c = 1;
            foreach (var cf in CubeFields.OnAxis(XlPivotFieldOrientation.xlColumnField))
                text[r, c++] = cf.Caption + Mark(cf);
            foreach (var cf in CubeFields.OnAxis(XlPivotFieldOrientation.xlRowField))
                text[++r, 0] = cf.Caption + Mark(cf);
            if (CubeFields.Count == 0) text[r + 1, 0] = "(no fields: refresh to load them)";
            return text;
        }

        private static string Mark(CubeField cf) => cf.FilterText() is string f ? "  [" + f + "]" : string.Empty;
    }

    public class CubeFields : ComItems<CubeField>
    {
        private readonly PivotTable pt;

        internal CubeFields(PivotTable pt) { this.pt = pt; }

        internal PivotTable Pivot => pt;

        internal override string NameOf(CubeField item) => item.Name;

        internal List<CubeField> OnAxis(XlPivotFieldOrientation orientation) =>
            List.Where(f => f.Orientation == orientation).OrderBy(f => f.Position).ToList();

        /// <summary>Brings the fields in line with the cube's hierarchies; fields already there keep their layout and filters.</summary>
        internal void Fill(IEnumerable<Hierarchy> hierarchies)
        {
            var fresh = new List<CubeField>();
            foreach (var h in hierarchies)
            {
                var cf = Find(h.UniqueName) ?? new CubeField(this, h.UniqueName, string.IsNullOrEmpty(h.Caption) ? h.UniqueName : h.Caption);
                var levels = h.Levels.Select(l => cf.PivotFields.Find(l) ?? new PivotField(cf, l)).ToList();
                cf.PivotFields.List.Clear();
                cf.PivotFields.List.AddRange(levels);
                fresh.Add(cf);
            }
            List.Clear();
            List.AddRange(fresh);
            foreach (XlPivotFieldOrientation o in Enum.GetValues(typeof(XlPivotFieldOrientation))) Renumber(o);
        }

        internal void Renumber(XlPivotFieldOrientation orientation)
        {
            int i = 0;
            foreach (var f in OnAxis(orientation)) f.Position = orientation == XlPivotFieldOrientation.xlHidden ? 0 : ++i;
        }
    }

    public class CubeField
    {
        private readonly CubeFields owner;
        private XlPivotFieldOrientation orientation;

        internal CubeField(CubeFields owner, string name, string caption)
        {
            this.owner = owner;
            Name = name;
            Caption = caption;
            PivotFields = new PivotFields();
        }

        /// <summary>The hierarchy's unique name, e.g. [Store].[Store City].</summary>
        public string Name { get; }

        public string Caption { get; set; }

        public dynamic Parent => owner.Pivot;

        /// <summary>The level fields of the hierarchy, named by the levels' unique names.</summary>
        public PivotFields PivotFields { get; }

        public bool EnableMultiplePageItems { get; set; }

        /// <summary>1-based place on its axis; 0 when hidden.</summary>
        internal int Position { get; set; }

        /// <summary>Moving a field to another area puts it last there; hiding it clears its filters.</summary>
        public XlPivotFieldOrientation Orientation
        {
            get => orientation;
            set
            {
                if (value == orientation) return;
                var old = orientation;
                orientation = value;
                Position = int.MaxValue;
                owner.Renumber(old);
                owner.Renumber(value);
                if (value == XlPivotFieldOrientation.xlHidden)
                    foreach (var pf in PivotFields.List) pf.ClearAllFilters();
                var sheet = owner.Pivot.Sheet;
                sheet.Workbook.Saved = false;
                sheet.Application.NotifyChanged();
            }
        }

        internal void Load(XlPivotFieldOrientation o, int position)
        {
            orientation = o;
            Position = position;
        }

        /// <summary>A short text for the filter on this field, or null when it has none.</summary>
        internal string FilterText()
        {
            var visible = PivotFields.List.SelectMany(p => p.Visible).ToList();
            if (visible.Count == 1) return ItemCaption(visible[0]);
            if (visible.Count > 1) return "(Multiple Items)";
            var filter = PivotFields.List.SelectMany(p => p.PivotFilters.List).FirstOrDefault();
            return filter == null ? null : "not " + filter.Value1;
        }

        private static string ItemCaption(string uniqueName)
        {
            int i = uniqueName.LastIndexOf('[');
            return i < 0 ? uniqueName : uniqueName.Substring(i).Trim('[', ']');
        }
    }

    public class PivotFields : ComItems<PivotField>
    {
        internal override string NameOf(PivotField item) => item.Name;
    }

    public class PivotField
    {
        internal readonly List<string> Visible = new List<string>();

        internal PivotField(CubeField cubeField, string name)
        {
            CubeField = cubeField;
            Name = name;
            PivotFilters = new PivotFilters(this);
        }

        /// <summary>The level's unique name, e.g. [Store].[Store City].[Store City].</summary>
        public string Name { get; }

        public CubeField CubeField { get; }

        public PivotFilters PivotFilters { get; }

        public bool EnableItemSelection { get; set; } = true;

        /// <summary>The member unique names shown (a 1-based array; empty when the field is not filtered).
        /// Assign an array of unique names to filter, or an empty array to clear.</summary>
        public dynamic VisibleItemsList
        {
            get
            {
                if (Visible.Count == 0) return new object[0];
                var items = Array.CreateInstance(typeof(object), new[] { Visible.Count }, new[] { 1 });
                for (int i = 0; i < Visible.Count; i++) items.SetValue(Visible[i], i + 1);
                return items;
            }
            set
            {
                if (!(value is Array items)) throw Com.Error("VisibleItemsList takes an array of member unique names.");
                Visible.Clear();
                foreach (var o in items)
                    if (o != null && !Visible.Contains(o.ToString(), StringComparer.OrdinalIgnoreCase)) Visible.Add(o.ToString());
                Changed();
            }
        }

        public void ClearAllFilters()
        {
            Visible.Clear();
            PivotFilters.List.Clear();
            Changed();
        }

        public void ClearLabelFilters()
        {
            PivotFilters.List.RemoveAll(f => !f.IsValueFilter);
            Changed();
        }

        internal void Changed()
        {
            var sheet = ((PivotTable)CubeField.Parent).Sheet;
            sheet.Workbook.Saved = false;
            sheet.Application.NotifyChanged();
        }
    }

    public class PivotFilters : ComItems<PivotFilter>
    {
        private readonly PivotField field;

        internal PivotFilters(PivotField field) { this.field = field; }

        internal override string NameOf(PivotFilter item) => item.FilterType.ToString();

        /// <summary>Adds a filter; a field keeps one label filter and one value filter, so it replaces its kind.</summary>
        public PivotFilter Add2(XlPivotFilterType Type, object DataField = null, object Value1 = null, object Value2 = null)
        {
            // DataField is ignored in this stub. In Excel, a value filter such as xlTopCount uses
            // it to name the data field the filter tests.
            var filter = new PivotFilter(Type, Com.IsMissing(Value1) ? null : Value1, Com.IsMissing(Value2) ? null : Value2);
            List.RemoveAll(f => f.IsValueFilter == filter.IsValueFilter);
            List.Add(filter);
            field.Changed();
            return filter;
        }
    }

    public class PivotFilter
    {
        internal PivotFilter(XlPivotFilterType type, object value1, object value2)
        {
            FilterType = type;
            Value1 = value1;
            Value2 = value2;
        }

        public XlPivotFilterType FilterType { get; }

        public object Value1 { get; }

        /// <summary>
        /// Value2 is internal here, while Excel's PivotFilter exposes it publicly alongside Value1.
        /// </summary>
        internal object Value2 { get; }

        internal bool IsValueFilter => FilterType >= XlPivotFilterType.xlTopCount && FilterType <= XlPivotFilterType.xlValueIsNotBetween;
    }
}
