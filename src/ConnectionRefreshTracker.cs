/*
 * Finds the oldest last-refresh time among the external OLE DB connections that feed this
 * worksheet's pivot tables, and shows it in a ribbon group label. When the parent workbook has no
 * connections, it returns null early and leaves the label unchanged. Each pivot table is read
 * inside its own try block, so a failing one is logged and skipped without ending the scan. The
 * label shows NA when no matching connection was found.
 */
using System;
using Microsoft.Office.Interop.Excel;

namespace LoginToCalmeRel
{
    public class ConnectionRefreshTracker
    {

        public DateTime? GetStalestConnectionTimestampInSheet(Worksheet sheet)
        {
            // If the parent is not a Workbook, the cast gives null and the check below returns
            // null.
            var workbook = sheet.Parent as Workbook;

            if (workbook?.Connections == null || workbook.Connections.Count == 0)
                return null;

            
            DateTime? stalestConnectionTimestampInSheet = null;

            foreach (dynamic dynamicPivotTable in ((_Worksheet)sheet).PivotTables())
            {
                PivotTable pivotTable = (PivotTable)dynamicPivotTable;
                try
                {
                    var pivotTableCache = pivotTable.PivotCache();
                    if (pivotTableCache != null &&
                        pivotTableCache.SourceType == XlPivotTableSourceType.xlExternal)
                    {
                        var workbookConnection = pivotTableCache.WorkbookConnection;

                        var oleDbConnection = workbookConnection?.OLEDBConnection;
                        if (workbookConnection != null && oleDbConnection != null)
                        {
                            DateTime connectionLastRefresh = oleDbConnection.RefreshDate;
                            // Keeps the minimum: refresh times of 09:00 and then 08:00 leave
                            // 08:00.
                            if (!stalestConnectionTimestampInSheet.HasValue ||
                                connectionLastRefresh < stalestConnectionTimestampInSheet.Value)
                                stalestConnectionTimestampInSheet = connectionLastRefresh;
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.LogException("Error getting connection from pivot table", e);
                }
            }

            if (!stalestConnectionTimestampInSheet.HasValue)
            {
                Globals.Ribbons.RefreshConnection.UpdateGroupLabel($"Last Refreshed: NA");
            }
            else
            {
                Globals.Ribbons.RefreshConnection.UpdateGroupLabel($"Last Refreshed: {stalestConnectionTimestampInSheet.Value}");
            }

            return stalestConnectionTimestampInSheet;
        }
    }
}
