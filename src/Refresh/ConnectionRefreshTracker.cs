using LoginToCalmeRel.Utils;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace LoginToCalmeRel.Refresh
{
    /// <summary>
    /// Publishes to the ribbon when the data on screen was last refreshed: the refresh
    /// date of the selected pivot's external cache, or, when no pivot with a date is
    /// selected, the oldest such date among the sheet's pivot tables.
    /// </summary>
    public class ConnectionRefreshTracker
    {
        // Excel's zero date; a refresh date at or before it means no refresh was recorded.
        private static readonly DateTime OleZero = DateTime.FromOADate(0);

        // Key of the source last published, so repeated events for the same sheet and
        // pivot are skipped.
        private string _lastSourceKey;

        /// <summary>
        /// Resolves and publishes the stamp for the sheet, using the current selection's
        /// pivot when the selection lies on this sheet. Returns the published stamp, or
        /// null when there is none.
        /// </summary>
        public DateTime? GetStalestConnectionTimestampInSheet(Worksheet sheet)
        {
            // The pivot is released in the finally block below. Update reads only its stamp and
            // name.
            var selectedPivotTable = GetSelectedPivotTable(sheet);
            try
            {
                return Update(sheet, selectedPivotTable, BuildSourceKey(sheet, selectedPivotTable));
            }
            finally
            {
                ComRelease.Release(selectedPivotTable);
            }
        }

        /// <summary>
        /// Publishes the stamp for the pivot under <paramref name="selection"/>. Returns
        /// early when the sheet and pivot are the same as at the last publication.
        /// </summary>
        public void UpdateForSelection(Range selection)
        {
            if (selection is null)
                return;

            Worksheet sheet = null;
            PivotTable selectedPivotTable = null;
            try
            {
                sheet = selection.Worksheet;
                selectedPivotTable = GetPivotTable(selection);
                var key = BuildSourceKey(sheet, selectedPivotTable);
                // Selection changes that stay within the same sheet and pivot do no COM work and
                // publish nothing.
                if (key == _lastSourceKey)
                    return;

                Update(sheet, selectedPivotTable, key);
            }
            finally
            {
                ComRelease.Release(selectedPivotTable);
                ComRelease.Release(sheet);
            }
        }

        /// <summary>
        /// The selection is not a range (a chart, a shape): publishes the oldest stamp
        /// in the sheet, unless that sheet was already the last published source.
        /// </summary>
        public void UpdateForNonRangeSelection(Worksheet sheet)
        {
            if (sheet is null)
                return;

            // A null pivot gives a key ending in "|", which IsShowingPivotStamp reads as the
            // sheet-wide fallback.
            var key = BuildSourceKey(sheet, null);
            if (key == _lastSourceKey)
                return;

            Update(sheet, null, key);
        }

        /// <summary>
        /// Whether the last publication came from a selected pivot rather than from the
        /// sheet-wide fallback or a Clear.
        /// </summary>
        internal bool IsShowingPivotStamp =>
            !string.IsNullOrEmpty(_lastSourceKey) && !_lastSourceKey.EndsWith("|", StringComparison.Ordinal);

        /// <summary>
        /// Forgets the last source so the next event re-resolves, and publishes no stamp.
        /// </summary>
        public void Clear()
        {
            _lastSourceKey = null;
            Publish(null, null);
        }

        internal virtual Range GetCurrentSelection() => Globals.ThisAddIn.Application.Selection as Range;

        internal virtual Workbook GetWorkbook(Worksheet sheet) => sheet?.Parent as Workbook;

        internal virtual IEnumerable<PivotTable> GetPivotTables(Worksheet sheet)
        {
            // This iterator releases the collection when enumeration ends or is abandoned. Callers
            // release each pivot they receive.
            var pivotTables = (PivotTables)sheet.PivotTables();
            try
            {
                foreach (PivotTable pt in pivotTables)
                    yield return pt;
            }
            finally
            {
                ComRelease.Release(pivotTables);
            }
        }

        internal virtual void Publish(DateTime? stamp, string pivotName) =>
            Globals.Ribbons.RefreshConnection.SetLastRefreshed(stamp, pivotName);

        /// <summary>
        /// Takes the selected pivot's stamp, or the oldest stamp in the sheet when there
        /// is none, publishes it and records the key it was resolved for.
        /// </summary>
        private DateTime? Update(Worksheet sheet, PivotTable selected, string key)
        {
            var stamp = selected is null ? (DateTime?)null : TryGetRefreshDate(selected);
            // The pivot name is published only when the stamp came from that pivot itself. A
            // fallback stamp carries no name.
            var pivotName = stamp.HasValue ? selected.Name : null;
            if (!stamp.HasValue)
                stamp = GetOldestRefreshDate(sheet);
            Publish(stamp, pivotName);
            // The key is recorded even when no stamp is found, so repeated events for the same
            // source stay quiet.
            _lastSourceKey = key;
            return stamp;
        }

        /// <summary>
        /// Oldest refresh date among the sheet's pivot tables with an external cache.
        /// Null when the workbook has no connections or no pivot has a date.
        /// </summary>
        private DateTime? GetOldestRefreshDate(Worksheet sheet)
        {
            var workbook = GetWorkbook(sheet);
            Connections connections = null;
            try
            {
                // A workbook with no connections cannot hold external caches, so the sheet is not
                // scanned. The workbook and connections are released before the loop runs.
                connections = workbook?.Connections;
                if (connections is null || connections.Count == 0)
                    return null;
            }
            finally
            {
                ComRelease.Release(connections);
                ComRelease.Release(workbook);
            }

            DateTime? oldest = null;
            foreach (PivotTable pivot in GetPivotTables(sheet))
            {
                try
                {
                    var stamp = TryGetRefreshDate(pivot);
                    if (!stamp.HasValue)
                        continue;
                    // Pivots without a date are ignored. The result is null only when none of them
                    // has a date.
                    if (oldest is null || stamp.Value < oldest.Value)
                        oldest = stamp;
                }
                finally
                {
                    ComRelease.Release(pivot);
                }
            }
            return oldest;
        }

        private static DateTime? TryGetRefreshDate(PivotTable pivotTable)
        {
            PivotCache pivotCache = null;
            try
            {
                pivotCache = pivotTable.PivotCache();
                // Only external-source caches are considered; pivots over local ranges give no
                // stamp.
                if (pivotCache is null
                    || pivotCache.SourceType != XlPivotTableSourceType.xlExternal)
                    return null;

                var stamp = pivotCache.RefreshDate;
                return stamp <= OleZero ? (DateTime?)null : stamp;
            }
            catch (Exception ex)
            {
                // Any failure here means there is no stamp, so one broken pivot does not stop the
                // scan of the sheet.
                Logger.LogException("Error getting the refresh date from pivot table", ex);
                return null;
            }
            finally
            {
                ComRelease.Release(pivotCache);
            }
        }

        /// <summary>
        /// The pivot under the current selection, or null when there is no range
        /// selection, the selection lies on another sheet, or it is not in a pivot table.
        /// </summary>
        private PivotTable GetSelectedPivotTable(Worksheet sheet)
        {
            Range selection = null;
            Worksheet selectionSheet = null;
            try
            {
                selection = GetCurrentSelection();
                if (selection is null)
                    return null;

                selectionSheet = selection.Worksheet;
                // The selection may belong to another workbook or sheet; only a
                // selection on this sheet counts.
                if (BuildSheetKey(selectionSheet) == BuildSheetKey(sheet))
                    return GetPivotTable(selection);
            }
            catch (COMException ex)
            {
                Logger.LogDebug($"Last Refresh: no usable selection (hr={ex.HResult:X8})");
            }
            finally
            {
                ComRelease.Release(selectionSheet);
                ComRelease.Release(selection);
            }
            return null;
        }

        /// <summary>
        /// The pivot under <paramref name="selection"/>, or null when Excel reports that
        /// the selection is not in a pivot table.
        /// </summary>
        private static PivotTable GetPivotTable(Range selection)
        {
            // Excel throws, rather than returning null, when the range is not inside a pivot.
            try { return selection.PivotTable; }
            catch (COMException) { return null; }
        }

        // Workbook full name and sheet name.
        private string BuildSheetKey(Worksheet sheet)
        {
            var workbook = sheet == null ? null : GetWorkbook(sheet);
            try
            {
                return $"{workbook?.FullName ?? string.Empty}|{sheet?.Name ?? string.Empty}";
            }
            finally
            {
                ComRelease.Release(workbook);
            }
        }

        /// <summary>
        /// The key has the form "workbook|sheet|pivot". The pivot part is empty when no pivot is
        /// selected.
        /// </summary>
        private string BuildSourceKey(Worksheet sheet, PivotTable selected) =>
            $"{BuildSheetKey(sheet)}|{selected?.Name ?? string.Empty}";
    }
}
