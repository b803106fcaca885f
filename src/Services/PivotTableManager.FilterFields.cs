/*
 * Applies and tracks filters on an Excel pivot table whose fields come from a cube, through COM
 * interop. A row or column level field gets a single caption-exclude label filter while
 * ManualUpdate is on. Cache refresh is then switched off and later switched back on by a UI-thread
 * timer. The result is recorded in FilterStateStore under a workbook, pivot and cube field key,
 * then persisted. Page fields receive a multi-item VisibleItemsList, retried once after a cache
 * refresh when Excel rejects it; helpers move cube fields to the page axis, clear sibling level
 * selections, detect value filters and parse unique names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Office.Interop.Excel;
using XlPivotFilterType = Microsoft.Office.Interop.Excel.XlPivotFilterType;
using XlPivotFieldOrientation = Microsoft.Office.Interop.Excel.XlPivotFieldOrientation;

namespace LoginToCalmeRel.Services
{
    public partial class PivotTableManager
    {
        /// <summary>
        /// Excludes a single caption on a row- or column-axis field through an
        /// xlCaptionDoesNotEqual label filter and records the resulting filter
        /// state. Only the first non-blank value is applied; any others are
        /// reported to the user as not applied.
        /// </summary>
        private void ApplyExcludeFilterViaLabelFilter(
            Microsoft.Office.Interop.Excel.Workbook wb,
            Microsoft.Office.Interop.Excel.PivotTable pt,
            string hierarchyUniqueName,
            List<string> cleanedValues,
            string sourceRangeAddress)
        {
            // The chosen caption is the first entry that is not null, empty or whitespace, e.g.
            // "North" for ["", "North", "South"]. If every entry is blank the method returns
            // before touching the pivot, records no state and shows no message.
            string caption = cleanedValues.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
            if (string.IsNullOrWhiteSpace(caption))
            {
                Logger.LogDebug("ApplyExcludeFilterViaLabelFilter: no caption to exclude; skipping");
                return;
            }

            // Every entry not ordinally equal to the caption is reported at the end, so the
            // example lists both "" and "South", while exact repeats of "North" are dropped. The
            // list is built here but shown only if the method gets past all the early returns.
            List<string> notApplied = cleanedValues
                .Where(v => !string.Equals(v, caption, StringComparison.Ordinal))
                .ToList();

            // The lookup searches page, row and column fields in that order. This method owns the
            // returned wrapper and releases it in the outer finally; a missing field ends the
            // method with nothing recorded.
            PivotField targetField = FindLevelPivotField(pt, hierarchyUniqueName);
            if (targetField == null)
            {
                Logger.LogDebug($"ApplyExcludeFilterViaLabelFilter: no PivotField for '{hierarchyUniqueName}' (not on Rows/Columns); skipping");
                return;
            }

            string cubeFieldName = null;
            try
            {
                // xlHidden is the fallback, so a null cube field or a failed read of its name or
                // orientation fails the axis check below. Past that check the cube field name has
                // therefore been read successfully.
                XlPivotFieldOrientation orientation = XlPivotFieldOrientation.xlHidden;
                CubeField cubeField = null;
                try
                {
                    // The CubeField wrapper is released right after its name and orientation are
                    // read; only the name string is carried on to later steps.
                    cubeField = targetField.CubeField;
                    cubeFieldName = cubeField != null ? cubeField.Name : null;
                    orientation = cubeField != null ? cubeField.Orientation : XlPivotFieldOrientation.xlHidden;
                }
                catch (Exception ex)
                {
                    Logger.LogDebug($"ApplyExcludeFilterViaLabelFilter: read orientation: {ex.Message}");
                }
                finally { ReleaseCom(cubeField); }

                // A page field can be returned by the lookup above but is skipped here, as are
                // data and hidden fields. The return runs the outer finally, so the field is
                // released, but no state is recorded and no message is shown.
                if (orientation != XlPivotFieldOrientation.xlRowField
                    && orientation != XlPivotFieldOrientation.xlColumnField)
                {
                    Logger.LogDebug($"ApplyExcludeFilterViaLabelFilter: '{hierarchyUniqueName}' is {orientation}, not Rows/Columns; skipping");
                    return;
                }

                // When the value returned by FirstCaptionExcludeValue already equals the caption,
                // the filter is not rewritten and only the other levels of the hierarchy are
                // cleared. The filter state below is still recorded and the not-applied message
                // still shown.
                if (string.Equals(FirstCaptionExcludeValue(targetField), caption, StringComparison.Ordinal))
                {
                    if (!string.IsNullOrEmpty(cubeFieldName))
                        ClearOtherLevelFiltersOnSameHierarchy(pt, cubeFieldName, hierarchyUniqueName);
                    Logger.LogInfo($"ApplyExcludeFilterViaLabelFilter: '{caption}' is already excluded on {hierarchyUniqueName}, left alone");
                }
                else
                {
                    // The previous ManualUpdate value is captured so the finally block restores
                    // whatever mode the pivot was in, rather than forcing it off.
                    bool previousManualUpdate = pt.ManualUpdate;
                    try
                    {
                        // With ManualUpdate on, Excel holds back pivot recalculation while filters
                        // are cleared and added, so the pivot is not recalculated after each step.
                        pt.ManualUpdate = true;

                        // Label filters are cleared only when the field reports a filter.
                        // HasAnyPivotFilter also answers true for a null or unreadable collection,
                        // so when in doubt the clear is attempted, and its failure is only logged.
                        if (HasAnyPivotFilter(targetField))
                        {
                            try { targetField.ClearLabelFilters(); }
                            catch (Exception ex)
                            {
                                Logger.LogDebug($"ApplyExcludeFilterViaLabelFilter: ClearLabelFilters: {ex.Message}");
                            }
                        }

                        // Selections on other levels of the same cube field are cleared before the
                        // new filter is added. A level whose selection can't be emptied and that
                        // carries a value filter keeps its filter.
                        if (!string.IsNullOrEmpty(cubeFieldName))
                            ClearOtherLevelFiltersOnSameHierarchy(pt, cubeFieldName, hierarchyUniqueName);

                        PivotFilters filters = null;
                        try
                        {
                            filters = targetField.PivotFilters;
                            // Add2 receives the filter type, Type.Missing for the data field and
                            // the caption as the first value. Any exception here propagates after
                            // the filters collection is released and the finally below has reset
                            // the pivot.
                            filters.Add2(XlPivotFilterType.xlCaptionDoesNotEqual, Type.Missing, caption);
                        }
                        finally { ReleaseCom(filters); }

                        Logger.LogInfo($"ApplyExcludeFilterViaLabelFilter: excluded '{caption}' on {hierarchyUniqueName}");
                    }
                    finally
                    {
                        // Refresh is switched off on the cache and its OLEDB connection before
                        // ManualUpdate is restored, then switched back on by a timer about 500 ms
                        // later. This runs even when adding the filter threw.
                        SetCacheRefreshEnabled(pt, false);
                        try { pt.ManualUpdate = previousManualUpdate; }
                        catch (Exception ex)
                        {
                            Logger.LogDebug($"ApplyExcludeFilterViaLabelFilter: restore ManualUpdate: {ex.Message}");
                        }
                        ScheduleCacheRefreshRearm(pt);
                    }
                }
            }
            finally
            {
                ReleaseCom(targetField);
            }

            // State is recorded only when the cube field name is non-empty, both after a new
            // filter and when the caption was already excluded. All entries share one key built
            // from workbook, pivot and cube field name.
            if (!string.IsNullOrEmpty(cubeFieldName))
            {
                string stateKey = FilterStateStore.BuildFilterStateKey(wb, pt, cubeFieldName);
                // The filtered level, the mode flag set to true and a one-item exclude list
                // replace whatever an earlier filter on this cube field stored under the same key.
                FilterStateStore.lastFilteredLevelByCubeField[stateKey] = hierarchyUniqueName;
                FilterStateStore.lastFilterModeByCubeField[stateKey] = true;
                FilterStateStore.lastExcludeValuesByCubeField[stateKey] = new List<string> { caption };

                XlPivotFieldOrientation currentOrientation;
                // The orientation is read again from the pivot instead of reusing the earlier
                // read. If this read fails, the orientation stored earlier under this key is left
                // as it was.
                if (TryGetCubeFieldOrientation(pt, cubeFieldName, out currentOrientation))
                    FilterStateStore.lastFilteredOrientation[stateKey] = currentOrientation;

                // A missing source range removes any address stored by an earlier filter, so the
                // state never pairs this filter with an older range.
                if (!string.IsNullOrEmpty(sourceRangeAddress))
                {
                    FilterStateStore.lastFilterRangeByCubeField[stateKey] = sourceRangeAddress;
                }
                else
                {
                    FilterStateStore.lastFilterRangeByCubeField.TryRemove(stateKey, out _);
                }
                // Persisting runs after all the dictionary updates for this key, so what
                // PersistFilterState writes for the workbook includes them.
                FilterStateStore.PersistFilterState(wb);
            }

            // The message lists the skipped values comma-separated and appears only after the
            // filter and state are done. MessageBox.Show is modal and blocks the calling thread
            // until dismissed.
            if (notApplied.Count > 0)
            {
                MessageBox.Show(
                    $"Exclude filters apply one value per field. '{caption}' was excluded on '{hierarchyUniqueName}'. The following were not applied:\n\n" + string.Join(", ", notApplied),
                    "Filter - Single Value",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Asterisk);
            }
        }

        // Enables multiple page items on the cube field, then assigns
        // VisibleItemsList. On 0x800A03EC the pivot cache is refreshed and
        // the assignment is retried once.
        private static void ApplyVisibleItemsList(PivotField pageField, Microsoft.Office.Interop.Excel.PivotTable pt, IList<string> resolvedUniqueNames)
        {
            // The managed thread id and apartment state are logged with the item count, recording
            // which thread makes the COM calls below.
            Logger.LogInfo($"ApplyVisibleItemsList: {resolvedUniqueNames.Count} item(s) (thread={Thread.CurrentThread.ManagedThreadId}, apt={Thread.CurrentThread.GetApartmentState()})");

            CubeField cubeField = null;
            try
            {
                Logger.LogInfo("ApplyVisibleItemsList: reading CubeField.EnableMultiplePageItems");
                // A page field can show more than one item only with multiple page items enabled.
                // A failure to read or set the flag is only logged, and the assignment below still
                // runs.
                cubeField = pageField.CubeField;
                if (cubeField != null && !cubeField.EnableMultiplePageItems)
                {
                    Logger.LogInfo("ApplyVisibleItemsList: enabling multi-page-items");
                    cubeField.EnableMultiplePageItems = true;
                    Logger.LogInfo("ApplyVisibleItemsList: multi-page-items enabled");
                }
            }
            catch (Exception ex) { Logger.LogDebug($"CubeField.EnableMultiplePageItems=true failed: {ex.Message}"); }
            finally { ReleaseCom(cubeField); }

            Logger.LogInfo("ApplyVisibleItemsList: assigning VisibleItemsList");
            try
            {
                // The resolved unique names are passed as an object array, e.g. two names become
                // an object[2]. Only a COMException with HResult 0x800A03EC is handled; any other
                // error propagates unchanged.
                pageField.VisibleItemsList = resolvedUniqueNames.Cast<object>().ToArray();
                Logger.LogInfo("ApplyVisibleItemsList: VisibleItemsList assigned successfully");
            }
            catch (COMException ex) when (ex.HResult == -2146827284)
            {
                // 0x800A03EC: members not loaded into cache, or parent-child refusal.
                Logger.LogInfo("ApplyVisibleItemsList: assignment rejected (0x800A03EC) — materializing members and retrying");

                // ManualUpdate blocks the materialization that makes the member valid.
                bool wasManual = pt.ManualUpdate;
                // ManualUpdate is dropped only if it was on, and put back right after the refresh
                // whether or not the refresh worked. A failure of either toggle is logged and does
                // not stop the retry.
                try { if (wasManual) pt.ManualUpdate = false; }
                catch (Exception ex2) { Logger.LogDebug($"ApplyVisibleItemsList: drop ManualUpdate: {ex2.Message}"); }

                // RefreshPivotCache returns false on any failure. In that case the retry is
                // skipped and the error below wraps the first exception.
                bool refreshed = RefreshPivotCache(pt);

                try { if (wasManual) pt.ManualUpdate = true; }
                catch (Exception ex2) { Logger.LogDebug($"ApplyVisibleItemsList: restore ManualUpdate: {ex2.Message}"); }

                if (refreshed)
                {
                    try
                    {
                        // The assignment is retried exactly once. If it fails again with
                        // 0x800A03EC, the second exception becomes the inner exception; a
                        // different COMException from the retry propagates as is.
                        pageField.VisibleItemsList = resolvedUniqueNames.Cast<object>().ToArray();
                        Logger.LogInfo("ApplyVisibleItemsList: VisibleItemsList assigned successfully after refresh");
                        return;
                    }
                    catch (COMException ex2) when (ex2.HResult == -2146827284) { ex = ex2; }
                }

                // The hint is chosen from the names alone. If any name contains two or more ".&["
                // segments, the parent-child message is used; otherwise the message suggests
                // refreshing.
                string hint = resolvedUniqueNames.Any(IsLikelyParentChildDescendant)
                    ? "One or more values resolve to descendants of a parent-child hierarchy, " +
                      "which Excel can only filter through its native dropdown. Open the page-field " +
                      "dropdown in Excel and check those items manually."
                    : "Excel rejected the filter values. The pivot's local cache may not have these " +
                      "members loaded yet — try refreshing the pivot table and applying the filter again.";
                // The thrown Exception wraps the last 0x800A03EC error, so its HResult stays
                // reachable through InnerException.
                throw new Exception($"Could not apply filter: {hint}", ex);
            }
        }

        /// <summary>
        /// Triggers a pivot re-query from the warehouse. Returns true if Refresh
        /// was issued; false on any failure. Called from ApplyVisibleItemsList's
        /// 0x800A03EC retry path to load missing members into the pivot's local
        /// cache so a subsequent value assignment can succeed.
        /// </summary>
        private static bool RefreshPivotCache(Microsoft.Office.Interop.Excel.PivotTable pt)
        {
            // A null pivot returns false without logging, which ApplyVisibleItemsList handles the
            // same way as a failed refresh.
            if (pt == null) return false;
            Microsoft.Office.Interop.Excel.PivotCache cache = null;
            try
            {
                Logger.LogInfo("RefreshPivotCache: PivotCache.Refresh");
                cache = pt.PivotCache();
                // Returning true means only that Refresh returned without an exception. Whether
                // the requested members are now in the cache is not checked.
                cache.Refresh();
                Logger.LogInfo("RefreshPivotCache: completed");
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogDebug($"RefreshPivotCache: {ex.Message}");
                return false;
            }
            finally { ReleaseCom(cache); }
        }

        /// <summary>
        /// Best-effort COM release for an RCW object, delegated to the shared
        /// ComRelease helper.
        /// </summary>
        internal static void ReleaseCom(object o)
        {
            // COM wrappers obtained in this class's methods are released through here, mostly from
            // finally blocks. Several callers pass variables that may still be null.
            LoginToCalmeRel.Utils.ComRelease.Release(o);
        }

        /// <summary>
        /// Enable or disable refresh on the pivot's cache and its underlying
        /// OLEDB connection. Returns true when the settings were applied.
        /// </summary>
        internal static bool SetCacheRefreshEnabled(
            Microsoft.Office.Interop.Excel.PivotTable pt, bool enabled)
        {
            // The result is true when the cache flag and, if present, the OLEDB connection flag
            // were set without an exception. A cache with no workbook connection or no OLEDB
            // connection still counts as success.
            if (pt == null) return false;
            bool ok = false;
            Microsoft.Office.Interop.Excel.PivotCache pc = null;
            Microsoft.Office.Interop.Excel.WorkbookConnection wbConn = null;
            try
            {
                pc = pt.PivotCache();
                if (pc == null) return false;
                // The cache flag is set first. If reading the connection throws afterwards, the
                // cache is already changed while the method returns false.
                pc.EnableRefresh = enabled;
                // Also flip the underlying OLEDB connection.
                wbConn = pc.WorkbookConnection;
                if (wbConn != null)
                {
                    // The OLEDB wrapper is released inside this block rather than in the finally,
                    // because it is only held here.
                    Microsoft.Office.Interop.Excel.OLEDBConnection oledb = wbConn.OLEDBConnection;
                    if (oledb != null)
                    {
                        oledb.EnableRefresh = enabled;
                        ReleaseCom(oledb);
                    }
                }
                ok = true;
            }
            catch (Exception ex)
            {
                Logger.LogDebug($"SetCacheRefreshEnabled({enabled}): {ex.Message}");
            }
            finally
            {
                // Both may still be null after the early return or an exception.
                ReleaseCom(wbConn);
                ReleaseCom(pc);
            }
            return ok;
        }

        /// <summary>
        /// Re-enables PivotCache and OLEDB WorkbookConnection refresh after a
        /// brief delay (default 500 ms). The COM objects are captured at
        /// schedule time and re-enabled and released when the
        /// System.Windows.Forms.Timer ticks on the UI thread.
        /// </summary>
        internal static void ScheduleCacheRefreshRearm(
            Microsoft.Office.Interop.Excel.PivotTable pt, int delayMs = 500)
        {
            // delayMs must be at least 1, because System.Windows.Forms.Timer rejects smaller
            // intervals. A null pivot schedules nothing.
            if (pt == null) return;
            Microsoft.Office.Interop.Excel.PivotCache cache = null;
            Microsoft.Office.Interop.Excel.WorkbookConnection conn = null;
            Microsoft.Office.Interop.Excel.OLEDBConnection oledb = null;
            try
            {
                cache = pt.PivotCache();
                // The null-conditional reads let a missing cache or connection end the chain
                // without an exception. If a read throws, whatever was captured before it is kept.
                conn = cache?.WorkbookConnection;
                oledb = conn?.OLEDBConnection;
            }
            catch (Exception ex)
            {
                Logger.LogDebug($"ScheduleCacheRefreshRearm: capture: {ex.Message}");
            }

            // Without a cache there is nothing to re-enable, so no timer is created.
            if (cache == null)
            {
                ReleaseCom(conn);
                return;
            }

            // The captured RCWs must outlive the timer; they are released in the
            // tick handler after EnableRefresh is set.
            var timer = new System.Windows.Forms.Timer { Interval = delayMs };
            // The handler stops and disposes the timer before touching COM, so it runs once. A
            // Windows Forms timer raises Tick on the thread that created it, which must be pumping
            // messages.
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                timer.Dispose();
                try
                {
                    // Both flags are set to true unconditionally, not restored to what they were
                    // before SetCacheRefreshEnabled turned them off.
                    cache.EnableRefresh = true;
                    if (oledb != null) oledb.EnableRefresh = true;
                    Logger.LogDebug(
                        $"ScheduleCacheRefreshRearm: refresh re-enabled");
                }
                catch (Exception ex)
                {
                    Logger.LogDebug($"ScheduleCacheRefreshRearm: {ex.Message}");
                }
                finally
                {
                    // The three captured wrappers are released in the tick even when re-enabling
                    // fails, ending the lifetime that began at schedule time.
                    ReleaseCom(oledb);
                    ReleaseCom(conn);
                    ReleaseCom(cache);
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Counts occurrences of ".&amp;[" and returns true as soon as a second one is found; null,
        /// empty or one occurrence gives false. For example "[Org].[Org].&amp;[1].&amp;[5]" returns
        /// true and "[Date].[Year].&amp;[2020]" returns false.
        /// </summary>
        internal static bool IsLikelyParentChildDescendant(string uniqueName)
        {
            if (string.IsNullOrEmpty(uniqueName)) return false;
            int count = 0, idx = 0;
            while (idx < uniqueName.Length)
            {
                int found = uniqueName.IndexOf(".&[", idx);
                if (found < 0) break;
                count++;
                if (count > 1) return true;
                // The search resumes three characters past the last match, the length of ".&[", so
                // matches are not counted twice.
                idx = found + 3;
            }
            return false;
        }

        /// <summary>
        /// Clears item selections on the other level fields of the named cube
        /// field, leaving the target level untouched. A level whose selection
        /// cannot be emptied is cleared with ClearAllFilters unless it carries
        /// a value filter.
        /// </summary>
        private static void ClearOtherLevelFiltersOnSameHierarchy(
            Microsoft.Office.Interop.Excel.PivotTable pt, string cubeFieldName, string targetLevelUName)
        {
            // The cube field is matched by name ignoring case, and only the first match is
            // processed. The return after its level loop ends the whole method.
            if (string.IsNullOrEmpty(cubeFieldName)) return;

            Microsoft.Office.Interop.Excel.CubeFields cfs = null;
            try
            {
                cfs = pt.CubeFields;
                int cfCount = cfs.Count;
                for (int i = 1; i <= cfCount; i++)
                {
                    Microsoft.Office.Interop.Excel.CubeField cf = null;
                    Microsoft.Office.Interop.Excel.PivotFields levelFields = null;
                    try
                    {
                        cf = cfs[i];
                        if (cf == null) continue;
                        if (!string.Equals(cf.Name, cubeFieldName, StringComparison.OrdinalIgnoreCase)) continue;

                        levelFields = cf.PivotFields;
                        // A matched cube field without level fields ends the method. The finally
                        // blocks still release the cube field and the collection.
                        if (levelFields == null) return;

                        int pfCount = levelFields.Count;
                        for (int j = 1; j <= pfCount; j++)
                        {
                            PivotField pf = null;
                            try
                            {
                                pf = (PivotField)levelFields.Item(j);
                                if (pf == null) continue;
                                // The target level is recognised by comparing the field name to
                                // the level unique name ignoring case, so its own selection is
                                // never touched.
                                if (string.Equals(pf.Name, targetLevelUName, StringComparison.OrdinalIgnoreCase)) continue;

                                Array visible = null;
                                // Levels that cannot report VisibleItemsList, or report an empty
                                // array, have no item selection and are skipped.
                                try { visible = pf.VisibleItemsList as Array; }
                                catch { /* no item list on this level */ }
                                if (visible == null || visible.Length == 0) continue;

                                bool hasSelection = false;
                                int upper = visible.GetUpperBound(0);
                                // The bounds are taken from the array itself, since an array
                                // returned through COM need not start at 0. A level counts as
                                // selected only if some entry is non-empty, so an array of empty
                                // strings is skipped.
                                for (int k = visible.GetLowerBound(0); k <= upper; k++)
                                {
                                    if (!string.IsNullOrEmpty(visible.GetValue(k)?.ToString()))
                                    {
                                        hasSelection = true;
                                        break;
                                    }
                                }
                                if (!hasSelection) continue;

                                Logger.LogDebug($"ClearOtherLevelFilters: clearing {pf.Name} (had {visible.Length} item(s))");
                                bool cleared = false;
                                try
                                {
                                    // Assigning an empty object array is tried first to remove the
                                    // selection. ClearAllFilters is used only if this throws.
                                    pf.VisibleItemsList = new object[0];
                                    cleared = true;
                                }
                                catch (Exception ex)
                                {
                                    Logger.LogDebug($"ClearOtherLevelFilters: empty-array clear failed: {ex.Message}");
                                }

                                // When the empty-array clear failed and the level carries a
                                // top/bottom or value-comparison filter, the level is left alone,
                                // since ClearAllFilters would remove that filter too.
                                if (!cleared && HasValueFilter(pf))
                                {
                                    Logger.LogInfo($"ClearOtherLevelFilters: leaving {pf.Name} alone, it carries a value filter");
                                }
                                else if (!cleared)
                                {
                                    try { pf.ClearAllFilters(); }
                                    catch (Exception ex)
                                    {
                                        Logger.LogDebug($"ClearOtherLevelFilters: ClearAllFilters failed: {ex.Message}");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure on one level is logged and the loop moves on to the
                                // next level.
                                Logger.LogDebug($"ClearOtherLevelFilters pf[{j}]: {ex.Message}");
                            }
                            finally { ReleaseCom(pf); }
                        }
                        return;
                    }
                    catch (Exception ex)
                    {
                        // An error on one cube field is logged and the search continues with the
                        // next cube field. A name match whose processing threw therefore does not
                        // end the method.
                        Logger.LogDebug($"ClearOtherLevelFilters cf[{i}]: {ex.Message}");
                    }
                    finally
                    {
                        ReleaseCom(levelFields);
                        ReleaseCom(cf);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug($"ClearOtherLevelFilters: {ex.Message}");
            }
            finally { ReleaseCom(cfs); }
        }

        /// <summary>
        /// Returns true for a null collection and for any read failure, as well as for one or more
        /// filters. Callers thus treat an unknown state as filtered and attempt a clear.
        /// </summary>
        internal static bool HasAnyPivotFilter(PivotField pf)
        {
            PivotFilters filters = null;
            try
            {
                filters = pf.PivotFilters;
                return filters == null || filters.Count > 0;
            }
            catch (Exception ex)
            {
                Logger.LogDebug($"HasAnyPivotFilter: {ex.Message}");
                return true;
            }
            finally { ReleaseCom(filters); }
        }

        private static bool HasValueFilter(PivotField pf)
        {
            PivotFilters filters = null;
            try
            {
                filters = pf.PivotFilters;
                // A null collection counts as zero filters. Filters are indexed from 1, and a
                // filter that cannot be read is skipped rather than ending the scan.
                int count = filters != null ? filters.Count : 0;
                for (int i = 1; i <= count; i++)
                {
                    PivotFilter filter = null;
                    try
                    {
                        filter = filters[i];
                        if (filter != null && IsValueFilterType(filter.FilterType)) return true;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogDebug($"HasValueFilter: filter[{i}]: {ex.Message}");
                    }
                    finally { ReleaseCom(filter); }
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug($"HasValueFilter: {ex.Message}");
            }
            finally { ReleaseCom(filters); }
            // Reached when no value filter was found or the collection could not be read.
            return false;
        }

        // Top/bottom and value-comparison filters (xlTopCount through xlValueIsNotBetween).
        private static bool IsValueFilterType(XlPivotFilterType type)
        {
            // The check relies on the enum's numeric order. Every XlPivotFilterType value from
            // xlTopCount up to xlValueIsNotBetween counts as a value filter, and any value outside
            // that range does not.
            return type >= XlPivotFilterType.xlTopCount
                && type <= XlPivotFilterType.xlValueIsNotBetween;
        }

        /// <summary>
        /// Finds the cube field by name ignoring case and sets its caption. Returns true when the
        /// caption was written or was already ordinally equal, and false without touching the pivot
        /// for a null or empty name or caption. A failure on a matching field is logged as a
        /// warning and the search continues; false means no field took the caption.
        /// </summary>
        private static bool TrySetCubeFieldCaption(
            Microsoft.Office.Interop.Excel.PivotTable pt,
            string cubeFieldName,
            string newCaption)
        {
            if (string.IsNullOrEmpty(cubeFieldName) || string.IsNullOrEmpty(newCaption)) return false;
            Microsoft.Office.Interop.Excel.CubeFields cfs = null;
            try
            {
                cfs = pt.CubeFields;
                int cfCount = cfs.Count;
                for (int i = 1; i <= cfCount; i++)
                {
                    Microsoft.Office.Interop.Excel.CubeField cf = null;
                    try
                    {
                        cf = cfs[i];
                        if (!string.Equals(cf.Name, cubeFieldName, StringComparison.OrdinalIgnoreCase))
                            continue;
                        string before = null;
                        // An unreadable caption leaves before null, so the equality check fails
                        // and the caption is written anyway.
                        try { before = cf.Caption; } catch { /* caption not readable */ }
                        if (string.Equals(before, newCaption, StringComparison.Ordinal)) return true;
                        Logger.LogDebug($"TrySetCubeFieldCaption: {cubeFieldName} '{before}' -> '{newCaption}'");
                        cf.Caption = newCaption;
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning($"TrySetCubeFieldCaption[{i}]: caption not written for {cubeFieldName}: {ex.Message}");
                    }
                    finally { ReleaseCom(cf); }
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"TrySetCubeFieldCaption: caption not written for {cubeFieldName}: {ex.Message}");
            }
            finally { ReleaseCom(cfs); }
            return false;
        }

        /// <summary>
        /// Places the cube field of a level where it can be filtered, usually on the page axis. It
        /// throws when the field is a measure, or when both attempts to move an unplaced field to
        /// the page axis fail. A missing field, a failed move from rows or columns, and errors
        /// reading a cube field are only logged.
        /// </summary>
        private static void EnsureCubeFieldFilterable(
            Microsoft.Office.Interop.Excel.PivotTable pt, string levelUniqueName)
        {
            // Cube field names are compared with the level name cut to its hierarchy form, e.g.
            // "[Date].[Year].[Year]" becomes "[Date].[Year]". Input that yields null or empty
            // makes the method return without touching the pivot.
            string hierarchyForm = ExtractHierarchyForm(levelUniqueName);
            if (string.IsNullOrEmpty(hierarchyForm)) return;

            Microsoft.Office.Interop.Excel.CubeFields cfs = null;
            Exception lastError = null;
            bool isDataField = false;
            // Tracks whether the target was found in pt.CubeFields at all.
            bool hierarchyFound = false;

            try
            {
                cfs = pt.CubeFields;
                int cfCount = cfs.Count;
                for (int i = 1; i <= cfCount; i++)
                {
                    Microsoft.Office.Interop.Excel.CubeField cf = null;
                    try
                    {
                        cf = cfs[i];
                        if (!string.Equals(cf.Name, hierarchyForm, StringComparison.OrdinalIgnoreCase)) continue;

                        hierarchyFound = true;

                        Microsoft.Office.Interop.Excel.XlPivotFieldOrientation orient = cf.Orientation;
                        // A field already on the page axis needs no change, and the method returns
                        // with nothing to throw.
                        if (orient == Microsoft.Office.Interop.Excel.XlPivotFieldOrientation.xlPageField) return;
                        if (orient == Microsoft.Office.Interop.Excel.XlPivotFieldOrientation.xlDataField)
                        {
                            // A measure is not moved. The loop is left, and the exception is
                            // thrown only after the cube fields collection has been released.
                            isDataField = true;
                            break;
                        }

                        if (orient == Microsoft.Office.Interop.Excel.XlPivotFieldOrientation.xlRowField
                            || orient == Microsoft.Office.Interop.Excel.XlPivotFieldOrientation.xlColumnField)
                        {
                            // A row/column field is moved to the page axis only
                            // when the pivot has measures; without them the move
                            // would empty the pivot, so it is filtered in place.
                            if (PivotTableManager.HasAnyMeasure(pt))
                            {
                                Logger.LogInfo(string.Format(
                                    "EnsureCubeFieldFilterable: moving {0} to page axis (was {1}, pivot has measures)",
                                    hierarchyForm, orient));
                                try
                                {
                                    // A failed move is logged and the method returns without
                                    // throwing, so the field stays on its axis and no error
                                    // reaches the caller.
                                    cf.Orientation = Microsoft.Office.Interop.Excel.XlPivotFieldOrientation.xlPageField;
                                    return;
                                }
                                catch (Exception ex)
                                {
                                    Logger.LogDebug(string.Format(
                                        "EnsureCubeFieldFilterable: page-axis move from {0} failed: {1}; falling back to in-place filter",
                                        orient, ex.Message));
                                    return;
                                }
                            }
                            else
                            {
                                Logger.LogInfo(string.Format(
                                    "EnsureCubeFieldFilterable: filtering {0} in place on {1} (no measures on pivot — moving to page would empty it)",
                                    hierarchyForm, orient));
                                return;
                            }
                        }

                        Logger.LogInfo(string.Format(
                            "EnsureCubeFieldFilterable: adding {0} to page axis (was {1})",
                            hierarchyForm, orient));
                        try
                        {
                            // Only a field on no axis reaches this branch, since page, data, row
                            // and column fields were handled above.
                            cf.Orientation = Microsoft.Office.Interop.Excel.XlPivotFieldOrientation.xlPageField;
                            return;
                        }
                        catch (Exception ex1)
                        {
                            Logger.LogDebug(
                                $"EnsureCubeFieldFilterable: direct set failed ({ex1.Message}); " +
                                $"attempting xlHidden→xlPageField reset");
                            // The fallback sets xlHidden and then xlPageField again. If that also
                            // fails, the field is set back to xlHidden and the error is kept for
                            // the exception thrown after the loop.
                            try { cf.Orientation = Microsoft.Office.Interop.Excel.XlPivotFieldOrientation.xlHidden; }
                            catch { /* best-effort */ }
                            try
                            {
                                cf.Orientation = Microsoft.Office.Interop.Excel.XlPivotFieldOrientation.xlPageField;
                                Logger.LogInfo($"EnsureCubeFieldFilterable: orientation set succeeded after reset for {hierarchyForm}");
                                return;
                            }
                            catch (Exception ex2)
                            {
                                try { cf.Orientation = Microsoft.Office.Interop.Excel.XlPivotFieldOrientation.xlHidden; }
                                catch { /* best-effort */ }
                                lastError = ex2;
                                Logger.LogDebug($"EnsureCubeFieldFilterable: retry also failed: {ex2.Message}");
                            }
                            break;
                        }
                    }
                    catch (Exception innerEx)
                    {
                        Logger.LogDebug($"EnsureCubeFieldFilterable: cubeFields[{i}] error: {innerEx.Message}");
                    }
                    finally { ReleaseCom(cf); }
                }

                // Not finding the cube field is only logged, and the method returns normally with
                // nothing changed.
                if (!hierarchyFound)
                    Logger.LogDebug($"EnsureCubeFieldFilterable: cube field '{hierarchyForm}' not found on pivot");
            }
            catch (Exception ex)
            {
                Logger.LogException("EnsureCubeFieldFilterable", ex);
            }
            finally { ReleaseCom(cfs); }

            // At most one of these conditions is set in a call, because both paths leave the loop
            // at the first cube field that produces them.
            if (isDataField)
                throw new Exception($"'{hierarchyForm}' is currently a measure on the pivot and can't be filtered as a dimension.");
            if (lastError != null)
                throw new Exception($"Could not place '{hierarchyForm}' on the page axis. Excel rejected the orientation change: {lastError.Message}");
        }

        /// <summary>
        /// Counts the pivot's data fields. A null collection or any exception counts as no
        /// measures, which makes EnsureCubeFieldFilterable leave row and column fields in place.
        /// </summary>
        private static bool HasAnyMeasure(Microsoft.Office.Interop.Excel.PivotTable pt)
        {
            PivotFields pfs = null;
            try
            {
                pfs = (PivotFields)pt.get_DataFields(Type.Missing);
                return pfs != null && pfs.Count > 0;
            }
            catch (Exception ex)
            {
                Logger.LogDebug("HasAnyMeasure: " + ex.Message);
                return false;
            }
            finally
            {
                ReleaseCom(pfs);
            }
        }

        /// <summary>
        /// Returns the hierarchy part of a unique name: everything before the
        /// second top-level '.' (dots inside brackets are ignored). Names with
        /// fewer than two top-level dots are returned unchanged.
        /// </summary>
        internal static string ExtractHierarchyForm(string uniqueName)
        {
            // Null or empty input yields null rather than the input itself, which
            // EnsureCubeFieldFilterable treats as nothing to do.
            if (string.IsNullOrEmpty(uniqueName)) return null;
            int depth = 0;
            int firstDot = -1;
            int secondDot = -1;
            // Example: "[Date].[Year].[2020]" has top-level dots at 6 and 13, so "[Date].[Year]"
            // is returned. In "[A.B].[C]" the first dot sits at depth 1, leaving one top-level
            // dot, so the name is returned whole.
            for (int i = 0; i < uniqueName.Length; i++)
            {
                char ch = uniqueName[i];
                if (ch == '[')
                {
                    depth++;
                }
                else if (ch == ']')
                {
                    depth--;
                }
                else if (ch == '.' && depth == 0)
                {
                    if (firstDot < 0)
                    {
                        firstDot = i;
                    }
                    else
                    {
                        secondDot = i;
                        break;
                    }
                }
            }
            return secondDot >= 0 ? uniqueName.Substring(0, secondDot) : uniqueName;
        }

        /// <summary>
        /// Looks only on the page axis. Unlike FindLevelPivotField, an exception from reading the
        /// page fields is not caught and reaches the caller, who also owns the returned field.
        /// </summary>
        private Microsoft.Office.Interop.Excel.PivotField FindPageField(
            Microsoft.Office.Interop.Excel.PivotTable pt, string hierarchyUniqueName)
        {
            Microsoft.Office.Interop.Excel.PivotFields pageFields =
                (Microsoft.Office.Interop.Excel.PivotFields)pt.get_PageFields(Type.Missing);
            if (pageFields == null) return null;
            return FindLevelInCollection(pageFields, hierarchyUniqueName, true);
        }

        /// <summary>
        /// Locates the pivot-field wrapper for a hierarchy+level UName on the
        /// page, row or column axis.
        /// </summary>
        internal virtual Microsoft.Office.Interop.Excel.PivotField FindLevelPivotField(
            Microsoft.Office.Interop.Excel.PivotTable pt, string hierarchyUniqueName)
        {
            // The axes are searched in page, row, column order and the first match is returned. A
            // failure to read an axis is swallowed and that axis is treated as empty; the caller
            // must release the returned field. The method is virtual, so a subclass can replace
            // the lookup.
            Microsoft.Office.Interop.Excel.PivotField found = null;
            Microsoft.Office.Interop.Excel.PivotFields pfsPage = null;
            try { pfsPage = (Microsoft.Office.Interop.Excel.PivotFields)pt.get_PageFields(Type.Missing); }
            catch { /* no page fields on this pivot */ }
            if (pfsPage != null) found = FindLevelInCollection(pfsPage, hierarchyUniqueName, true);
            if (found != null) return found;

            Microsoft.Office.Interop.Excel.PivotFields pfsRow = null;
            try { pfsRow = (Microsoft.Office.Interop.Excel.PivotFields)pt.get_RowFields(Type.Missing); } catch { }
            if (pfsRow != null) found = FindLevelInCollection(pfsRow, hierarchyUniqueName, true);
            if (found != null) return found;

            Microsoft.Office.Interop.Excel.PivotFields pfsCol = null;
            try { pfsCol = (Microsoft.Office.Interop.Excel.PivotFields)pt.get_ColumnFields(Type.Missing); } catch { }
            if (pfsCol != null) found = FindLevelInCollection(pfsCol, hierarchyUniqueName, true);
            return found;
        }
    }
}
