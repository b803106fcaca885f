// Stand-in for Excel's workbook connections (Microsoft.Office.Interop.Excel.Connections,
// WorkbookConnection, OLEDBConnection): connections keep what is set, are read from and saved
// to .odc files, and refreshing an MSOLAP connection does the OLE DB provider's part
// (OleDbProvider below).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public class Connections : ComItems<WorkbookConnection>
    {
        private readonly Workbook wb;

        internal Connections(Workbook wb) { this.wb = wb; }

        internal override string NameOf(WorkbookConnection item) => item.Name;

        public WorkbookConnection Add2(string Name, string Description, object ConnectionString, object CommandText,
            object lCmdtype = null, object CreateModelConnection = null, object ImportRelationships = null)
        {
            var conn = Create(Name, Description);
            conn.OLEDBConnection.Connection = (string)ConnectionString;
            conn.OLEDBConnection.CommandText = CommandText as string ?? string.Empty;
            if (lCmdtype is XlCmdType t) conn.OLEDBConnection.CommandType = t;
            return conn;
        }

        /// <summary>Adds the connection an .odc file describes, named after the file.</summary>
        public WorkbookConnection AddFromFile(string Filename)
        {
            var odc = OdcFile.Read(Filename);
            var conn = Create(System.IO.Path.GetFileNameWithoutExtension(Filename), odc.Description);
            odc.ApplyTo(conn.OLEDBConnection);
            conn.OLEDBConnection.SourceConnectionFile = System.IO.Path.GetFullPath(Filename);
            return conn;
        }

        internal WorkbookConnection Create(string name, string description)
        {
            if (string.IsNullOrEmpty(name) || Find(name) != null)
                throw Com.Error($"A connection named '{name}' cannot be added.");
            var conn = new WorkbookConnection(wb, name) { Description = description ?? string.Empty };
            List.Add(conn);
            wb.Saved = false;
            wb.Application.NotifyChanged();
            return conn;
        }
    }

    public class WorkbookConnection
    {
        internal WorkbookConnection(Workbook wb, string name)
        {
            Workbook = wb;
            Name = name;
            OLEDBConnection = new OLEDBConnection(this);
        }

        internal Workbook Workbook { get; }

        public string Name { get; set; }

        public string Description { get; set; }

        public XlConnectionType Type => XlConnectionType.xlConnectionTypeOLEDB;

        public OLEDBConnection OLEDBConnection { get; }

        public dynamic Parent => Workbook;

        public void Refresh() => OLEDBConnection.Refresh();

        public void Delete()
        {
            Workbook.Connections.List.Remove(this);
            Workbook.Saved = false;
            Workbook.Application.NotifyChanged();
        }
    }

    public class OLEDBConnection
    {
        internal static readonly DateTime OleZero = new DateTime(1899, 12, 30);

        internal OLEDBConnection(WorkbookConnection parent) { Owner = parent; }

        internal WorkbookConnection Owner { get; }

        public dynamic Parent => Owner;

        /// <summary>The connection string, "OLEDB;Provider=...;Data Source=...;...".</summary>
        public string Connection { get; set; }

        public XlCmdType CommandType { get; set; } = XlCmdType.xlCmdCube;

        public string CommandText { get; set; } = string.Empty;

        public bool SavePassword { get; set; }

        public bool RefreshOnFileOpen { get; set; }

        public bool AlwaysUseConnectionFile { get; set; }

        public string SourceConnectionFile { get; set; } = string.Empty;

        public bool EnableRefresh { get; set; } = true;

        public DateTime RefreshDate { get; internal set; } = OleZero;

        /// <summary>Writes this connection to an .odc file (the password as it stands in the string).</summary>
        public void SaveAsODC(string ODCFileName, object Description = null, object Keywords = null)
        {
            var description = Description as string ?? Owner.Description;
            OdcFile.Write(ODCFileName, this, description);
        }

        /// <summary>Refreshes every PivotTable on this connection; throws when refresh is disabled or the server refuses.</summary>
        public void Refresh()
        {
            if (!EnableRefresh) throw Com.Error($"Refresh is disabled for the connection '{Owner.Name}'.");
            Fetch(Pivots.Where(p => p.Cache.EnableRefresh).ToList(), true, true);
        }

        /// <summary>Opens a new session to the server and reloads the cube's fields; no refresh stamp.</summary>
        public void Reconnect() => Fetch(Pivots.ToList(), false, false);

        private IEnumerable<PivotTable> Pivots => Owner.Workbook.AllPivotTables.Where(p => p.Cache.WorkbookConnection == Owner);

        /// <summary>The provider's part: one Discover for the cube's hierarchies (MSOLAP only), filling the
        /// given PivotTables; a refresh stamps the date and raises SheetPivotTableUpdate when asked.</summary>
        internal void Fetch(List<PivotTable> pivots, bool refresh, bool raise)
        {
            if (OleDbProvider.IsOlap(Connection))
            {
                var hierarchies = OleDbProvider.DiscoverHierarchies(Connection, CommandText);
                foreach (var pt in pivots) pt.CubeFields.Fill(hierarchies);
            }
            var app = Owner.Workbook.Application;
            if (refresh)
            {
                RefreshDate = DateTime.Now;
                foreach (var pt in pivots) pt.Cache.RefreshDate = RefreshDate;
                if (raise) foreach (var pt in pivots) app.RaiseSheetPivotTableUpdate(pt);
            }
            app.NotifyChanged();
        }
    }
}
