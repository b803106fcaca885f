/*
 * Reads a pivot table's connection details and builds the filter choices and member filters for
 * the levels of its OLAP cube. PrefetchFilterableLevelsForWorkbook and GetFilterableLevels both
 * start from ParseConnectionParts. They fill a missing token from Helper's session cache and ask
 * MetadataService for the filterable levels, which BuildFilterableLevelRows and
 * ExcelFilterExcludedLevels turn into dropdown rows and a set of levels to keep out.
 * ApplyValueFilter cleans the typed values, resolves them to member unique names in repeated
 * batches, and picks the visible set through ResolveFilterMembers. It then writes that set to the
 * level's PivotField while ManualUpdate is on and records the outcome in FilterStateStore. COM
 * objects obtained along the way are released in finally blocks.
 */
using LoginToCalmeRel.Models;
using LoginToCalmeRel.Services;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace LoginToCalmeRel.Services
{
    /// <summary>
    /// Manager class for handling operations related to pivot tables.
    /// </summary>
    public partial class PivotTableManager
    {
        /// <summary>Walks PivotTable.VisibleItems (1-based) to collect filter selections.</summary>
        private static void CollectVisibleItemsFromAxis(Microsoft.Office.Interop.Excel.PivotTable pt,
            Dictionary<string, List<string>> byCubeField,
            Func<Microsoft.Office.Interop.Excel.PivotTable, Microsoft.Office.Interop.Excel.PivotFields> axisSelector)
        {
            // Declared outside the try so the finally block can release the collection even when
            // the selector or Count throws.
            Microsoft.Office.Interop.Excel.PivotFields pivotFields = null;
            try
            {
                // The caller picks the axis, so one walker serves any PivotFields collection the
                // selector returns; a null result means there is nothing to collect.
                pivotFields = axisSelector(pt);
                if (pivotFields == null) return;

                // Count is read once; the 1-based loop runs up to and including it, matching COM
                // collection indexing.
                int n = pivotFields.Count;
                for (int i = 1; i <= n; i++)
                {
                    Microsoft.Office.Interop.Excel.PivotField pf = null;
                    Microsoft.Office.Interop.Excel.CubeField cf = null;
                    try
                    {
                        // The item is cast with as, so a non-PivotField entry becomes null and is
                        // skipped rather than throwing.
                        pf = pivotFields.Item(i) as Microsoft.Office.Interop.Excel.PivotField;
                        if (pf == null) continue;
                        cf = pf.CubeField;
                        if (cf == null) continue;

                        string uname = null;
                        // Reading the cube field name can throw on some fields; that is treated
                        // like a missing name and the field is skipped.
                        try { uname = cf.Name; } catch { uname = null; }
                        if (string.IsNullOrEmpty(uname)) continue;

                        Array visList = null;
                        // A field with no explicit visible-items selection yields null or an empty
                        // array and adds nothing to the dictionary.
                        try { visList = pf.VisibleItemsList as Array; } catch { visList = null; }
                        if (visList == null || visList.Length == 0) continue;

                        List<string> bucket;
                        // Several pivot fields can share one cube field name, so the bucket is
                        // reused and their items are appended to the same list rather than
                        // replacing it.
                        if (!byCubeField.TryGetValue(uname, out bucket))
                        {
                            bucket = new List<string>();
                            byCubeField[uname] = bucket;
                        }
                        // The bounds are read from the array itself because COM arrays need not
                        // start at 0; looping lo..hi covers every element either way.
                        int lo = visList.GetLowerBound(0);
                        int hi = visList.GetUpperBound(0);
                        for (int k = lo; k <= hi; k++)
                        {
                            // Null elements and elements whose text is empty are dropped, so a
                            // bucket holds only non-empty item names.
                            string s = visList.GetValue(k)?.ToString();
                            if (!string.IsNullOrEmpty(s)) bucket.Add(s);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one field is logged at debug level and the loop moves on to
                        // the next index, so one bad field does not stop collection for the rest.
                        Logger.LogDebug($"CollectVisibleItemsFromAxis pf[{i}]: {ex.Message}");
                    }
                    finally
                    {
                        // The cube field is released before the pivot field it was read from; both
                        // are released on every iteration, including the continue paths.
                        if (cf != null) Utils.ComRelease.Release(cf);
                        if (pf != null) Utils.ComRelease.Release(pf);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only failures outside the per-field try reach here, such as the selector or
                // Count throwing; entries already added to byCubeField stay in place.
                Logger.LogException("CollectVisibleItemsFromAxis", ex);
            }
            finally
            {
                if (pivotFields != null) Utils.ComRelease.Release(pivotFields);
            }
        }

        /// <summary>
        /// Pre-fetch filterable level lists for every CalmeRel pivot table on the workbook so the first
        /// filter dropdown opens instantly (cache warming only; no cache-refresh side effects).
        /// </summary>
        public void PrefetchFilterableLevelsForWorkbook(Microsoft.Office.Interop.Excel.Workbook wb)
        {
            // With no workbook there is nothing to warm, so the method returns quietly instead of
            // throwing as the other entry points do.
            if (wb == null) return;
            Microsoft.Office.Interop.Excel.Sheets sheets = null;
            try
            {
                // Keys are compared ignoring case, so two pivots whose URL, catalog and cube
                // differ only in letter case share one prefetch.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                sheets = wb.Worksheets;
                int shCount = sheets.Count;
                for (int sh = 1; sh <= shCount; sh++)
                {
                    Microsoft.Office.Interop.Excel.Worksheet ws = null;
                    Microsoft.Office.Interop.Excel.PivotTables pivots = null;
                    try
                    {
                        // The Sheets collection can also hold chart sheets; those fail the
                        // Worksheet cast and are skipped.
                        ws = sheets[sh] as Microsoft.Office.Interop.Excel.Worksheet;
                        if (ws == null) continue;
                        // Type.Missing asks for the whole PivotTables collection rather than a
                        // single table.
                        pivots = ws.PivotTables(Type.Missing) as Microsoft.Office.Interop.Excel.PivotTables;
                        if (pivots == null) continue;

                        int pCount = pivots.Count;
                        for (int i = 1; i <= pCount; i++)
                        {
                            Microsoft.Office.Interop.Excel.PivotTable pt = null;
                            try
                            {
                                pt = pivots.Item(i);
                                if (pt == null) continue;
                                // Only pivots that IsCalmeRelPivotTable accepts are warmed; any
                                // other pivot on the sheet is released and skipped.
                                if (!IsCalmeRelPivotTable(pt)) continue;

                                var parts = ParseConnectionParts(pt);
                                string engineXmlaUrl = parts.engineXmlaUrl;
                                string token = parts.token;
                                string catalog = parts.catalog;
                                string cube = parts.cube;
                                // A pivot whose connection string lacks the URL, catalog or cube
                                // cannot be queried and is skipped without logging.
                                if (string.IsNullOrEmpty(engineXmlaUrl) ||
                                    string.IsNullOrEmpty(catalog) ||
                                    string.IsNullOrEmpty(cube))
                                    continue;

                                // A token missing from the connection string is looked up in
                                // Helper's session cache by engine URL; if none is found the pivot
                                // is skipped, and no sign-in is attempted here.
                                if (string.IsNullOrEmpty(token))
                                    Helper.TryResolveSessionToken(engineXmlaUrl, out token);
                                if (string.IsNullOrEmpty(token)) continue;

                                // Example: two pivots on "u", catalog "C", cube "Sales" both
                                // produce "u|C|Sales", so the second one hits the seen set and is
                                // skipped.
                                string key = engineXmlaUrl + "|" + catalog + "|" + cube;
                                if (!seen.Add(key)) continue; // only warm each connection once

                                Logger.LogDebug("PrefetchFilterableLevelsForWorkbook: warming levels cache for " + catalog + "/" + cube);
                                // The returned task is discarded, so the loop does not wait for
                                // each fetch and the workbook walk finishes without blocking on
                                // the network.
                                _ = MetadataService.GetFilterableLevelsAsync(engineXmlaUrl, token, catalog, cube);
                            }
                            catch (Exception ex)
                            {
                                // A failure on one pivot is logged and the loop moves on to the
                                // next pivot on the same sheet.
                                Logger.LogDebug($"Prefetch for pivot[{i}]: {ex.Message}");
                            }
                            finally
                            {
                                if (pt != null) Utils.ComRelease.Release(pt);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure reading one sheet's pivots is logged and the loop moves on to
                        // the next sheet.
                        Logger.LogDebug($"Prefetch iterating sheet[{sh}]: {ex.Message}");
                    }
                    finally
                    {
                        // The pivots collection is released before the worksheet it came from,
                        // mirroring the order in which they were obtained.
                        if (pivots != null) Utils.ComRelease.Release(pivots);
                        if (ws != null) Utils.ComRelease.Release(ws);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("PrefetchFilterableLevelsForWorkbook", ex);
            }
            finally
            {
                if (sheets != null) Utils.ComRelease.Release(sheets);
            }
        }

        /// <summary>
        /// Returns the filter dropdown rows (display, level caption, level uName) for the pivot's cube
        /// and the set of level uNames that are flagged as not Excel-filterable.
        /// </summary>
        public async Task<(List<(string Display, string Value, string LevelUName)> rows, HashSet<string> ExcelFilterExcluded)> GetFilterableLevels(Microsoft.Office.Interop.Excel.Workbook wb, Microsoft.Office.Interop.Excel.PivotTable pt)
        {
            // Unlike the prefetch, this path throws on bad input and on missing connection
            // details, so the caller can show the message.
            if (wb == null) throw new ArgumentNullException(nameof(wb));
            if (pt == null) throw new ArgumentNullException(nameof(pt));

            var parts = ParseConnectionParts(pt);
            string engineXmlaUrl = parts.engineXmlaUrl;
            string token = parts.token;
            string catalog = parts.catalog;
            string cube = parts.cube;

            // The URL is checked on its own first so the error can say which part was unreadable.
            if (string.IsNullOrEmpty(engineXmlaUrl))
                throw new Exception("Could not read the pivot's data source URL.");
            if (string.IsNullOrEmpty(catalog) || string.IsNullOrEmpty(cube))
                throw new Exception("Could not read the pivot's catalog or cube name.");
            // Token lookup runs in three steps: the connection string, then Helper's cache, then a
            // workbook sign-in followed by a second cache lookup; only when all three fail does
            // the method throw.
            if (string.IsNullOrEmpty(token))
                Helper.TryResolveSessionToken(engineXmlaUrl, out token);
            if (string.IsNullOrEmpty(token))
            {
                await EnsureWorkbookAuthenticated(wb, null);
                Helper.TryResolveSessionToken(engineXmlaUrl, out token);
            }
            if (string.IsNullOrEmpty(token))
                throw new Exception("No session token available — try refreshing the pivot table first.");

            // Verify the session only when the levels would come from the cache.
            if (CalmeRelMetadataService.HasCachedFilterableLevels(engineXmlaUrl, catalog, cube))
                await MetadataService.VerifySessionAsync(engineXmlaUrl, token);

            // Levels are fetched once and fed to both builders, so the rows and the excluded set
            // always describe the same level list.
            var levels = await MetadataService.GetFilterableLevelsAsync(engineXmlaUrl, token, catalog, cube);
            var rows = BuildFilterableLevelRows(levels);
            var excelFilterExcluded = ExcelFilterExcludedLevels(levels);
            return (rows, excelFilterExcluded);
        }

        /// <summary>
        /// Collects the unique names of levels flagged as not Excel-filterable into a
        /// case-insensitive set; a null list, null entries and levels without a unique name add
        /// nothing, so null input gives an empty set.
        /// </summary>
        internal static HashSet<string> ExcelFilterExcludedLevels(IEnumerable<FilterableLevel> levels)
        {
            return new HashSet<string>((levels ?? Enumerable.Empty<FilterableLevel>())
                .Where(l => l != null && !l.IsExcelFilterable && !string.IsNullOrEmpty(l.LevelUniqueName))
                .Select(l => l.LevelUniqueName), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns level metadata into sorted dropdown rows of (display, level caption, level unique
        /// name); levels without a unique name are dropped because the name is what the row points
        /// to.
        /// </summary>
        internal static List<(string Display, string Value, string LevelUName)> BuildFilterableLevelRows(IEnumerable<FilterableLevel> levels)
        {
            var all = (levels ?? Enumerable.Empty<FilterableLevel>())
                .Where(l => l != null && !string.IsNullOrEmpty(l.LevelUniqueName))
                .ToList();

            // Counts the levels in each hierarchy, ignoring case, so the loop can tell a
            // single-level hierarchy from a multi-level one; levels with no hierarchy name are
            // left out of the count.
            var hierarchyLevelCount = all
                .Where(l => !string.IsNullOrEmpty(l.HierarchyUniqueName))
                .GroupBy(l => l.HierarchyUniqueName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

            var result = new List<(string Display, string Value, string LevelUName)>();
            foreach (var lvl in all)
            {
                // The caption falls back to the last bracketed part of the unique name and then to
                // the full unique name, so a row never gets an empty caption.
                string levelCaption = !string.IsNullOrEmpty(lvl.LevelCaption)
                    ? lvl.LevelCaption
                    : ExtractCaptionFromUName(lvl.LevelUniqueName);
                if (string.IsNullOrEmpty(levelCaption)) levelCaption = lvl.LevelUniqueName;

                // Example: [Date].[Calendar] with Year and Month levels has a count of 2, so both
                // rows show the hierarchy label "Calendar"; [Product].[Color] with one level shows
                // the level caption itself.
                bool isSoleLevelHierarchy =
                    !string.IsNullOrEmpty(lvl.HierarchyUniqueName) &&
                    hierarchyLevelCount.TryGetValue(lvl.HierarchyUniqueName, out int n) && n == 1;

                string display;
                if (isSoleLevelHierarchy)
                {
                    display = levelCaption;
                }
                else
                {
                    // In a multi-level hierarchy the hierarchy caption or its bracketed name
                    // becomes the display, and the level caption in Value tells the rows apart.
                    string hierLabel = !string.IsNullOrEmpty(lvl.HierarchyCaption)
                        ? lvl.HierarchyCaption
                        : ExtractCaptionFromUName(lvl.HierarchyUniqueName);
                    // A level without a hierarchy name reaches this branch with a null label and
                    // gets an empty display, which sorts ahead of all the others.
                    display = hierLabel ?? string.Empty;
                }

                result.Add((display, levelCaption, lvl.LevelUniqueName));
            }
            // Rows are sorted by display and then by level caption, both ignoring case, so levels
            // of one hierarchy sit together in caption order, such as Calendar/Month before
            // Calendar/Year.
            result.Sort((a, b) =>
            {
                int c = string.Compare(a.Display, b.Display, StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : string.Compare(a.Value, b.Value, StringComparison.OrdinalIgnoreCase);
            });
            return result;
        }

        /// <summary>Extract the text after the last opening square bracket up to its closing bracket.
        /// E.g. "[Dim].[Hier].[Level].[Name]" -> "Name".</summary>
        private static string ExtractCaptionFromUName(string uniqueName)
        {
            // Empty input returns null, the only case in which the method returns null;
            // ResolveLevelDisplayLabel depends on this for its fallback.
            if (string.IsNullOrEmpty(uniqueName)) return null;
            // LastIndexOf picks the final bracketed part, so the deepest name in a dotted path
            // wins.
            int openBracket = uniqueName.LastIndexOf('[');
            // A name without brackets is returned whole, such as "Sales" for "Sales".
            if (openBracket < 0) return uniqueName;
            int closeBracket = uniqueName.IndexOf(']', openBracket + 1);
            // An opening bracket with no closing bracket after it also returns the whole string,
            // such as "[Sales" for "[Sales".
            if (closeBracket < 0) return uniqueName;
            // The length excludes both brackets: for "[Geo].[Country]" the open bracket is at
            // index 6 and the close at 14, which gives "Country".
            return uniqueName.Substring(openBracket + 1, closeBracket - openBracket - 1);
        }

        /// <summary>
        /// Find the caption of the level whose unique name matches <paramref name="levelUniqueName"/>.
        /// Returns null if the level is unknown or has no caption.
        /// </summary>
        internal static string FindLevelCaption(IEnumerable<FilterableLevel> levels, string levelUniqueName)
        {
            // This compares against LevelUniqueName, ignoring case. A
            // null level list gives null.
            var level = (levels ?? Enumerable.Empty<FilterableLevel>()).FirstOrDefault(l =>
                l != null && string.Equals(l.LevelUniqueName, levelUniqueName, StringComparison.OrdinalIgnoreCase));
            // A matching level with an empty caption is treated like no match, so callers fall
            // back to their own default.
            if (!string.IsNullOrEmpty(level?.LevelCaption))
                return level.LevelCaption;

            return null;
        }

        /// <summary>
        /// Resolve the user-friendly label for a levelUniqueName using the same fallback chain
        /// as <see cref="ApplyValueFilter"/>: level caption → UName bracket extraction → full UName.
        /// </summary>
        internal static string ResolveLevelDisplayLabel(IEnumerable<FilterableLevel> levels, string levelUniqueName)
        {
            // Example: for "[Geo].[Country]" with no caption in the list, the result is "Country";
            // the last fallback only matters when the name itself is null or empty.
            return FindLevelCaption(levels, levelUniqueName)
                   ?? ExtractCaptionFromUName(levelUniqueName)
                   ?? levelUniqueName;
        }

        /// <summary>
        /// Calls <paramref name="resolveBatch"/> with the still-unresolved values until every value in
        /// <paramref name="values"/> maps to a UName, a round makes no progress, or
        /// <paramref name="maxRounds"/> is reached. The first mapping found for a value wins.
        /// </summary>
        internal static async Task<Dictionary<string, string>> ResolveByValueLooped(IReadOnlyList<string> values, Func<IReadOnlyList<string>, Task<Dictionary<string, string>>> resolveBatch, int maxRounds = 25)
        {
            // The merged map ignores case, so a resolver returning "paris" satisfies the value
            // "Paris".
            var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (values == null || values.Count == 0) return merged;
            // The loop stops when everything is resolved, when a batch comes back null or empty,
            // when a round resolves nothing new, or after maxRounds rounds.
            var remaining = values.ToList();
            int round = 0;
            while (round < maxRounds && remaining.Count > 0)
            {
                var partial = await resolveBatch(remaining);
                if (partial == null || partial.Count == 0) break;
                // Keys already merged keep their first value. Example: round 1 maps A to U1, and
                // round 2 returning A to U9 and B to U2 adds only B.
                foreach (var kv in partial) if (!merged.ContainsKey(kv.Key)) merged[kv.Key] = kv.Value;
                var nextRemaining = remaining.Where(v => !merged.ContainsKey(v)).ToList();
                // If a batch returns only keys that were already known or never asked for, the
                // remaining count does not shrink and the loop ends instead of repeating the same
                // request.
                if (nextRemaining.Count == remaining.Count) break;
                remaining = nextRemaining;
                round++;
            }
            return merged;
        }

        /// <summary>
        /// Resolves the cleaned values against one hierarchy through MetadataService, in repeated
        /// batches; being virtual, a subclass can supply lookups without calling the service.
        /// </summary>
        internal virtual Task<Dictionary<string, string>> ResolveIncludeMembersAsync(
            string engineXmlaUrl, string token, string catalog, string cube,
            string hierarchyUniqueName, IReadOnlyList<string> cleanedValues)
        {
            return ResolveByValueLooped(
                cleanedValues,
                batch => MetadataService.ResolveMembersByValueAsync(engineXmlaUrl, token, catalog, cube, hierarchyUniqueName, batch));
        }

        /// <summary>
        /// A virtual wrapper around the level fetch, so ApplyValueFilter's caption lookup can be
        /// replaced in a subclass.
        /// </summary>
        internal virtual Task<List<FilterableLevel>> FetchFilterableLevelsAsync(
            string engineXmlaUrl, string token, string catalog, string cube)
        {
            return MetadataService.GetFilterableLevelsAsync(engineXmlaUrl, token, catalog, cube);
        }

        /// <summary>Drops blank values, trims the rest and removes case-insensitive duplicates.</summary>
        internal static List<string> CleanFilterValues(IEnumerable<string> userValues)
        {
            // Example: [" a ", "A", "", "b"] gives ["a", "b"]; Distinct keeps the first spelling
            // met after trimming. A null sequence throws from LINQ.
            return userValues
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Select(v => v.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Splits the values into resolved unique names and unresolved inputs, and chooses the
        /// visible set and a status for include or exclude mode.
        /// </summary>
        internal static FilterResolution ResolveFilterMembers(IReadOnlyList<string> cleanedValues, IDictionary<string, string> memberLookup, bool isExclude)
        {
            // cleanedValues are already trimmed (distinct set), so trimmed == original here.
            var resolved = new List<string>();
            var unresolved = new List<string>();
            foreach (var v in cleanedValues)
            {
                // Lookup uses the dictionary's own comparer; the one built by ResolveByValueLooped
                // ignores case.
                if (memberLookup.TryGetValue(v, out var uName)) resolved.Add(uName);
                else unresolved.Add(v);
            }
            // Distinct collapse - VisibleItemsList is a set.
            resolved = resolved.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // When nothing resolves, the status is NoMatches with an empty visible list, whatever
            // the mode.
            if (resolved.Count == 0)
                return new FilterResolution(resolved, unresolved, new List<string>(), FilterResolutionStatus.NoMatches);
            if (isExclude)
            {
                var excludedSet = new HashSet<string>(resolved, StringComparer.OrdinalIgnoreCase);
                // In exclude mode the visible set is every unique name in the lookup minus the
                // excluded ones. Example: a to U1, b to U2, c to U3 with "a" excluded leaves U2
                // and U3.
                var visible = memberLookup.Values
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Where(u => !excludedSet.Contains(u))
                    .ToList();
                return new FilterResolution(
                    resolved,
                    unresolved,
                    visible,
                    visible.Count == 0 ? FilterResolutionStatus.AllExcluded : FilterResolutionStatus.Ok);
            }
            // In include mode the resolved unique names are themselves the visible items.
            return new FilterResolution(resolved, unresolved, resolved, FilterResolutionStatus.Ok);
        }

        /// <summary>
        /// Apply a filter on the given hierarchy level. Include mode resolves the values to member UNames
        /// and applies them through PivotField.VisibleItemsList; exclude mode is handed to the label-filter path.
        /// </summary>
        public async Task ApplyValueFilter(
            Microsoft.Office.Interop.Excel.Workbook wb,
            Microsoft.Office.Interop.Excel.PivotTable pt,
            string hierarchyUniqueName,
            IEnumerable<string> userValues,
            string sourceRangeAddress = null,
            bool isExclude = false,
            string rawValuesText = null)
        {
            // Argument checks come before any logging or prompts, so invalid calls throw without
            // touching the pivot.
            if (wb == null) throw new ArgumentNullException(nameof(wb));
            if (pt == null) throw new ArgumentNullException(nameof(pt));
            if (string.IsNullOrWhiteSpace(hierarchyUniqueName)) throw new ArgumentException("Hierarchy unique name required", nameof(hierarchyUniqueName));
            if (userValues == null) throw new ArgumentNullException(nameof(userValues));

            Logger.LogInfo($"ApplyValueFilter: entered — hierarchy={hierarchyUniqueName}, mode={(isExclude ? "exclude" : "include")} (thread={Thread.CurrentThread.ManagedThreadId}, apt={Thread.CurrentThread.GetApartmentState()})");

            // Values are cleaned once here, and the same list is used for resolution, the no-match
            // message and the saved include values.
            var cleanedValues = CleanFilterValues(userValues);

            Logger.LogInfo($"ApplyValueFilter: {cleanedValues.Count} cleaned value(s)");
            Logger.LogDebug($"ApplyValueFilter: cleaned values: [{string.Join(", ", cleanedValues)}]");

            // All-blank input shows a notice and returns before any connection or network work.
            if (cleanedValues.Count == 0)
            {
                MessageBox.Show("No values were provided to filter on.", "Filter", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            // Extract connection info (auto-reconnect if token missing).
            Logger.LogInfo("ApplyValueFilter: parsing connection parts from pivot");
            var parts = ParseConnectionParts(pt);
            string engineXmlaUrl = parts.engineXmlaUrl;
            string token = parts.token;
            string catalog = parts.catalog;
            string cube = parts.cube;
            Logger.LogInfo($"ApplyValueFilter: engineXmlaUrl={engineXmlaUrl ?? "(null)"}, catalog={catalog ?? "(null)"}, cube={cube ?? "(null)"}, hasToken={!string.IsNullOrEmpty(token)}");

            // The cache lookup needs an engine URL, so with no URL the flow skips straight to the
            // sign-in attempt.
            if (string.IsNullOrEmpty(token) && !string.IsNullOrEmpty(engineXmlaUrl))
            {
                // Fallback: the session token may be held in the Helper cache.
                Helper.TryResolveSessionToken(engineXmlaUrl, out token);
                Logger.LogInfo($"ApplyValueFilter: token resolved from cache: {!string.IsNullOrEmpty(token)}");
            }
            if (string.IsNullOrEmpty(token))
            {
                Logger.LogInfo("ApplyValueFilter: no cached token — calling EnsureWorkbookAuthenticated");
                // Signing in fills Helper's cache; the token is then read from there again,
                // because EnsureWorkbookAuthenticated does not return it.
                await EnsureWorkbookAuthenticated(wb, null);
                Logger.LogInfo($"ApplyValueFilter: auth ensured (thread={Thread.CurrentThread.ManagedThreadId}, apt={Thread.CurrentThread.GetApartmentState()})");
                if (!string.IsNullOrEmpty(engineXmlaUrl))
                {
                    Helper.TryResolveSessionToken(engineXmlaUrl, out token);
                    Logger.LogInfo($"ApplyValueFilter: token re-resolved after auth: {!string.IsNullOrEmpty(token)}");
                }
            }

            // All missing parts are gathered first, so a single exception names every absent
            // piece, such as "Catalog, Cube".
            var missing = new List<string>();
            if (string.IsNullOrEmpty(engineXmlaUrl)) missing.Add("Data Source");
            if (string.IsNullOrEmpty(token)) missing.Add("access token");
            if (string.IsNullOrEmpty(catalog)) missing.Add("Catalog");
            if (string.IsNullOrEmpty(cube)) missing.Add("Cube");

            if (missing.Count > 0)
                throw new Exception("Unable to extract connection details from the pivot table. Missing: " + string.Join(", ", missing) + ". Try clicking 'Refresh Selected' first to re-authenticate.");

            // Exclude mode is handled by the label-filter path.
            if (isExclude)
            {
                // Exclude mode leaves through the label-filter routine before any member lookup,
                // so none of the state recording below runs for it.
                ApplyExcludeFilterViaLabelFilter(wb, pt, hierarchyUniqueName, cleanedValues, sourceRangeAddress);
                return;
            }

            Logger.LogInfo($"ApplyValueFilter: fetching member lookup for {hierarchyUniqueName} (thread={Thread.CurrentThread.ManagedThreadId}, apt={Thread.CurrentThread.GetApartmentState()})");

            // Only include mode gets here, so the lookup covers just the typed values rather than
            // the whole hierarchy.
            var memberLookup = await ResolveIncludeMembersAsync(
                engineXmlaUrl, token, catalog, cube, hierarchyUniqueName, cleanedValues);

            Logger.LogInfo($"ApplyValueFilter: member lookup returned {memberLookup.Count} key(s) (thread={Thread.CurrentThread.ManagedThreadId}, apt={Thread.CurrentThread.GetApartmentState()})");
            // Decide visible-items set: Resolve collapses duplicate trimmed values (distinct) and
            // applies include/exclude semantics.
            var resolution = ResolveFilterMembers(cleanedValues, memberLookup, isExclude);
            var resolvedUniqueNames = resolution.Resolved;
            var unresolved = resolution.Unresolved;
            Logger.LogInfo($"ApplyValueFilter (include): resolved {resolvedUniqueNames.Count} UName(s)");
            Logger.LogDebug($"ApplyValueFilter (include): resolved UNames: [{string.Join(" | ", resolvedUniqueNames)}]");

            // Resolve level caption for cube-field rename from the level metadata.
            List<FilterableLevel> allLevels = null;
            try
            {
                // A failed level fetch only costs the caption: allLevels stays null, levelCaption
                // becomes null, and the display label falls back to the bracketed name.
                allLevels = await FetchFilterableLevelsAsync(engineXmlaUrl, token, catalog, cube);
            }
            catch (Exception ex)
            {
                Logger.LogDebug($"ApplyValueFilter: caption lookup: {ex.Message}");
            }
            string levelCaption = FindLevelCaption(allLevels, hierarchyUniqueName);
            string selectedLevelDisplay = ResolveLevelDisplayLabel(allLevels, hierarchyUniqueName);

            // Nothing resolved, so the pivot is left untouched and the user is told which level
            // was searched.
            if (resolution.Status == FilterResolutionStatus.NoMatches)
            {
                Logger.LogDebug($"ApplyValueFilter: no matches. User values: [{string.Join(", ", cleanedValues)}]. Lookup has {memberLookup.Count} keys.");
                MessageBox.Show(
                    $"None of the provided values matched any members in '{selectedLevelDisplay}'. The filter was not applied.",
                    "Filter", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            // With isExclude false this status cannot come from ResolveFilterMembers here, but the
            // check keeps the pivot untouched if it ever does.
            if (resolution.Status == FilterResolutionStatus.AllExcluded)
            {
                MessageBox.Show("All members in the hierarchy would be excluded. The filter was not applied.", "Filter", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            var visibleItems = resolution.VisibleItems;

            string cubeFieldName = null;
            // The current ManualUpdate value is read before the try so the finally block restores
            // it, whether it was on or off, even when applying fails.
            bool prevManualUpdate = pt.ManualUpdate;
            try
            {
                // ManualUpdate stays on while captions, other filters and visible items change,
                // and is switched back only in the finally block.
                pt.ManualUpdate = true;
                // The caption is first tried on the hierarchy form of the name; if that fails, it
                // is tried again below on the cube field name once that is known.
                bool captionApplied = TrySetCubeFieldCaption(pt, ExtractHierarchyForm(hierarchyUniqueName), levelCaption);

                // Make sure the level's cube field is available for filtering.
                EnsureCubeFieldFilterable(pt, hierarchyUniqueName);

                // A missing level field throws after ManualUpdate was set; the outer finally still
                // restores it and runs the cache-refresh steps.
                var levelField = FindLevelPivotField(pt, hierarchyUniqueName);
                if (levelField == null)
                    throw new Exception($"Could not find a PivotField for '{hierarchyUniqueName}' on the pivot table.");
                try
                {
                    Microsoft.Office.Interop.Excel.CubeField cf = null;
                    try
                    {
                        // The cube field name is needed for clearing sibling filters, for the
                        // caption retry and as part of the saved-state key; read failures leave it
                        // null and skip all three.
                        cf = levelField.CubeField;
                        cubeFieldName = cf != null ? cf.Name : null;
                    }
                    catch { cubeFieldName = null; }
                    finally { ReleaseCom(cf); }

                    if (!string.IsNullOrEmpty(cubeFieldName))
                    {
                        // Filters on other levels of the same hierarchy are cleared before the new
                        // list is applied, so only the chosen level ends up filtering.
                        ClearOtherLevelFiltersOnSameHierarchy(pt, cubeFieldName, hierarchyUniqueName);
                    }
                    if (!captionApplied && !string.IsNullOrEmpty(cubeFieldName))
                        TrySetCubeFieldCaption(pt, cubeFieldName, levelCaption);

                    Logger.LogInfo($"ApplyValueFilter: calling ApplyVisibleItemsList with {visibleItems.Count} item(s) (thread={Thread.CurrentThread.ManagedThreadId}, apt={Thread.CurrentThread.GetApartmentState()})");
                    // Writes the visible unique names to the level field; this is the step that
                    // actually changes the pivot.
                    ApplyVisibleItemsList(levelField, pt, visibleItems);
                    Logger.LogInfo($"ApplyValueFilter: ApplyVisibleItemsList returned");
                }
                finally
                {
                    // The level field is released whether applying succeeded or threw.
                    ReleaseCom(levelField);
                }
            }
            finally
            {
                // Cache refresh is disabled, ManualUpdate restored, and a re-enable scheduled, in
                // that order, so restoring ManualUpdate does not come with an immediate cache
                // refresh.
                SetCacheRefreshEnabled(pt, false);
                try { pt.ManualUpdate = prevManualUpdate; }
                catch (Exception exRestore) { Logger.LogDebug($"ApplyValueFilter: restore ManualUpdate: {exRestore.Message}"); }
                ScheduleCacheRefreshRearm(pt, 500);
            }

            // State is saved only when the cube field name was read, because the key is built from
            // workbook, pivot and cube field.
            if (!string.IsNullOrEmpty(cubeFieldName))
            {
                // The stored entries mark this cube field as include-filtered on this level and
                // drop any saved exclude values, so a later read sees one consistent mode.
                string stateKey = FilterStateStore.BuildFilterStateKey(wb, pt, cubeFieldName);
                FilterStateStore.lastFilteredLevelByCubeField[stateKey] = hierarchyUniqueName;
                FilterStateStore.lastFilterModeByCubeField[stateKey] = false;
                FilterStateStore.lastIncludeValuesByCubeField[stateKey] = cleanedValues;
                FilterStateStore.lastExcludeValuesByCubeField.TryRemove(stateKey, out _);
                // Remember the raw text; empty clears a previously stored value.
                if (!string.IsNullOrEmpty(rawValuesText))
                    FilterStateStore.lastRawTextByCubeField[stateKey] = rawValuesText;
                else
                    FilterStateStore.lastRawTextByCubeField.TryRemove(stateKey, out _);
                // Remember the field's current orientation.
                if (TryGetCubeFieldOrientation(pt, cubeFieldName, out var curOrient))
                    FilterStateStore.lastFilteredOrientation[stateKey] = curOrient;
                // A source range is stored when given and otherwise removed, so an earlier range
                // cannot stay tied to this filter.
                if (!string.IsNullOrEmpty(sourceRangeAddress))
                    FilterStateStore.lastFilterRangeByCubeField[stateKey] = sourceRangeAddress;
                else
                    FilterStateStore.lastFilterRangeByCubeField.TryRemove(stateKey, out _);
                Logger.LogDebug($"ApplyValueFilter: applied {hierarchyUniqueName} on {stateKey} (mode=include, range={sourceRangeAddress ?? "(none)"})");
                // Saving runs after every entry is updated, so the workbook gets the whole set at
                // once.
                FilterStateStore.PersistFilterState(wb);
            }

            // Inform about unresolved values
            if (unresolved.Count > 0)
            {
                // The partial-match notice comes after the filter is applied and saved, and lists
                // each input value that had no member.
                MessageBox.Show(
                    $"Filter applied for {resolvedUniqueNames.Count} value(s) in '{selectedLevelDisplay}'. The following value(s) were not found and were skipped:\n\n{string.Join(", ", unresolved)}",
                    "Filter - Partial Match",
                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }
    }
}
