/*
 * Reads and changes Excel OLAP pivot tables through COM interop: it finds fields by hierarchy
 * name, splits a pivot's connection string into server, token, catalog and cube, and turns on or
 * off the interactive features of a pivot. Connection details are reached through the chain pivot
 * cache, workbook connection, OLEDB connection. Restoring a pivot's features runs several isolated
 * steps in order, ending with a forced redraw. COM objects obtained along the way are released in
 * finally blocks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using LoginToCalmeRel.Models;

namespace LoginToCalmeRel.Services
{
    public partial class PivotTableManager
    {
        private static readonly CalmeRelMetadataService MetadataService = new CalmeRelMetadataService();
        /// <summary>
        /// Shared by every instance of the class and safe for concurrent access; keys use the
        /// default case-sensitive comparer.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<(string Hierarchy, string Level)>> configuredPivotTables = new ConcurrentDictionary<string, List<(string Hierarchy, string Level)>>();
        /// <summary>
        /// Unlike configuredPivotTables, keys here compare case-insensitively.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> syncingPivots = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Groups a workbook, one of its pivots and a server URL into a single object.
        /// </summary>
        private sealed class PendingRefresh { internal Workbook Workbook; internal PivotTable Pivot; internal string ServerUrl; }

        /// <summary>
        /// Returns the first field whose Name matches the full hierarchy name or its short form,
        /// ignoring case, or null if none matches. The caller owns the returned field and must
        /// release it. With releaseParent set, the collection is released only when nothing was
        /// found; on a match it stays alive for the caller.
        /// </summary>
        private static PivotField FindLevelInCollection(PivotFields collection, string hierarchyUniqueName, bool releaseParent)
        {
            PivotField result = null;
            try
            {
                int count = collection.Count;
                // If no short form can be derived, only the full name is compared.
                string shortName = ExtractHierarchyForm(hierarchyUniqueName);
                // COM collections are 1-based.
                for (int i = 1; i <= count; i++)
                {
                    PivotField pf = null;
                    try
                    {
                        pf = collection.Item(i);
                        if (string.Equals(pf.Name, hierarchyUniqueName, StringComparison.OrdinalIgnoreCase)
                            || (!string.IsNullOrEmpty(shortName) && string.Equals(pf.Name, shortName, StringComparison.OrdinalIgnoreCase)))
                        {
                            result = pf;
                            // Clearing pf keeps the finally block from releasing the field being
                            // returned.
                            pf = null;
                            break;
                        }
                    }
                    catch (Exception ex) { Logger.LogDebug($"FindLevelInCollection: pf[{i}] error: {ex.Message}"); }
                    finally { if (pf != null) Utils.ComRelease.Release(pf); }
                }
            }
            finally
            {
                if (releaseParent && result == null)
                    Utils.ComRelease.Release(collection);
            }
            return result;
        }

        /// <summary>
        /// Returns four nulls if any link in the cache, connection, OLEDB chain is missing. The
        /// token is the password part of the connection string. The three COM objects are released
        /// in reverse order of acquisition.
        /// </summary>
        internal virtual (string engineXmlaUrl, string token, string catalog, string cube) ParseConnectionParts(PivotTable pt)
        {
            PivotCache pCache = null;
            WorkbookConnection wbConnection = null;
            OLEDBConnection oledbConnection = null;
            try
            {
                pCache = pt.PivotCache();
                if (pCache == null) return (null, null, null, null);
                wbConnection = pCache.WorkbookConnection;
                if (wbConnection == null) return (null, null, null, null);
                oledbConnection = wbConnection.OLEDBConnection;
                if (oledbConnection == null) return (null, null, null, null);
                // A null connection becomes an empty string, so the parser always gets a string.
                string connectionString = (string)oledbConnection.Connection ?? string.Empty;
                return (
                    Utils.ConnectionStringParser.GetDataSource(connectionString),
                    Utils.ConnectionStringParser.GetPassword(connectionString),
                    Utils.ConnectionStringParser.GetCatalog(connectionString),
                    Utils.ConnectionStringParser.GetCube(connectionString));
            }
            finally { ReleaseCom(oledbConnection); ReleaseCom(wbConnection); ReleaseCom(pCache); }
        }

        /// <summary>
        /// Turns off item selection on page, row and column fields; failures are logged at debug
        /// level and not rethrown.
        /// </summary>
        private void DisablePivotFieldFilters(PivotTable pt)
        {
            try { SetPivotFieldsItemSelection(pt, false); Logger.LogDebug($"Disabled filter dropdowns for pivot table '{pt.Name}'"); }
            catch (Exception ex) { Logger.LogDebug($"Error disabling pivot field filters: {ex.Message}"); }
        }

        public void EnablePivotTableVisualProperties(PivotTable pt)
        {
            if (pt == null) return;

            string name = null;
            // The name is read once, defensively, so warnings can still be logged if the pivot
            // object fails; it may then be null.
            try { name = pt.Name; } catch { }

            // Each step runs through RestoreProperty, so a failure is logged as a warning and the
            // later steps still run; the redraw comes last, after the other settings have changed.
            RestoreProperty(name, "ManualUpdate", () => pt.ManualUpdate = false);
            RestoreProperty(name, "ShowDrillIndicators", () => pt.ShowDrillIndicators = true);
            RestoreProperty(name, "field filters", () => EnablePivotFieldFilters(pt));
            RestoreProperty(name, "visual refresh", () => ForceVisualRefresh(pt));
        }

        private static void RestoreProperty(string pivotName, string what, Action restore)
        {
            try { restore(); }
            catch (Exception ex) { Logger.LogWarning($"Could not restore {what} on pivot table '{pivotName}': {ex.Message}"); }
        }

        public void EnablePivotFieldFilters(PivotTable pt)
        {
            try { SetPivotFieldsItemSelection(pt, true); }
            catch (Exception ex) { Logger.LogDebug($"Error enabling pivot field filters: {ex.Message}"); }
        }

        /// <summary>
        /// Flips RowGrand and sets it back, which leaves its value unchanged but forces Excel to
        /// redraw. The cache's EnableRefresh is switched off around the flip and restored
        /// afterwards.
        /// </summary>
        private void ForceVisualRefresh(PivotTable pt)
        {
            if (pt == null) return;

            PivotCache cache = null;
            bool originalEnableRefresh = true;
            // Set only after EnableRefresh was actually changed, so the finally block restores it
            // only in that case. If reading the cache fails, the flip still goes ahead.
            bool cacheRefreshDisabled = false;
            try
            {
                try
                {
                    cache = pt.PivotCache();
                    originalEnableRefresh = cache.EnableRefresh;
                    cache.EnableRefresh = false;
                    cacheRefreshDisabled = true;
                }
                catch (Exception ex)
                {
                    Logger.LogDebug($"ForceVisualRefresh: disable cache for '{pt.Name}': {ex.Message}");
                }

                bool rowGrand = pt.RowGrand;
                pt.RowGrand = !rowGrand;
                pt.RowGrand = rowGrand;
            }
            catch (Exception ex) { Logger.LogDebug($"Error forcing visual refresh for '{pt.Name}': {ex.Message}"); }
            finally
            {
                if (cache != null)
                {
                    try
                    {
                        if (cacheRefreshDisabled)
                            cache.EnableRefresh = originalEnableRefresh;
                    }
                    catch (Exception ex) { Logger.LogDebug($"ForceVisualRefresh: restore EnableRefresh for '{pt.Name}': {ex.Message}"); }
                    // Released even if restoring EnableRefresh threw.
                    Utils.ComRelease.Release(cache);
                }
            }
        }

        /// <summary>
        /// Each ProcessPivotFields call releases the collection it is given.
        /// </summary>
        private void SetPivotFieldsItemSelection(PivotTable pt, bool enabled)
        {
            ProcessPivotFields(pt.PageFields, enabled, "page");
            ProcessPivotFields(pt.RowFields, enabled, "row");
            ProcessPivotFields(pt.ColumnFields, enabled, "column");
        }

        /// <summary>
        /// Bundles resolved and unresolved names, visible items and a status; the lists are stored
        /// as passed, not copied.
        /// </summary>
        internal sealed class FilterResolution
        {
            public List<string> Resolved { get; }
            public List<string> Unresolved { get; }
            public List<string> VisibleItems { get; }
            public FilterResolutionStatus Status { get; }

            public FilterResolution(List<string> resolved, List<string> unresolved, List<string> visibleItems, FilterResolutionStatus status)
            {
                Resolved = resolved;
                Unresolved = unresolved;
                VisibleItems = visibleItems;
                Status = status;
            }
        }

        /// <summary>
        /// Sets EnableItemSelection on each field. A failure on one field is swallowed so the loop
        /// continues with the rest. The collection itself is released at the end, so callers must
        /// not use it afterwards.
        /// </summary>
        private void ProcessPivotFields(PivotFields fields, bool enabled, string fieldType)
        {
            // A null collection returns at once, with nothing to release.
            if (fields == null) return;
            try
            {
                int fieldCount = fields.Count;
                for (int i = 1; i <= fieldCount; i++)
                {
                    PivotField field = null;
                    try
                    {
                        field = fields.Item(i);
                        field.EnableItemSelection = enabled;
                        if (enabled) Logger.LogDebug($"Enabled filter for {fieldType} field '{field.Name}'");
                        else Logger.LogDebug($"Disabled filter for {fieldType} field '{field.Name}'");
                    }
                    catch { }
                    finally { if (field != null) Utils.ComRelease.Release(field); }
                }
            }
            catch { }
            finally { Utils.ComRelease.Release(fields); }
        }
    }
}
