/*
 * Locks and unlocks Excel pivot tables whose external caches use OLEDB connections of a given
 * datasource, and refreshes them once the user is signed in. Blocking turns refresh off on
 * matching connections and pivot caches, sets ManualUpdate, hides drill indicators, and records
 * (sheet, pivot) pairs in the shared configuredPivotTables map under WorkbookKey.For(wb).
 * EnableAllPivotTables later reads that entry and then removes it, and ForgetWorkbookState clears
 * it together with other per-workbook stores. Refresh paths turn connection and cache refresh on,
 * open the connection through Helper, then call RefreshTable, with at most one RefreshTable per
 * connection name in a workbook-wide pass. A single static pendingRefresh slot holds a refresh
 * paused for sign-in, and PendingRefreshMatches decides whether a finished sign-in resumes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Excel;

namespace LoginToCalmeRel.Services
{
    public partial class PivotTableManager
    {
        /// <summary>
        /// Returns the number of pivots blocked plus the number of matched connections whose
        /// refresh was turned off. For example, two matching connections where one cannot be
        /// disabled, with three pivots on them blocked, gives 3 + (2 - 1) = 4.
        /// </summary>
        public virtual int BlockPivotTablesForDatasource(Workbook wb, string serverUrl)
        {
            // A null workbook or an empty URL returns 0 without reading Excel at all.
            if (wb == null || string.IsNullOrEmpty(serverUrl))
            {
                return 0;
            }

            // The set is case-insensitive, so a pivot cache whose connection name differs from the
            // recorded name only by case still matches in the pivot pass.
            var blockedConnectionNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Holds names of matched connections whose EnableRefresh could not be set. It is used
            // only for the warning and for the subtraction in the return value.
            var unlockableConnections = new List<string>();
            try
            {
                foreach (WorkbookConnection conn in wb.Connections)
                {
                    string connName = null;
                    // Name is read in its own guard, so a connection whose Name read fails is
                    // still tested. The null then falls back to conn.Name, or to Unnamed in the
                    // lock handlers.
                    try { connName = conn.Name; } catch { }

                    try
                    {
                        // Only OLEDB connections with an OLEDBConnection object are considered;
                        // every other kind is left untouched.
                        if (conn.Type != XlConnectionType.xlConnectionTypeOLEDB || conn.OLEDBConnection == null)
                        {
                            continue;
                        }

                        string connectionString = conn.OLEDBConnection.Connection as string;
                        // BelongsToDatasource decides the match from the connection string and the
                        // server URL. Connections that do not match keep their current refresh
                        // setting.
                        if (!LoginToCalmeRel.Utils.ConnectionStringParser.BelongsToDatasource(connectionString, serverUrl))
                        {
                            continue;
                        }

                        // The name is recorded before refresh is disabled, so pivots on this
                        // connection are still blocked even when disabling the connection itself
                        // fails below.
                        blockedConnectionNames.Add(connName ?? conn.Name);
                        try
                        {
                            conn.OLEDBConnection.EnableRefresh = false;
                        }
                        catch (COMException cex) when (LoginToCalmeRel.Utils.ComErrors.IsTransientBusy(cex))
                        {
                            // Both failure branches record the connection the same way. They
                            // differ only in the log text, with Excel-busy errors picked out by
                            // IsTransientBusy.
                            unlockableConnections.Add(connName ?? Unnamed);
                            Logger.LogDebug($"BlockPivotTablesForDatasource: Excel was busy, could not disable '{connName}' ({cex.Message})");
                        }
                        catch (Exception exLock)
                        {
                            unlockableConnections.Add(connName ?? Unnamed);
                            Logger.LogDebug($"BlockPivotTablesForDatasource: could not disable connection '{connName}': {exLock.Message}");
                        }
                    }
                    catch (Exception exConn)
                    {
                        // A failure on one connection skips only that connection; the loop goes on
                        // to the next.
                        Logger.LogDebug($"BlockPivotTablesForDatasource: skipped connection '{connName}': {exConn.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // If enumerating the connections fails, no pivot pass runs and the method reports
                // 0.
                Logger.LogException($"BlockPivotTablesForDatasource: could not enumerate connections for '{serverUrl}'", ex);
                return 0;
            }

            // When no connection matched, the worksheets are not scanned.
            if (blockedConnectionNames.Count == 0)
            {
                return 0;
            }

            int blocked = 0;
            var blockedPivots = new List<(string SheetName, string PivotTableName)>();

            foreach (Worksheet ws in wb.Worksheets)
            {
                try
                {
                    foreach (PivotTable pt in ws.PivotTables())
                    {
                        try
                        {
                            PivotCache cache = pt.PivotCache();
                            // Only pivots with an external cache can use a workbook connection;
                            // all others are skipped.
                            if (cache == null || cache.SourceType != XlPivotTableSourceType.xlExternal)
                            {
                                continue;
                            }
                            // Only pivots whose cache connection name is in the matched set are
                            // blocked.
                            if (!blockedConnectionNames.Contains(cache.WorkbookConnection?.Name ?? string.Empty))
                            {
                                continue;
                            }

                            // ManualUpdate true keeps Excel from recalculating the pivot after
                            // each change, and turning cache refresh off stops it requerying the
                            // source. Drill indicators are hidden, then ForceVisualRefresh and
                            // DisablePivotFieldFilters run on the locked table.
                            pt.ManualUpdate = true;
                            cache.EnableRefresh = false;
                            pt.ShowDrillIndicators = false;
                            ForceVisualRefresh(pt);
                            DisablePivotFieldFilters(pt);
                            // The sheet and pivot names are what EnableAllPivotTables later uses,
                            // through FindPivotTableByName, to find this table again.
                            blockedPivots.Add((ws.Name, pt.Name));
                            blocked++;
                        }
                        catch (Exception ex)
                        {
                            // If a step above throws, that pivot may be left partly configured,
                            // and it is neither counted nor tracked.
                            Logger.LogDebug($"BlockPivotTablesForDatasource: could not block '{pt.Name}': {ex.Message}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogDebug($"BlockPivotTablesForDatasource: could not iterate '{ws.Name}': {ex.Message}");
                }
            }

            if (unlockableConnections.Count > 0)
            {
                // The pivots on these connections are still blocked, so only the connection-level
                // flag is reported here.
                Logger.LogWarning($"Refresh could not be disabled on {unlockableConnections.Count} connection(s) for '{serverUrl}' " +
                    $"({string.Join(", ", unlockableConnections)}); their pivots are still blocked, but the connections themselves are not");
            }
            if (blocked > 0)
            {
                // Tracking happens only when at least one pivot was blocked, so an empty list
                // never reaches the map.
                TrackBlockedPivots(wb, blockedPivots);
                Logger.LogDebug($"Blocked {blocked} pivot table(s) for '{serverUrl}'");
            }

            // Math.Max keeps the connection term at zero or above when the list holds more entries
            // than the set. That can happen because the list keeps duplicates, while the set drops
            // names that differ only by case.
            return blocked + Math.Max(0, blockedConnectionNames.Count - unlockableConnections.Count);
        }

        /// <summary>
        /// Merges newly blocked (sheet, pivot) pairs into configuredPivotTables under the
        /// workbook's key. Pairs already present are kept in their original order.
        /// </summary>
        private static void TrackBlockedPivots(Workbook wb, List<(string SheetName, string PivotTableName)> blockedPivots)
        {
            try
            {
                string key = WorkbookKey.For(wb);
                // An empty workbook key means nothing is recorded, so EnableAllPivotTables will
                // not find these pivots by key.
                if (string.IsNullOrEmpty(key) || blockedPivots.Count == 0)
                {
                    return;
                }

                // Append rather than overwrite: a second pass blocking a different
                // datasource must not forget the tables an earlier pass blocked,
                // or re-authenticating that datasource would leave them querying
                // (each expand firing another doomed fact query).
                configuredPivotTables.AddOrUpdate(key, blockedPivots, (_, existing) =>
                {
                    // A new list is built rather than changing the existing one. Duplicates are
                    // detected by tuple equality, which compares both names exactly, including
                    // case. For example, existing [(S1,P1)] plus new [(S1,P1),(S2,P2)] gives
                    // [(S1,P1),(S2,P2)].
                    var merged = new List<(string SheetName, string PivotTableName)>(existing);
                    foreach (var entry in blockedPivots)
                    {
                        if (!merged.Contains(entry))
                        {
                            merged.Add(entry);
                        }
                    }
                    return merged;
                });
            }
            catch (Exception ex)
            {
                // A tracking failure is only logged; the pivots stay blocked in Excel either way.
                Logger.LogDebug($"Could not track blocked pivot tables: {ex.Message}");
            }
        }

        /// <summary>
        /// On open, disables CalmeRel connections and their pivots until the user signs in. Any
        /// exception is caught and logged, so a workbook still opens.
        /// </summary>
        public void ConfigurePivotTablesForDeferredAuth(Workbook wb)
        {
            try
            {
                // When this setting is true the method returns at once and changes no connection
                // or pivot.
                bool requireAuth = Helper.GetRequireAuthOnOpen();

                if (requireAuth)
                {
                    return;
                }
                // Only the names of CalmeRel connections are used. Every OLEDB connection is then
                // visited so that non-CalmeRel ones are switched back on.
                HashSet<string> calmerelConnNames = GetCalmeRelConnectionNames(wb, null);

                // With no CalmeRel connections, nothing is changed, and non-CalmeRel connections
                // are not re-enabled either.
                if (calmerelConnNames.Count == 0)
                {
                    Logger.LogDebug("No CalmeRel connections found in workbook - skipping pivot table configuration");
                    return;
                }

                Logger.LogDebug($"Found {calmerelConnNames.Count} CalmeRel connection(s)");

                foreach (WorkbookConnection conn in wb.Connections)
                {
                    try
                    {
                        if (conn.Type == XlConnectionType.xlConnectionTypeOLEDB && conn.OLEDBConnection != null)
                        {
                            if (calmerelConnNames.Contains(conn.Name))
                            {
                                // Connection-level refresh is turned off first, before any pivot
                                // on it is configured below.
                                conn.OLEDBConnection.EnableRefresh = false;
                                Logger.LogDebug($"Set EnableRefresh = false for CalmeRel connection '{conn.Name}'");
                            }
                            else
                            {
                                // Any other OLEDB connection has its refresh turned on, whatever
                                // its earlier setting was.
                                conn.OLEDBConnection.EnableRefresh = true;
                                Logger.LogDebug($"Restored EnableRefresh = true for non-CalmeRel connection '{conn.Name}'");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error on one connection is logged and the loop continues with the
                        // next one.
                        Logger.LogException($"Error configuring connection '{conn.Name}'", ex);
                    }
                }

                // The key is computed once and used for the whole pass.
                var wbKey = WorkbookKey.For(wb);
                var blockedPivots = new List<(string SheetName, string PivotTableName)>();

                foreach (Microsoft.Office.Interop.Excel.Worksheet ws in wb.Worksheets)
                {
                    try
                    {
                        foreach (PivotTable pt in ws.PivotTables())
                        {
                            try
                            {
                                // The flag starts false, so a pivot whose cache or connection
                                // cannot be read is left unlocked and untracked.
                                bool isCalmeRelPivot = false;

                                try
                                {
                                    PivotCache cache = pt.PivotCache();
                                    if (cache != null && cache.SourceType == XlPivotTableSourceType.xlExternal)
                                    {
                                        string connName = cache.WorkbookConnection?.Name;
                                        if (connName != null && calmerelConnNames.Contains(connName))
                                        {
                                            isCalmeRelPivot = true;
                                            Logger.LogDebug($"Pivot table '{pt.Name}' uses CalmeRel connection '{connName}'");
                                        }
                                        else
                                        {
                                            Logger.LogDebug($"Pivot table '{pt.Name}' uses non-CalmeRel connection '{connName ?? "unknown"}' - skipping");
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.LogDebug($"Could not determine connection for '{pt.Name}': {ex.Message}");
                                }

                                if (isCalmeRelPivot)
                                {
                                    Logger.LogDebug($"Configuring CalmeRel pivot table '{pt.Name}' for deferred auth");

                                    // The same lock steps as BlockPivotTablesForDatasource are
                                    // applied, except that a cache failure here is caught on its
                                    // own. That lets drill indicators, the visual refresh and the
                                    // filter step still run.
                                    pt.ManualUpdate = true;
                                    Logger.LogDebug($"Set ManualUpdate = true for pivot table '{pt.Name}' in worksheet '{ws.Name}'");

                                    try
                                    {
                                        // The cache is read again here, since the earlier read was
                                        // scoped to the detection block.
                                        PivotCache cache = pt.PivotCache();
                                        if (cache != null)
                                        {
                                            cache.EnableRefresh = false;
                                            Logger.LogDebug($"Set PivotCache.EnableRefresh = false for pivot table '{pt.Name}'");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.LogDebug($"Could not set PivotCache.EnableRefresh for '{pt.Name}': {ex.Message}");
                                    }

                                    pt.ShowDrillIndicators = false;
                                    Logger.LogDebug($"Set ShowDrillIndicators = false for pivot table '{pt.Name}'");

                                    ForceVisualRefresh(pt);
                                    DisablePivotFieldFilters(pt);

                                    // Only pivots that reached this point are tracked for later
                                    // restoring.
                                    blockedPivots.Add((ws.Name, pt.Name));
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.LogException($"Error configuring pivot table in '{ws.Name}'", ex);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException($"Error accessing pivot tables in worksheet '{ws.Name}'", ex);
                    }
                }

                if (blockedPivots.Count > 0)
                {
                    // Plain assignment replaces any list already tracked for this workbook, unlike
                    // TrackBlockedPivots, which merges. When nothing was blocked, an existing
                    // entry stays as it was.
                    configuredPivotTables[wbKey] = blockedPivots;
                    Logger.LogDebug($"Tracked {blockedPivots.Count} pivot tables for deferred auth restoration in workbook '{wbKey}'");
                }
            }
            catch (Exception ex)
            {
                Logger.LogException($"Error configuring pivot tables for deferred auth in workbook '{wb.Name}'", ex);
            }
        }

        /// <summary>
        /// Drops every per-workbook record held under the workbook's key: tracked pivots, opened
        /// connections and stored filter state. It is static, so it can run without a manager
        /// instance.
        /// </summary>
        public static void ForgetWorkbookState(Workbook wb)
        {
            if (wb == null)
            {
                return;
            }

            try
            {
                string key = WorkbookKey.For(wb);
                // Without a key there is nothing to look up, so none of the three stores is
                // touched.
                if (string.IsNullOrEmpty(key))
                {
                    return;
                }

                // TryRemove does nothing when the key is absent, so calling this for a workbook
                // with no state is harmless.
                configuredPivotTables.TryRemove(key, out _);
                Helper.ForgetOpenedConnections(key);
                FilterStateStore.ForgetWorkbook(key);
                Logger.LogDebug($"Dropped state left from an earlier open of '{key}'");
            }
            catch (Exception ex)
            {
                Logger.LogDebug($"Error cleaning up workbook state: {ex.Message}");
            }
        }

        /// <summary>
        /// Unlocks one pivot and runs its query. Connection refresh, cache refresh and ManualUpdate
        /// are all switched back before RefreshTable, so the refresh is not blocked by the lock
        /// flags.
        /// </summary>
        public virtual void RefreshSelectedPivotTable(Workbook wb, PivotTable pivot)
        {
            if (wb == null || pivot == null)
            {
                return;
            }

            try
            {
                PivotCache cache = pivot.PivotCache();
                if (cache == null)
                {
                    return;
                }

                WorkbookConnection workbookConnection = cache.WorkbookConnection;
                // A cache with no workbook connection, or one without an OLEDBConnection, skips
                // the connection step; the cache flag is still set.
                if (workbookConnection?.OLEDBConnection != null)
                {
                    workbookConnection.OLEDBConnection.EnableRefresh = true;
                }
                cache.EnableRefresh = true;

                pivot.ManualUpdate = false;

                // The connection is opened through Helper before RefreshTable, so the query runs
                // on an opened connection.
                Helper.EnsureConnectionOpened(workbookConnection);

                pivot.RefreshTable();

                // Drill indicators and filters are restored only after RefreshTable returns. If it
                // throws, the pivot stays unlocked but keeps them hidden.
                pivot.ShowDrillIndicators = true;

                EnablePivotFieldFilters(pivot);

                ForceVisualRefresh(pivot);

                // The selected pivot is passed in, together with false, to the workbook-wide
                // enabling step.
                EnableAllPivotTablesInWorkbook(wb, pivot, false);
            }
            catch (COMException ex)
            {
                // Neither catch rethrows, so callers see no failure beyond the log entry.
                Logger.LogException($"Pivot table refresh failed for '{pivot.Name}'", ex);
            }
            catch (Exception ex)
            {
                Logger.LogException($"Error refreshing pivot table '{pivot.Name}'", ex);
            }
        }

        /// <summary>
        /// Switches every OLEDB connection's refresh on, then restores the tracked pivots of this
        /// workbook and drops their tracking entry.
        /// </summary>
        public void EnableAllPivotTables(Workbook wb)
        {
            try
            {
                string wbKey = WorkbookKey.For(wb);

                foreach (WorkbookConnection conn in wb.Connections)
                {
                    try
                    {
                        // Every OLEDB connection in the workbook is switched on, not only the
                        // CalmeRel ones or the tracked ones.
                        if (conn.Type == XlConnectionType.xlConnectionTypeOLEDB && conn.OLEDBConnection != null)
                        {
                            conn.OLEDBConnection.EnableRefresh = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogDebug($"Error enabling connection: {ex.Message}");
                    }
                }

                // Only pivots recorded for this workbook key are restored; untracked pivots keep
                // their current state.
                if (configuredPivotTables.TryGetValue(wbKey, out var pivotList) && pivotList.Count > 0)
                {
                    foreach (var (sheetName, pivotTableName) in pivotList)
                    {
                        try
                        {
                            // Excel's Worksheets indexer throws when no sheet has this name, which
                            // lands in the per-pivot catch below.
                            var ws = wb.Worksheets[sheetName] as Microsoft.Office.Interop.Excel.Worksheet;
                            if (ws == null)
                            {
                                continue;
                            }

                            var pivot = FindPivotTableByName(ws, pivotTableName);
                            if (pivot == null)
                            {
                                continue;
                            }

                            // Cache refresh is held off while EnablePivotTableVisualProperties
                            // runs. The finally block turns it back on and releases the COM
                            // object, whether or not that step throws.
                            PivotCache cache = null;
                            try
                            {
                                cache = pivot.PivotCache();
                                if (cache != null)
                                {
                                    cache.EnableRefresh = false;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.LogDebug($"EnableAllPivotTables: disable cache for '{pivotTableName}': {ex.Message}");
                            }

                            try
                            {
                                EnablePivotTableVisualProperties(pivot);
                            }
                            finally
                            {
                                if (cache != null)
                                {
                                    try
                                    {
                                        cache.EnableRefresh = true;
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.LogDebug($"EnableAllPivotTables: re-enable cache for '{pivotTableName}': {ex.Message}");
                                    }
                                    // The cache is released only after its last use here.
                                    Utils.ComRelease.Release(cache);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogDebug($"Error enabling pivot table '{pivotTableName}': {ex.Message}");
                        }
                    }

                    // The entry is removed after the loop even if some pivots failed, so a second
                    // call only repeats the connection step.
                    configuredPivotTables.TryRemove(wbKey, out _);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("Error in EnableAllPivotTables", ex);
            }
        }

        /// <summary>
        /// Refreshes CalmeRel pivots sheet by sheet. A workbook with no CalmeRel connections
        /// returns (0, 0) without touching any sheet.
        /// </summary>
        public (int DatasourceCount, int PivotTableCount) RefreshAllCalmeRelPivotTables(Workbook wb)
        {
            // Returns the number of connections attempted and the number whose RefreshTable
            // returned. For example, three pivots on connection A and one on B whose refresh
            // throws give attempted {A, B} and refreshed {A}, so (2, 1).
            var connectionNames = GetCalmeRelConnectionNames(wb, null);
            if (connectionNames.Count == 0)
            {
                return (DatasourceCount: 0, PivotTableCount: 0);
            }

            // Both sets are case-insensitive, so connection names that differ only by case count
            // as one.
            var attemptedConnections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var refreshedConnections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Sheets are visited in workbook order, so the first pivot found on each connection is
            // the one that runs the query.
            foreach (Microsoft.Office.Interop.Excel.Worksheet ws in wb.Worksheets.Cast<Microsoft.Office.Interop.Excel.Worksheet>())
            {
                RefreshCalmeRelPivotTablesOnSheet(ws, connectionNames, attemptedConnections, refreshedConnections);
            }

            return (DatasourceCount: attemptedConnections.Count, PivotTableCount: refreshedConnections.Count);
        }

        /// <summary>
        /// Refreshes the CalmeRel pivots on one sheet, sharing the two tracking sets across sheets.
        /// </summary>
        private void RefreshCalmeRelPivotTablesOnSheet(Microsoft.Office.Interop.Excel.Worksheet ws, HashSet<string> connectionNames, HashSet<string> attemptedConnections, HashSet<string> refreshedConnections)
        {
            try
            {
                foreach (PivotTable pt in ((IEnumerable)ws.PivotTables()).Cast<PivotTable>())
                {
                    TryRefreshPivotTable(pt, connectionNames, attemptedConnections, refreshedConnections);
                }
            }
            catch (Exception ex)
            {
                // A failure while iterating stops only this sheet; the remaining sheets are still
                // visited.
                Logger.LogException($"Error iterating pivot tables in '{ws.Name}'", ex);
            }
        }

        /// <summary>
        /// Returns true for any CalmeRel pivot that was unlocked, whether or not it ran the refresh
        /// itself.
        /// </summary>
        private bool TryRefreshPivotTable(PivotTable pt, HashSet<string> connectionNames, HashSet<string> attemptedConnections, HashSet<string> refreshedConnections)
        {
            try
            {
                PivotCache cache = pt.PivotCache();
                WorkbookConnection workbookConnection = cache?.WorkbookConnection;
                // A pivot with no cache, or no workbook connection, or one not in the CalmeRel
                // set, is left untouched.
                if (workbookConnection == null || !connectionNames.Contains(workbookConnection.Name))
                {
                    return false;
                }

                if (workbookConnection.OLEDBConnection != null)
                {
                    workbookConnection.OLEDBConnection.EnableRefresh = true;
                }
                cache.EnableRefresh = true;
                pt.ManualUpdate = false;

                // HashSet.Add returns false when the name was already attempted; in that case
                // nothing is refreshed again.
                if (!attemptedConnections.Add(workbookConnection.Name))
                {
                    return true;
                }

                // The name was added to the attempted set before this call, so a connection whose
                // refresh throws is not retried through its other pivots.
                Helper.EnsureConnectionOpened(workbookConnection);
                pt.RefreshTable();
                // Recorded only after RefreshTable returns, so a thrown refresh is counted as
                // attempted but not refreshed.
                refreshedConnections.Add(workbookConnection.Name);

                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException($"Error refreshing pivot table '{pt.Name}'", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the first pivot whose name equals the given name exactly, including case, or
        /// null when none does.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.PivotTable FindPivotTableByName(
            Microsoft.Office.Interop.Excel.Worksheet ws,
            string pivotTableName)
        {
            if (ws == null || string.IsNullOrEmpty(pivotTableName))
            {
                return null;
            }

            foreach (Microsoft.Office.Interop.Excel.PivotTable pivot in ws.PivotTables())
            {
                if (pivot.Name == pivotTableName)
                {
                    return pivot;
                }
            }

            return null;
        }

        public virtual async Task EnsureWorkbookAuthenticated(Workbook wb, string onlyServerUrl = null)
        {
            if (wb == null)
            {
                return;
            }

            // While Helper reports a refresh in progress, this returns at once without
            // authenticating.
            if (Helper.refreshingConnections)
            {
                Logger.LogDebug("EnsureWorkbookAuthenticated: skipped — refresh already in progress");
                return;
            }

            Logger.LogDebug(string.IsNullOrEmpty(onlyServerUrl)
                ? "EnsureWorkbookAuthenticated: ensuring all datasources are authenticated"
                : $"EnsureWorkbookAuthenticated: ensuring datasource '{onlyServerUrl}' is authenticated");

            // onlyServerUrl is passed through unchanged; the log above treats a null or empty
            // value as every datasource.
            await helper.RefreshConnectionsFromWorkbookTaskAsync(wb, false, onlyServerUrl, false);

            Logger.LogDebug("EnsureWorkbookAuthenticated: auth complete");
        }

        public async Task AuthenticateAndEnablePivotTablesAsync(Workbook wb)
        {
            try
            {
                // Authentication is awaited before any pivot is unlocked, so a cancelled or failed
                // sign-in leaves the pivots locked.
                await EnsureWorkbookAuthenticated(wb, null);
                EnableAllPivotTablesInWorkbook(wb, null, true);
                // The ribbon buttons are updated after unlocking. No RefreshTable is called here,
                // so no fact query runs.
                Globals.Ribbons.RefreshConnection.UpdateButtonStates();
                Logger.LogInfo("Authenticated and unlocked CalmeRel pivot tables (fact query deferred)");
            }
            catch (TaskCanceledException)
            {
                // Cancellation is logged as informational rather than as an error.
                Logger.LogInfo("Authentication was cancelled by user");
            }
            catch (Exception ex)
            {
                Logger.LogException("Error during authentication on double-click", ex);
            }
        }

        /// <summary>
        /// Remembers a refresh that was interrupted by the sign-in screen, so it can
        /// be finished with fresh credentials. One pending refresh at a time: a later
        /// request replaces it.
        /// </summary>
        private static void RememberRefreshAfterSignIn(Workbook wb, PivotTable pivot, string serverUrl)
        {
            // The static slot is overwritten without checking what it held before.
            pendingRefresh = new PendingRefresh { Workbook = wb, Pivot = pivot, ServerUrl = serverUrl };
        }

        /// <summary>
        /// CalmeRel answered HTTP 403 (Forbidden): the server understood who the user
        /// is, and refused. Prompting for credentials here would send the user around
        /// a loop — SSO succeeds, the refresh is refused again, the sign-in screen
        /// returns, repeatedly — without ever telling them that it is their
        /// permissions, not their sign-in, that is being refused.
        ///
        /// So this reports the refusal instead: the request stops, nothing is armed
        /// to resume behind the user's back, and the message says plainly that
        /// signing in again will not help.
        /// </summary>
        private static void ReportRefreshNotPermitted(string serverUrl)
        {
            // An empty or null URL falls back to a generic server name in both the log and the
            // dialog.
            string subject = string.IsNullOrEmpty(serverUrl) ? "the CalmeRel server" : $"'{serverUrl}'";

            Logger.LogWarning($"Refresh stopped: {subject} refused the request (HTTP 403). " +
                "The sign-in is valid, so this is a permissions answer, not an expired session.");

            // MessageBox.Show is modal and blocks the calling thread until the user presses OK.
            System.Windows.Forms.MessageBox.Show(
                $"CalmeRel refused this refresh for {subject}.\n\n" +
                "Your sign-in is still valid, so signing in again will not help. " +
                "This usually means your account does not have access to the data behind " +
                "this PivotTable. Ask your CalmeRel administrator to check your permissions " +
                "on the cube.",
                "CalmeRel — Refresh not permitted",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);
        }

        /// <summary>Drops any refresh waiting on a sign-in, so a sign-in the user started themselves does not resume a forgotten one.</summary>
        internal static void ForgetPendingRefresh()
        {
            // Clearing the slot means a later sign-in finds nothing to resume.
            pendingRefresh = null;
        }

        /// <summary>
        /// Decides whether a refresh that was waiting for a sign-in belongs to the
        /// datasource that has just signed in.
        ///
        /// `pendingServerUrl` is the datasource the paused refresh was for; `restoredServerUrl`
        /// is the datasource that has just signed in. Compare case-insensitively, ignoring a
        /// trailing slash, so that a difference in capitalisation or a stray '/' cannot strand
        /// the resume.
        ///
        /// The match is deliberately loose when either side has no URL: a refresh that was
        /// paused because no token existed at all may have no single datasource to test
        /// against, and refusing to match it would leave it armed forever.
        /// </summary>
        internal static bool PendingRefreshMatches(string pendingServerUrl, string restoredServerUrl)
        {
            // Either side being null or empty counts as a match.
            if (string.IsNullOrEmpty(pendingServerUrl) || string.IsNullOrEmpty(restoredServerUrl))
            {
                return true;
            }

            // TrimEnd removes every trailing slash, so 'Srv//' and 'srv' compare equal.
            return string.Equals(
                pendingServerUrl.TrimEnd('/'),
                restoredServerUrl.TrimEnd('/'),
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
