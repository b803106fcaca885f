using LoginToCalmeRel.Utils;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LoginToCalmeRel.Services
{
    public partial class PivotTableManager
    {
        // Placeholder for a pivot table whose Name is null. ConcurrentDictionary rejects
        // null keys, so it is used as a fallback everywhere a pivot name is needed.
        private const string Unnamed = "(unnamed)";

        private readonly Helper helper;

        /// <summary>
        /// This is a shared nesting counter, not a flag. Nested Begin/End pairs keep suppression
        /// active until the outermost End runs.
        /// </summary>
        private static int suppressPivotChangeSyncDepth = 0;

        private static PendingRefresh pendingRefresh = null;

        public PivotTableManager(Helper helper)
        {
            this.helper = helper ?? throw new ArgumentNullException(nameof(helper));
        }


        // Derives the CalmeRel hierarchy level (e.g. "[Store Geography].[Store City]") from a
        // field that is currently filtered in a pivot table, by reading its active filter
        // selection (VisibleItemsList).
        public static string DeriveLevelFromActiveFilter(Microsoft.Office.Interop.Excel.PivotField pageField)
        {
            if (pageField == null)
            {
                return null;
            }

            System.Array items = null;
            try
            {
                // The selection can be unavailable on some fields and may throw. That case is
                // treated the same as having no selection.
                items = pageField.VisibleItemsList as System.Array;
            }
            catch
            {
                return null;
            }

            if (items == null || items.Length == 0)
            {
                return null;
            }

            // COM SAFEARRAYs can be 1-based, so the first element is read at the real lower bound
            // instead of index 0.
            int lowerBound = items.GetLowerBound(0);
            return DeriveLevelFromMemberUName(items.GetValue(lowerBound)?.ToString());
        }


        // Extracts the hierarchy/level name from a fully-qualified MDX member reference such as
        // "[Store Geography].[Store City].&[Hoffman Estates]". Returns null for unqualified,
        // "All" or empty member references.
        internal static string DeriveLevelFromMemberUName(string memberUName)
        {
            if (string.IsNullOrEmpty(memberUName))
            {
                return null;
            }

            int memberSeparator = memberUName.IndexOf(".&[", StringComparison.Ordinal);
            // A separator at index 0 leaves no level text before it, so it is treated like having
            // no separator.
            if (memberSeparator <= 0)
            {
                return null;
            }

            // The level is everything before the first ".&[". Later ".&[" sequences stay in the
            // member part.
            string levelName = memberUName.Substring(0, memberSeparator);
            int bracketCount = 0;
            for (int index = 0; index < levelName.Length; index++)
            {
                if (levelName[index] == '[')
                {
                    bracketCount++;
                }
            }

            // At least two opening brackets are needed in the part before ".&[". For example,
            // "[A].[B].[C].&[x]" yields "[A].[B].[C]" and "[A].[B].&[x]" yields "[A].[B]", while
            // "[A].&[x]" has one and yields null.
            if (bracketCount < 2)
            {
                return null;
            }

            return levelName;
        }


        // Reads the range recorded in FilterStateStore for each page field of a pivot table,
        // keyed by the hierarchy level derived from that field's active filter selection.
        // Page fields without a recorded range or without a derivable level are skipped.
        public static Dictionary<string, string> GetPivotFilterRanges(Microsoft.Office.Interop.Excel.Workbook wb, Microsoft.Office.Interop.Excel.PivotTable pt)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (wb == null || pt == null) return result;

            FilterStateStore.EnsureFilterStateHydrated(wb);

            // Keys are the pivot's filter-state prefix followed by the cube field name.
            // We strip the prefix to recover the bare cubeField key from each entry.
            string keyPrefix = FilterStateStore.BuildFilterStatePrefix(wb, pt);

            var cubeFieldToRange = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in FilterStateStore.lastFilterRangeByCubeField)
            {
                // Keys are matched case-insensitively against this pivot's prefix, so entries for
                // other pivots and workbooks are skipped.
                if (!kvp.Key.StartsWith(keyPrefix, StringComparison.OrdinalIgnoreCase)) continue;

                string value = kvp.Value;
                if (string.IsNullOrEmpty(value)) continue;

                string cubeField = kvp.Key.Substring(keyPrefix.Length);
                // If two stored keys differ only in case, the later one overwrites the earlier
                // one.
                cubeFieldToRange[cubeField] = value;
            }
            // If nothing is recorded for this pivot, the COM page-field walk is skipped entirely.
            if (cubeFieldToRange.Count == 0) return result;

            PivotFields pageFields = null;
            try
            {
                pageFields = pt.PageFields;
                int pageFieldCount = pageFields.Count;
                // Excel collections are 1-based. Count is read once, before the loop.
                for (int i = 1; i <= pageFieldCount; i++)
                {
                    PivotField pf = null;
                    CubeField cf = null;
                    try
                    {
                        pf = pageFields.Item(i);
                        cf = pf.CubeField;
                        string cubeFieldName = cf?.Name;
                        if (string.IsNullOrEmpty(cubeFieldName)) continue;

                        if (!cubeFieldToRange.TryGetValue(cubeFieldName, out var range)) continue;

                        // The page field does not record which hierarchy level its filter was set to,
                        // so the level is derived from the filter's active selection.
                        string level = DeriveLevelFromActiveFilter(pf);
                        if (string.IsNullOrEmpty(level)) continue;

                        // Two page fields that derive the same level collide here, and the later
                        // field's range wins.
                        result[level] = range;
                    }
                    catch (Exception exInner)
                    {
                        // One unreadable page field is logged and skipped. The other page fields
                        // are still processed.
                        Logger.LogDebug($"GetPivotFilterRanges pf[{i}]: {exInner.Message}");
                    }
                    finally
                    {
                        // COM wrappers are released in the finally block so a continue or an
                        // exception cannot leak them. The child is released before its parent.
                        if (cf != null) Utils.ComRelease.Release(cf);
                        if (pf != null) Utils.ComRelease.Release(pf);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("GetPivotFilterRanges", ex);
            }
            finally
            {
                if (pageFields != null) Utils.ComRelease.Release(pageFields);
            }
            return result;
        }

        // Returns the name of the worksheet hosting a pivot table, or a placeholder if it
        // cannot be resolved (e.g. the pivot table's Parent is not a Worksheet).
        internal static string GetPivotSheetName(Microsoft.Office.Interop.Excel.PivotTable pt)
        {
            if (pt == null)
            {
                // The same placeholder is returned for a null pivot, a non-worksheet parent, an
                // empty name or a failed read.
                return "(nosheet)";
            }
            try
            {
                var ws = pt.Parent as Microsoft.Office.Interop.Excel.Worksheet;
                if (ws != null && !string.IsNullOrEmpty(ws.Name))
                {
                    return ws.Name;
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug("GetPivotSheetName: " + ex.Message);
            }
            return "(nosheet)";
        }

        // Reads the cached filter level for a specific cubeField within a given
        // workbook+pivot, WITHOUT touching any Excel COM state. Returns null if no cached
        // level is recorded.
        public static string GetCachedFilterLevel(Microsoft.Office.Interop.Excel.Workbook wb, Microsoft.Office.Interop.Excel.PivotTable pt, string cubeFieldName)
        {
            if (wb == null || pt == null || string.IsNullOrEmpty(cubeFieldName)) return null;
            FilterStateStore.EnsureFilterStateHydrated(wb);
            string key = FilterStateStore.BuildFilterStateKey(wb, pt, cubeFieldName);
            // TryGetValue leaves level null when no entry exists, and null is what the caller gets
            // back.
            FilterStateStore.lastFilteredLevelByCubeField.TryGetValue(key, out var level);
            return level;
        }

        // While the suppression depth is above zero, SyncFilterStateAfterPivotChange is a
        // no-op, so our own programmatic pivot updates don't clear the filter state we are
        // about to use.
        internal static void BeginSuppressPivotChangeSync() =>
            System.Threading.Interlocked.Increment(ref suppressPivotChangeSyncDepth);
        /// <summary>
        /// Every Begin must be matched by exactly one End, ideally in a finally block. An unmatched
        /// Begin disables syncing for the whole process, because the counter is static.
        /// </summary>
        internal static void EndSuppressPivotChangeSync() =>
            System.Threading.Interlocked.Decrement(ref suppressPivotChangeSyncDepth);

        // Reconciles FilterStateStore with what's currently on a pivot after a manual
        // pivot rearrangement. For every cube field with a recorded level:
        //
        //  (1) The cube field is no longer in the pivot (or its orientation could not be
        //      read): its state is forgotten and any filter selection left on it is cleared,
        //      unless it was in exclude mode and the lookup succeeded — then the state is
        //      kept and only the recorded orientation is updated.
        //
        //  (2) The cube field moved from one drop zone to another: the same rule applies,
        //      keyed on exclude mode.
        //
        //  (3) The cube field's orientation is seen for the first time: it is recorded so a
        //      later change can detect a move.
        //
        // Nothing happens while suppressed (BeginSuppressPivotChangeSync /
        // EndSuppressPivotChangeSync). A per-pivot guard skips the call when a sync for the
        // same workbook + pivot is already in flight.
        public static void SyncFilterStateAfterPivotChange(Microsoft.Office.Interop.Excel.Workbook wb, Microsoft.Office.Interop.Excel.PivotTable pt)
        {
            if (wb == null || pt == null) return;
            // Read with Volatile so an increment made by another thread is seen. Any depth above
            // zero skips the whole sync, including hydration.
            if (System.Threading.Volatile.Read(ref suppressPivotChangeSyncDepth) > 0) return;
            FilterStateStore.EnsureFilterStateHydrated(wb);

            // A dead pivot object (destroyed when a sheet is deleted) cannot be inspected at
            // all — even reading its Name throws.
            string pivotName;
            // A null Name is mapped to the placeholder so the prefix, and the dictionary key built
            // from it, never contain null.
            try { pivotName = pt.Name ?? Unnamed; }
            catch { return; }

            string keyPrefix = FilterStateStore.BuildFilterStatePrefix(wb, pt, pivotName);
            string pivotSyncKey = keyPrefix;
            // Only one sync per workbook and pivot prefix runs at a time. A second call for the
            // same key returns at once, so a re-entrant call never edits the dictionaries
            // mid-loop.
            if (!syncingPivots.TryAdd(pivotSyncKey, 0)) return;

            try
            {
                // Snapshot the cubeFields we currently know about for this pivot+workbook;
                // strip the prefix to get the cubeField component.
                var prevKeys = FilterStateStore.lastFilteredLevelByCubeField.Keys
                    .Where(k => k.StartsWith(keyPrefix, StringComparison.OrdinalIgnoreCase))
                    .Select(k => k.Substring(keyPrefix.Length))
                    .ToList();

                if (prevKeys.Count == 0) return;

                bool anyRemoved = false;

                foreach (var cubeField in prevKeys)
                {
                    // This rebuilds the full store key by joining the same prefix the snapshot
                    // stripped. Both prefixes must stay identical for lookups to match.
                    string fieldKey = keyPrefix + cubeField;
                    bool lookupOk = TryGetCubeFieldOrientation(pt, cubeField, out var currentOrientation);

                    if (!lookupOk || currentOrientation == XlPivotFieldOrientation.xlHidden)
                    {
                        // State is kept only when the field is in exclude mode and the orientation
                        // was actually read. A failed lookup always forgets the state, even in
                        // exclude mode.
                        if (FilterStateStore.lastFilterModeByCubeField.TryGetValue(fieldKey, out bool wasInExcludeMode) &&
                            wasInExcludeMode && lookupOk)
                        {
                            // Exclude mode: keep the filter state, just update the recorded
                            // orientation so a later move back doesn't trip the
                            // orientation-change branch.
                            Logger.LogInfo($"SyncFilterStateAfterPivotChange: exclude on '{cubeField}' left Rows/Columns on '{pivotName}', keeping state (dormant)");
                            FilterStateStore.lastFilteredOrientation[fieldKey] = currentOrientation;
                        }
                        else
                        {
                            // (case 1) Cube field removed. Wipe the pivot's filter too so
                            //     re-adding the field later starts unfiltered instead of
                            //     silently restoring a stale level.
                            Logger.LogInfo($"SyncFilterStateAfterPivotChange: cube field '{cubeField}' was removed from the pivot on '{pivotName}', clearing its filter state");
                            FilterStateStore.ForgetFieldState(fieldKey);
                            // The in-memory state is forgotten before the pivot is touched. The
                            // store stays cleared even if clearing the pivot's selection fails.
                            ClearCubeFieldVisibleItemsList(pt, cubeField);
                            anyRemoved = true;
                        }
                        continue;
                    }

                    // Field is still in the pivot but may have moved between orientations.
                    if (FilterStateStore.lastFilteredOrientation.TryGetValue(fieldKey, out var prevOrientation))
                    {
                        if (currentOrientation != prevOrientation)
                        {
                            // A missing mode entry counts as include mode, so the move clears the
                            // state.
                            bool wasInExcludeMode = FilterStateStore.lastFilterModeByCubeField.TryGetValue(fieldKey, out bool storedExcludeMode) && storedExcludeMode;
                            if (wasInExcludeMode)
                            {
                                // Exclude mode: keep the filter state, only record the new orientation.
                                Logger.LogInfo(
                                    $"SyncFilterStateAfterPivotChange: exclude on '{cubeField}' moved {prevOrientation}→{currentOrientation} on '{pivotName}', keeping state (dormant)");
                                FilterStateStore.lastFilteredOrientation[fieldKey] = currentOrientation;
                            }
                            else
                            {
                                // (case 2) Field moved between Filters/Rows/Columns: forget its
                                // state and clear its filter selection on the pivot.
                                Logger.LogInfo($"SyncFilterStateAfterPivotChange: cube field '{cubeField}' moved from {prevOrientation} to {currentOrientation} on '{pivotName}', clearing its filter state");
                                FilterStateStore.ForgetFieldState(fieldKey);
                                ClearCubeFieldVisibleItemsList(pt, cubeField);
                                anyRemoved = true;
                            }
                        }
                    }
                    else
                    {
                        // First time we've observed this cubeField's orientation. Record it so
                        // a future pivot change can detect a move.
                        FilterStateStore.lastFilteredOrientation[fieldKey] = currentOrientation;
                    }
                }

                if (anyRemoved)
                {
                    // Persist the cleared state.
                    FilterStateStore.PersistFilterState(wb);
                }
            }
            finally
            {
                // This runs on every exit from the try, including the early return when nothing is
                // recorded. A guard key is never left behind to block later syncs.
                syncingPivots.TryRemove(pivotSyncKey, out _);
            }
        }

        // Locates the CalmeRel cube field matching cubeFieldName and returns its current
        // orientation (Filters / Rows / Columns / xlHidden). Returns true on success and
        // populates `orientation`; false, with `orientation` left at xlHidden, if the cube
        // field is missing from the pivot or its orientation cannot be read.
        private static bool TryGetCubeFieldOrientation(PivotTable pt, string cubeFieldName, out XlPivotFieldOrientation orientation)
        {
            // Set before any early return so the out value is always xlHidden when the method
            // returns false.
            orientation = XlPivotFieldOrientation.xlHidden;
            if (pt == null || string.IsNullOrEmpty(cubeFieldName)) return false;

            CubeFields cubeFields = null;
            CubeField cf = null;
            try
            {
                cubeFields = pt.CubeFields;
                // The indexer throws for an unknown name instead of returning null. The exception
                // is absorbed so the caller sees false.
                try { cf = cubeFields[cubeFieldName]; }
                catch { /* missing key → cf stays null */ }

                if (cf == null) return false;

                try
                {
                    orientation = cf.Orientation;
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.LogDebug($"TryGetCubeFieldOrientation '{cubeFieldName}': {ex.Message}");
                    return false;
                }
            }
            finally
            {
                ReleaseCom(cf);
                ReleaseCom(cubeFields);
            }
        }

        // Clears VisibleItemsList on each pivot field of the named cube field, so re-adding
        // the same cubeField later doesn't silently restore stale filter content.
        // Each pivot field's failure is swallowed — we're best-effort here; the in-memory
        // forget has already happened by the time we call this.
        private static void ClearCubeFieldVisibleItemsList(PivotTable pt, string cubeFieldName)
        {
            CubeFields cubeFields = null;
            CubeField cf = null;
            PivotFields cfPivotFields = null;
            try
            {
                cubeFields = pt.CubeFields;
                try { cf = cubeFields[cubeFieldName]; } catch { }
                if (cf == null) return;
                cfPivotFields = cf.PivotFields;
                if (cfPivotFields == null) return;

                int count = cfPivotFields.Count;
                for (int i = 1; i <= count; i++)
                {
                    PivotField pf = null;
                    try
                    {
                        pf = cfPivotFields.Item(i);
                        if (pf == null) continue;

                        // Only touch fields that actually have a filter selection.
                        System.Array current = null;
                        // A field whose selection cannot be read is treated as unfiltered and left
                        // as it is.
                        try { current = pf.VisibleItemsList as System.Array; } catch { }
                        if (current == null || current.Length == 0)
                        {
                            continue;
                        }

                        // Assigning an empty array is tried first. ClearAllFilters is the second
                        // attempt, used only if that assignment throws.
                        try { pf.VisibleItemsList = new object[] { }; }
                        catch (Exception exClear)
                        {
                            Logger.LogDebug($"ClearCubeFieldVisibleItemsList pf[{i}] VisibleItemsList=[]: {exClear.Message}");
                            // Fall back to ClearAllFilters in case array-assign isn't supported here.
                            try { pf.ClearAllFilters(); }
                            catch (Exception exFallback)
                            {
                                Logger.LogDebug($"ClearCubeFieldVisibleItemsList pf[{i}] ClearAllFilters: {exFallback.Message}");
                            }
                        }
                    }
                    catch (Exception exInner)
                    {
                        Logger.LogDebug($"ClearCubeFieldVisibleItemsList pf[{i}]: {exInner.Message}");
                    }
                    finally { ReleaseCom(pf); }
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug($"ClearCubeFieldVisibleItemsList '{cubeFieldName}': {ex.Message}");
            }
            finally
            {
                // Objects are released in the reverse order they were acquired.
                ReleaseCom(cfPivotFields);
                ReleaseCom(cf);
                ReleaseCom(cubeFields);
            }
        }

        // Returns the sheets on `wb` that host a pivot table named `pivotName`
        // (case-insensitive), by probing each sheet's PivotTables collection directly.
        internal static List<string> SheetsHostingPivot(Workbook wb, string pivotName)
        {
            var result = new List<string>();
            if (wb == null || string.IsNullOrEmpty(pivotName)) return result;

            Sheets sheets = null;
            try
            {
                sheets = wb.Worksheets;
                int count = sheets.Count;
                for (int i = 1; i <= count; i++)
                {
                    Worksheet ws = null;
                    try
                    {
                        // Chart sheets and other non-worksheet items fail this cast and are
                        // skipped.
                        ws = sheets[i] as Worksheet;
                        if (ws == null) continue;
                        // Names are compared case-insensitively, so a sheet can be reported for a
                        // pivot whose name differs only in case.
                        if (SheetHasPivotNamed(ws, pivotName)) result.Add(ws.Name);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogDebug($"SheetsHostingPivot: sheet[{i}]: {ex.Message}");
                    }
                    finally { ReleaseCom(ws); }
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug($"SheetsHostingPivot '{pivotName}': {ex.Message}");
            }
            finally { ReleaseCom(sheets); }
            return result;
        }

        private static bool SheetHasPivotNamed(Worksheet ws, string pivotName)
        {
            Microsoft.Office.Interop.Excel.PivotTables pivotTables = null;
            try
            {
                pivotTables = ws.PivotTables() as Microsoft.Office.Interop.Excel.PivotTables;
                if (pivotTables == null) return false;
                int count = pivotTables.Count;
                for (int i = 1; i <= count; i++)
                {
                    Microsoft.Office.Interop.Excel.PivotTable pt = null;
                    try
                    {
                        pt = pivotTables.Item(i);
                        // The method returns on the first match. The finally block still releases
                        // that pivot before the return completes.
                        if (pt != null && string.Equals(pt.Name, pivotName, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogDebug($"SheetHasPivotNamed: pivot[{i}]: {ex.Message}");
                    }
                    finally { ReleaseCom(pt); }
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug($"SheetHasPivotNamed '{pivotName}': {ex.Message}");
            }
            finally { ReleaseCom(pivotTables); }
            return false;
        }

        private HashSet<string> GetCalmeRelConnectionNames(Microsoft.Office.Interop.Excel.Workbook wb, string onlyServerUrl = null)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (wb == null) return set;
            foreach (Microsoft.Office.Interop.Excel.WorkbookConnection conn in wb.Connections)
            {
                try
                {
                    // Only OLE DB connections are considered. Every other connection type is
                    // skipped without reading its connection string.
                    if (conn.Type != Microsoft.Office.Interop.Excel.XlConnectionType.xlConnectionTypeOLEDB) continue;
                    if (conn.OLEDBConnection == null) continue;
                    string cs = conn.OLEDBConnection.Connection;
                    if (!ConnectionStringParser.IsCalmeRelConnection(cs)) continue;
                    // When scoping to a datasource, skip CalmeRel connections on
                    // OTHER environments/tenants.
                    if (!string.IsNullOrEmpty(onlyServerUrl)
                        && !ConnectionStringParser.BelongsToDatasource(cs, onlyServerUrl))
                    {
                        continue;
                    }
                    set.Add(conn.Name);
                }
                catch (Exception ex)
                {
                    Logger.LogDebug("Error checking connection: " + ex.Message);
                }
            }
            return set;
        }

        // Re-enables refresh on the OLE DB connections that belong to the given datasource.
        private void EnableConnectionsForDatasource(Microsoft.Office.Interop.Excel.Workbook wb, string serverUrl)
        {
            if (wb == null || string.IsNullOrEmpty(serverUrl)) return;
            foreach (Microsoft.Office.Interop.Excel.WorkbookConnection conn in wb.Connections)
            {
                string name = null;
                // The name is read in its own try block, before the main checks, so the failure
                // log can still mention it. It stays null if the read throws.
                try { name = conn.Name; } catch { }
                try
                {
                    if (conn.Type != Microsoft.Office.Interop.Excel.XlConnectionType.xlConnectionTypeOLEDB) continue;
                    var oleConn = conn.OLEDBConnection;
                    if (oleConn == null) continue;
                    // Connections of other datasources keep their current EnableRefresh setting.
                    if (!ConnectionStringParser.BelongsToDatasource(oleConn.Connection, serverUrl)) continue;
                    oleConn.EnableRefresh = true;
                }
                catch (Exception ex)
                {
                    Logger.LogDebug("EnableConnectionsForDatasource: could not re-enable '" + name + "': " + ex.Message);
                }
            }
        }

        // Whether a pivot table uses an external workbook connection whose OLE DB connection
        // string identifies it as CalmeRel.
        public static bool IsCalmeRelPivotTable(Microsoft.Office.Interop.Excel.PivotTable pt)
        {
            // TRUE only if we positively identified an CalmeRel connection; an indeterminate
            // result (null, e.g. Excel was busy) counts as "not CalmeRel".
            return CheckCalmeRelPivotTable(pt) == true;
        }

        // Like IsCalmeRelPivotTable, but preserves the indeterminate case as NULL so callers
        // which need a REAL answer can tell "could not determine" apart from "determined false".
        internal static bool? CheckCalmeRelPivotTable(Microsoft.Office.Interop.Excel.PivotTable pt)
        {
            // A null pivot is a definite "not CalmeRel" (false), not an indeterminate result.
            if (pt == null) return false;
            Microsoft.Office.Interop.Excel.PivotCache pc = null;
            Microsoft.Office.Interop.Excel.WorkbookConnection wbConn = null;
            Microsoft.Office.Interop.Excel.OLEDBConnection oleDbConn = null;
            try
            {
                pc = pt.PivotCache();
                // Pivots on worksheet ranges or other non-external sources have no connection to
                // inspect.
                if (pc == null || pc.SourceType != Microsoft.Office.Interop.Excel.XlPivotTableSourceType.xlExternal) return false;
                wbConn = pc.WorkbookConnection;
                if (wbConn == null) return false;
                oleDbConn = wbConn.OLEDBConnection;
                if (oleDbConn == null) return false;
                return ConnectionStringParser.IsCalmeRelConnection(oleDbConn.Connection);
            }
            catch (COMException ex) when (ComErrors.IsTransientBusy(ex))
            {
                // Excel is in its refresh-busy window; the read genuinely could not be made.
                Logger.LogDebug("Could not check whether a pivot table is CalmeRel — Excel is busy (" + ex.Message + ")");
                return null;
            }
            catch (Exception ex)
            {
                Logger.LogException("Error checking if pivot table is CalmeRel", ex);
                return false;
            }
            finally
            {
                // Released from the innermost object to the outermost, opposite to the order they
                // were obtained.
                if (oleDbConn != null) Utils.ComRelease.Release(oleDbConn);
                if (wbConn != null) Utils.ComRelease.Release(wbConn);
                if (pc != null) Utils.ComRelease.Release(pc);
            }
        }

        public bool HandlePivotTableDoubleClick(Microsoft.Office.Interop.Excel.Worksheet sheet, Microsoft.Office.Interop.Excel.Range target)
        {
            if (sheet == null || target == null) return false;
            try
            {
                Microsoft.Office.Interop.Excel.PivotTable pt = null;
                try
                {
                    // Reading PivotTable on a cell outside any pivot throws a COMException rather
                    // than returning null.
                    pt = target.PivotTable;
                }
                catch (COMException)
                {
                    // Target is not inside a PivotTable, skip
                    return false;
                }

                // The CalmeRel check runs before ShowDrillIndicators is read. An indeterminate
                // check counts as false, so the click is not intercepted while Excel is busy.
                if (pt != null && IsCalmeRelPivotTable(pt) && !pt.ShowDrillIndicators)
                {
                    // This is an CalmeRel pivot table with drill indicators hidden (blocked connection state) being double-clicked!
                    Microsoft.Office.Interop.Excel.Workbook wb = sheet.Parent as Microsoft.Office.Interop.Excel.Workbook;
                    if (wb != null)
                    {
                        Logger.LogInfo($"Intercepted double-click on blocked PivotTable '{pt.Name}'. Triggering authentication.");
                        // The call is not awaited, so the handler returns true right away while
                        // sign-in continues in the background.
                        AuthenticateAndEnablePivotTablesAsync(wb);
                        // Returning true tells the caller the double-click was handled. Every
                        // other path returns false.
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any unexpected failure is logged and reported as not handled.
                Logger.LogException("Error handling pivot table double-click", ex);
            }
            return false;
        }
    }
}
