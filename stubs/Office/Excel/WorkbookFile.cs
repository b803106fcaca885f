// Stand-in for Excel's workbook file: the stand-in's own plain XML form holding sheets and cell
// values, connections, PivotTables (place, cache, cube fields with orientation, position and
// filters) and custom XML parts. Whatever extension the file has, this is its content.
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Writes a whole Workbook to one XML document and reads it back. Save writes sheets,
    /// connections, the distinct pivot caches, PivotTables and custom XML parts in that order, and
    /// Load rebuilds them in the same order. The order matters because a PivotTable refers to its
    /// cache by 1-based position and a cache refers to its connection by name. Any read or write
    /// failure becomes a COMException that names the path, and a loaded workbook starts out marked
    /// as Saved.
    /// </summary>
    internal static class WorkbookFile
    {
        private static readonly XNamespace Ns = "urn:office-stand-in:workbook";

        internal static void Save(Workbook wb, string path)
        {
            var caches = wb.AllPivotTables.Select(p => p.Cache).Distinct().ToList();
            var root = new XElement(Ns + "workbook",
                new XAttribute("activeSheet", ((Worksheet)wb.ActiveSheet)?.Name ?? string.Empty),
                wb.Worksheets.List.Select(ws => new XElement(Ns + "sheet",
                    new XAttribute("name", ws.Name),
                    new XAttribute("selection", ws.SelectionRange.Address),
                    ws.Values.OrderBy(v => v.Key.Row).ThenBy(v => v.Key.Col).Select(v => new XElement(Ns + "cell",
                        new XAttribute("r", v.Key.Row), new XAttribute("c", v.Key.Col),
                        new XAttribute("t", v.Value is double ? "n" : v.Value is bool ? "b" : "s"),
                        Convert.ToString(v.Value, CultureInfo.InvariantCulture))))),
                wb.Connections.List.Select(c => new XElement(Ns + "connection",
                    new XAttribute("name", c.Name),
                    new XAttribute("description", c.Description ?? string.Empty),
                    new XAttribute("commandType", (int)c.OLEDBConnection.CommandType),
                    new XAttribute("commandText", c.OLEDBConnection.CommandText ?? string.Empty),
                    new XAttribute("sourceConnectionFile", c.OLEDBConnection.SourceConnectionFile ?? string.Empty),
                    new XAttribute("savePassword", c.OLEDBConnection.SavePassword),
                    new XAttribute("refreshOnFileOpen", c.OLEDBConnection.RefreshOnFileOpen),
                    new XAttribute("alwaysUseConnectionFile", c.OLEDBConnection.AlwaysUseConnectionFile),
                    new XAttribute("enableRefresh", c.OLEDBConnection.EnableRefresh),
                    new XAttribute("refreshDate", c.OLEDBConnection.RefreshDate.ToString("o")),
                    new XElement(Ns + "connectionString", Stored(c.OLEDBConnection)))),
                caches.Select(pc => new XElement(Ns + "pivotCache",
                    new XAttribute("connection", pc.WorkbookConnection.Name),
                    new XAttribute("enableRefresh", pc.EnableRefresh),
                    new XAttribute("refreshDate", pc.RefreshDate.ToString("o")))),
                wb.AllPivotTables.Select(pt => new XElement(Ns + "pivotTable",
                    new XAttribute("name", pt.Name),
                    new XAttribute("sheet", pt.Sheet.Name),
                    new XAttribute("row", pt.Row), new XAttribute("column", pt.Col),
                    new XAttribute("cache", caches.IndexOf(pt.Cache) + 1),
                    new XAttribute("manualUpdate", pt.ManualUpdate),
                    new XAttribute("showDrillIndicators", pt.ShowDrillIndicators),
                    new XAttribute("rowGrand", pt.RowGrand),
                    pt.CubeFields.List.Select(cf => new XElement(Ns + "cubeField",
                        new XAttribute("name", cf.Name), new XAttribute("caption", cf.Caption ?? string.Empty),
                        new XAttribute("orientation", cf.Orientation), new XAttribute("position", cf.Position),
                        new XAttribute("enableMultiplePageItems", cf.EnableMultiplePageItems),
                        cf.PivotFields.List.Select(pf => new XElement(Ns + "pivotField",
                            new XAttribute("name", pf.Name), new XAttribute("enableItemSelection", pf.EnableItemSelection),
                            pf.Visible.Select(v => new XElement(Ns + "visibleItem", v)),
                            pf.PivotFilters.List.Select(f => new XElement(Ns + "filter",
                                new XAttribute("type", f.FilterType),
                                f.Value1 == null ? null : new XAttribute("value1", f.Value1),
                                f.Value2 == null ? null : new XAttribute("value2", f.Value2))))))))),
                wb.CustomXMLParts.List.Select(p => new XElement(Ns + "customXmlPart", p.XML)));
            try { new XDocument(root).Save(path); }
            catch (Exception ex) { throw Com.Error($"Cannot save '{path}': {ex.Message}"); }
        }

        internal static Workbook Load(Application app, string path)
        {
            XElement root;
            try { root = XDocument.Load(path).Root; }
            catch (Exception ex) { throw Com.Error($"Cannot open '{path}': {ex.Message}"); }
            if (root == null || root.Name != Ns + "workbook") throw Com.Error($"'{path}' is not a workbook saved by this program.");

            var wb = new Workbook(app, System.IO.Path.GetFileName(path));
            wb.SetLoadedPath(path);
            foreach (var s in root.Elements(Ns + "sheet"))
            {
                var ws = wb.Worksheets.AddSheet((string)s.Attribute("name"));
                foreach (var c in s.Elements(Ns + "cell"))
                {
                    // Only numbers, booleans and text are kept: any other value was written as
                    // text with type "s". Unlike Excel's file, no formulas, formats or error
                    // values are stored.
                    var t = (string)c.Attribute("t");
                    ws.Values[((int)c.Attribute("r"), (int)c.Attribute("c"))] =
                        t == "n" ? double.Parse(c.Value, CultureInfo.InvariantCulture) : t == "b" ? (object)bool.Parse(c.Value) : c.Value;
                }
                ws.SelectionRange = ParseAddress(ws, (string)s.Attribute("selection"));
            }
            wb.ActiveWorksheet = wb.Worksheets.Find((string)root.Attribute("activeSheet")) ?? wb.ActiveWorksheet;
            foreach (var c in root.Elements(Ns + "connection"))
            {
                var conn = wb.Connections.Create((string)c.Attribute("name"), (string)c.Attribute("description"));
                var o = conn.OLEDBConnection;
                o.Connection = (string)c.Element(Ns + "connectionString");
                o.CommandType = (XlCmdType)(int)c.Attribute("commandType");
                o.CommandText = (string)c.Attribute("commandText");
                o.SourceConnectionFile = (string)c.Attribute("sourceConnectionFile");
                o.SavePassword = (bool)c.Attribute("savePassword");
                o.RefreshOnFileOpen = (bool)c.Attribute("refreshOnFileOpen");
                o.AlwaysUseConnectionFile = (bool)c.Attribute("alwaysUseConnectionFile");
                o.EnableRefresh = (bool)c.Attribute("enableRefresh");
                o.RefreshDate = Date(c);
            }
            foreach (var c in root.Elements(Ns + "pivotCache"))
            {
                var cache = wb.Caches.Create(XlPivotTableSourceType.xlExternal, (string)c.Attribute("connection"));
                cache.EnableRefresh = (bool)c.Attribute("enableRefresh");
                cache.RefreshDate = Date(c);
            }
            foreach (var p in root.Elements(Ns + "pivotTable"))
            {
                var ws = wb.Worksheets.Get((string)p.Attribute("sheet"));
                var pt = new PivotTable(ws, wb.Caches.Get((int)p.Attribute("cache")), (string)p.Attribute("name"),
                    (int)p.Attribute("row"), (int)p.Attribute("column"))
                {
                    ManualUpdate = (bool)p.Attribute("manualUpdate"),
                    ShowDrillIndicators = (bool)p.Attribute("showDrillIndicators"),
                    RowGrand = (bool)p.Attribute("rowGrand"),
                };
                foreach (var f in p.Elements(Ns + "cubeField"))
                {
                    var cf = new CubeField(pt.CubeFields, (string)f.Attribute("name"), (string)f.Attribute("caption"))
                    {
                        EnableMultiplePageItems = (bool)f.Attribute("enableMultiplePageItems"),
                    };
                    cf.Load((XlPivotFieldOrientation)Enum.Parse(typeof(XlPivotFieldOrientation), (string)f.Attribute("orientation")),
                        (int)f.Attribute("position"));
                    foreach (var l in f.Elements(Ns + "pivotField"))
                    {
                        var pf = new PivotField(cf, (string)l.Attribute("name")) { EnableItemSelection = (bool)l.Attribute("enableItemSelection") };
                        pf.Visible.AddRange(l.Elements(Ns + "visibleItem").Select(v => v.Value));
                        foreach (var x in l.Elements(Ns + "filter"))
                            pf.PivotFilters.List.Add(new PivotFilter(
                                (XlPivotFilterType)Enum.Parse(typeof(XlPivotFilterType), (string)x.Attribute("type")),
                                (string)x.Attribute("value1"), (string)x.Attribute("value2")));
                        cf.PivotFields.List.Add(pf);
                    }
                    pt.CubeFields.List.Add(cf);
                }
                ws.Tables.List.Add(pt);
            }
            foreach (var x in root.Elements(Ns + "customXmlPart")) wb.CustomXMLParts.Add(x.Value);
            wb.Saved = true;
            return wb;
        }

        // As in Excel, the password stays out of the file unless SavePassword is set.
        private static string Stored(OLEDBConnection c) => c.SavePassword
            ? c.Connection ?? string.Empty
            : Regex.Replace(c.Connection ?? string.Empty, @"(?<=^|;)\s*Password\s*=[^;]*;?", string.Empty, RegexOptions.IgnoreCase);

        private static DateTime Date(XElement e) =>
            DateTime.Parse((string)e.Attribute("refreshDate"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

        private static Range ParseAddress(Worksheet ws, string address)
        {
            var cells = (address ?? "$A$1").Split(':').Select(a => a.Split(new[] { '$' }, StringSplitOptions.RemoveEmptyEntries)).ToList();
            int Col(string letters) => letters.Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1);
            var last = cells[cells.Count - 1];
            return new Range(ws, int.Parse(cells[0][1]), Col(cells[0][0]), int.Parse(last[1]), Col(last[0]));
        }
    }
}
