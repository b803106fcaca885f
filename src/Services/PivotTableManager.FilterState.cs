/*
 * Rebuilds, copies and reads per-cube-field pivot filter state held in FilterStateStore's parallel
 * dictionaries, all keyed by one string per workbook, sheet, pivot and cube field. The recovery
 * path reads Excel's caption-does-not-equal label filters on row and column fields to recreate
 * exclude entries the store lacks. The adoption path copies entries from a same-named pivot on
 * another sheet, but only when exactly one candidate matches a filter this pivot really carries.
 * The read methods select this pivot's entries by key prefix and report them per level name,
 * resolving technical member names through MetadataService when no readable values are stored.
 * Both write paths persist the store only when they changed something.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Serilog;
using Serilog.Sinks.File;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Range = Microsoft.Office.Interop.Excel.Range;
using PivotTable = Microsoft.Office.Interop.Excel.PivotTable;
using Workbook = Microsoft.Office.Interop.Excel.Workbook;

namespace LoginToCalmeRel.Services
{
    public partial class PivotTableManager
    {
        /// <summary>
        /// True when the field's name equals either the hierarchy unique name or a non-empty
        /// hierForm, ignoring case; a null field or a name that cannot be read gives false.
        /// </summary>
        private static bool IsLevelFieldNamed(PivotField pf, string hierarchyUniqueName, string hierForm)
        {
            if (pf == null) return false;
            string name;
            // Reading Name goes through COM and can throw, so a failure counts as no match instead
            // of escaping.
            try { name = pf.Name; }
            catch (Exception ex) { Logger.LogDebug("IsLevelFieldNamed: " + ex.Message); return false; }
            if (string.Equals(name, hierarchyUniqueName, StringComparison.OrdinalIgnoreCase)) return true;
            return !string.IsNullOrEmpty(hierForm)
                && string.Equals(name, hierForm, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Pivot's Name, or a placeholder when Excel just won't give us one.</summary>
        internal static string SafePivotName(PivotTable pt)
        {
            // Name can also throw through COM, so both a null name and an exception yield the
            // Unnamed placeholder.
            try { return pt.Name ?? Unnamed; }
            catch { return Unnamed; }
        }

        /// <summary>
        /// Build <see cref="FilterStateStore"/> entries for row and column fields of a pivot that
        /// carry a caption-does-not-equal label filter in Excel but have no recorded state yet.
        /// The store is persisted when anything was recovered.
        /// </summary>
        internal void RecoverExcludeStateFromLabelFilters(Workbook wb, PivotTable pt)
        {
            if (wb == null || pt == null) return;

            // Counts entries written by both axis passes, which decides below whether the store is
            // persisted.
            int recovered = 0;
            PivotFields rows = null, cols = null;
            // Each axis is read in its own try, so a failure on rows still lets the columns be
            // scanned; a null axis contributes 0.
            try { rows = pt.RowFields; }
            catch (Exception ex) { Logger.LogDebug("RecoverExcludeState: RowFields: " + ex.Message); }
            try { cols = pt.ColumnFields; }
            catch (Exception ex) { Logger.LogDebug("RecoverExcludeState: ColumnFields: " + ex.Message); }

            try
            {
                // Page fields are not scanned, so only exclusions on rows or columns can be
                // recovered.
                recovered += RecoverExcludesFromAxis(wb, pt, rows);
                recovered += RecoverExcludesFromAxis(wb, pt, cols);
            }
            finally { ReleaseCom(rows); ReleaseCom(cols); }

            if (recovered > 0)
            {
                Logger.LogInfo(string.Format(
                    "RecoverExcludeStateFromLabelFilters: rebuilt {0} exclude(s) from Excel on '{1}' / '{2}'",
                    recovered, SafePivotName(pt), GetPivotSheetName(pt)));
                // Persisting only after a non-zero count avoids a store write when nothing
                // changed.
                FilterStateStore.PersistFilterState(wb);
            }
        }

        /// <summary>
        /// Walks one axis and writes exclude state for each field that has a cube field name, no
        /// stored level under its key, a caption-does-not-equal filter and a readable name,
        /// returning how many entries it wrote. A field that throws is logged and skipped, so one
        /// bad field does not stop the rest.
        /// </summary>
        internal int RecoverExcludesFromAxis(Workbook wb, PivotTable pt, PivotFields fields)
        {
            int recovered = 0;
            if (fields == null) return 0;
            try
            {
                int n = fields.Count;
                // PivotFields is a 1-based COM collection, hence 1 through Count inclusive.
                for (int i = 1; i <= n; i++)
                {
                    PivotField pf = null;
                    CubeField cf = null;
                    try
                    {
                        pf = fields.Item(i);
                        if (pf == null) continue;
                        cf = pf.CubeField;
                        string cfName = null;
                        try { cfName = cf != null ? cf.Name : null; } catch { }
                        if (string.IsNullOrEmpty(cfName)) continue;

                        string key = FilterStateStore.BuildFilterStateKey(wb, pt, cfName);
                        // Existing state is never overwritten; having a stored level is the test
                        // for "already recorded".
                        if (FilterStateStore.lastFilteredLevelByCubeField.ContainsKey(key)) continue;

                        // Only the first non-empty caption exclude is recovered, so a field
                        // excluding several captions comes back with one value.
                        string caption = FirstCaptionExcludeValue(pf);
                        if (string.IsNullOrEmpty(caption)) continue;

                        string levelUName = null;
                        try { levelUName = pf.Name; } catch { }
                        if (string.IsNullOrEmpty(levelUName)) continue;

                        // The four dictionaries are filled under the same key so later readers
                        // find level, mode, values and raw text together; mode true marks an
                        // exclude filter.
                        FilterStateStore.lastFilteredLevelByCubeField[key] = levelUName;
                        FilterStateStore.lastFilterModeByCubeField[key] = true;
                        FilterStateStore.lastExcludeValuesByCubeField[key] = new List<string> { caption };
                        FilterStateStore.lastRawTextByCubeField[key] = caption;
                        recovered++;
                    }
                    catch (Exception ex) { Logger.LogDebug(string.Format("RecoverExcludesFromAxis pf[{0}]: {1}", i, ex.Message)); }
                    finally { ReleaseCom(cf); ReleaseCom(pf); }
                }
            }
            catch (Exception ex) { Logger.LogDebug("RecoverExcludesFromAxis: " + ex.Message); }
            return recovered;
        }

        /// <summary>
        /// Checks whether the filter stored under a sibling's key is also present on this pivot:
        /// stored level, mode, and for excludes the first stored caption are handed to
        /// PivotCarriesFilter. A key with no stored level gives false.
        /// </summary>
        private bool CarriesSiblingFilter(PivotTable pt, string sourceKey)
        {
            string level;
            if (!FilterStateStore.lastFilteredLevelByCubeField.TryGetValue(sourceKey, out level)) return false;

            // A missing mode entry is read as include.
            bool isExclude = FilterStateStore.lastFilterModeByCubeField.TryGetValue(sourceKey, out var m) && m;
            string sourceCaption = null;
            if (isExclude && FilterStateStore.lastExcludeValuesByCubeField.TryGetValue(sourceKey, out var excl))
                sourceCaption = excl?.FirstOrDefault();

            return PivotCarriesFilter(pt, level, isExclude, sourceCaption);
        }

        /// <summary>
        /// Include filters count as present when the level's VisibleItemsList is a non-empty array;
        /// exclude filters when the level's first caption-does-not-equal value equals the expected
        /// caption, ignoring case. The found field is released on every path.
        /// </summary>
        private bool PivotCarriesFilter(PivotTable pt, string levelUName, bool isExclude, string expectedExcludeCaption)
        {
            if (pt == null || string.IsNullOrEmpty(levelUName)) return false;
            // An exclude with no caption to compare cannot be confirmed, so it is reported as
            // absent.
            if (isExclude && string.IsNullOrEmpty(expectedExcludeCaption))
                return false;

            PivotField pf = FindLevelPivotField(pt, levelUName);
            if (pf == null) return false;
            try
            {
                if (isExclude)
                    return HasCaptionExcludeFilter(pf, expectedExcludeCaption);

                // A VisibleItemsList that is not an array, or is empty, means no include filter.
                return pf.VisibleItemsList is Array arr && arr.Length > 0;
            }
            catch (Exception ex)
            {
                Logger.LogDebug("PivotCarriesFilter '" + levelUName + "': " + ex.Message);
                // A COM error while checking is treated as "filter not carried", which keeps the
                // sibling from being adopted.
                return false;
            }
            finally { ReleaseCom(pf); }
        }

        /// <summary>True when the first caption-does-not-equal filter value on this field matches the given caption.</summary>
        private static bool HasCaptionExcludeFilter(PivotField pf, string caption)
            => string.Equals(FirstCaptionExcludeValue(pf), caption, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Value of the first caption-does-not-equal label filter on <paramref name="pf"/> that has a
        /// non-empty value, or null if there isn't one. Used by the recovery path above.
        /// </summary>
        private static string FirstCaptionExcludeValue(PivotField pf)
        {
            // Returns the first caption-does-not-equal filter whose Value1 turns into a non-empty
            // string; filters of other types, null entries and filters that throw are skipped, and
            // the collection is released in the finally block.
            if (pf == null) return null;
            PivotFilters filters = null;
            try
            {
                filters = pf.PivotFilters;
                if (filters == null) return null;
                int c = filters.Count;
                for (int j = 1; j <= c; j++)
                {
                    PivotFilter f = null;
                    try
                    {
                        // PivotFilters is 1-based; a null entry is skipped.
                        f = filters[j];
                        if (f == null) continue;
                        if (f.FilterType != XlPivotFilterType.xlCaptionDoesNotEqual) continue;
                        // Value1 is an object, so it is converted with ToString; a null Value1
                        // counts as empty and the loop moves on.
                        string v = f.Value1 == null ? null : f.Value1.ToString();
                        if (!string.IsNullOrEmpty(v)) return v;
                    }
                    catch (Exception ex) { Logger.LogDebug(string.Format("FirstCaptionExcludeValue: filter[{0}]: {1}", j, ex.Message)); }
                    finally { ReleaseCom(f); }
                }
            }
            catch (Exception ex) { Logger.LogDebug("FirstCaptionExcludeValue: " + ex.Message); }
            finally { ReleaseCom(filters); }
            return null;
        }

        /// <summary>
        /// Carry over filter state from a pivot with the same name on another sheet of the same
        /// workbook, for every cube field that has no state recorded for this pivot.
        ///
        /// State is only copied when exactly one such sibling entry describes a filter that this
        /// pivot actually carries in Excel; with none or several candidates nothing is adopted.
        /// The store is persisted when anything was adopted.
        /// </summary>
        internal void AdoptFilterStateFromSameNamedPivot(Workbook wb, PivotTable pt)
        {
            if (wb == null || pt == null) return;
            // Hydration must come first, because all four store dictionaries are read below.
            FilterStateStore.EnsureFilterStateHydrated(wb);
            string keyPrefix = FilterStateStore.BuildFilterStatePrefix(wb, pt);
            // Sibling keys are recognised by this workbook head, then split into sheet, pivot name
            // and cube field by SiblingCubeField.
            string wbHead = WorkbookKey.For(wb) + "|";
            string ownSheet = GetPivotSheetName(pt);
            string ownName = SafePivotName(pt);

            var byField = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Groups every same-named sibling key by cube field, case-insensitively, iterating a
            // snapshot of the keys.
            foreach (string key in FilterStateStore.lastFilteredLevelByCubeField.Keys.ToList())
            {
                string cubeField = SiblingCubeField(key, wbHead, ownSheet, ownName);
                if (cubeField == null) continue;
                // Cube fields this pivot already has state for are skipped, so adoption never
                // replaces existing entries.
                if (FilterStateStore.lastFilteredLevelByCubeField.ContainsKey(keyPrefix + cubeField)) continue;
                if (!byField.TryGetValue(cubeField, out var siblingKeys)) byField[cubeField] = siblingKeys = new List<string>();
                siblingKeys.Add(key);
            }

            int adopted = 0;
            foreach (var field in byField)
            {
                // Keeps only siblings whose recorded filter is also present on this pivot in
                // Excel.
                var candidates = field.Value.Where(key => CarriesSiblingFilter(pt, key)).ToList();
                // Exactly one candidate is required: if this pivot and same-named pivots on two
                // other sheets all exclude the same caption on a field, the count is 2 and nothing
                // is adopted for that field.
                if (candidates.Count != 1)
                {
                    Logger.LogDebug(candidates.Count == 0
                        ? "AdoptFilterStateFromSameNamedPivot: '" + field.Key + "' is filtered elsewhere but not here, not adopting"
                        : string.Format("AdoptFilterStateFromSameNamedPivot: '{0}' matches {1} same-named pivots, cannot tell which this is a copy of, not adopting",
                            field.Key, candidates.Count));
                    continue;
                }
                // Copies the sibling's state to this pivot's own key for the same cube field.
                FilterStateStore.CopyFilterState(candidates[0], keyPrefix + field.Key);
                adopted++;
            }
            if (adopted > 0)
            {
                // Picks "entry" or "entries" from the count.
                Logger.LogInfo(string.Format("AdoptFilterStateFromSameNamedPivot: adopted {0} entr{1} for '{2}' on '{3}' (copied sheet)",
                    adopted, adopted == 1 ? "y" : "ies", ownName, ownSheet));
                FilterStateStore.PersistFilterState(wb);
            }
        }

        /// <summary>
        /// The cube field a per-field state key refers to, when the key belongs to a pivot with the
        /// same name on a different sheet of the same workbook and names a cube field.
        ///
        /// null when the key is for this very pivot (own sheet), for another workbook, or has no cube
        /// field - i.e. nothing here to adopt.
        /// </summary>
        internal static string SiblingCubeField(string key, string wbHead, string ownSheet, string ptName)
        {
            // Keys are expected as workbook head, then escaped sheet, escaped pivot name and cube
            // field separated by '|'. Example: head "Book1|", key "Book1|Sheet2|PT|[Region]", own
            // sheet "Sheet1", name "PT" gives "[Region]".
            if (string.IsNullOrEmpty(key) || !key.StartsWith(wbHead, StringComparison.OrdinalIgnoreCase)) return null;
            // Splitting into at most 3 parts leaves any further '|' inside the cube field part.
            string[] parts = key.Substring(wbHead.Length).Split(new[] { '|' }, 3);
            if (parts.Length != 3) return null;
            // Sheet and pivot name are unescaped before comparing, but the cube field is returned
            // as stored.
            if (string.Equals(FilterStateStore.UnescapeKeyPart(parts[0]), ownSheet, StringComparison.OrdinalIgnoreCase)) return null;
            if (!string.Equals(FilterStateStore.UnescapeKeyPart(parts[1]), ptName, StringComparison.OrdinalIgnoreCase)) return null;
            return string.IsNullOrEmpty(parts[2]) ? null : parts[2];
        }

        /// <summary>
        /// Returns level name to readable filter values for this pivot. Stored exclude or include
        /// values are used as they are; other fields' visible technical member names are looked up
        /// through MetadataService. Without engine, catalog, cube or a token, an empty dictionary
        /// is returned.
        /// </summary>
        public Dictionary<string, List<string>> GetActiveFilterValues(Workbook wb, PivotTable pt)
        {
            var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            if (wb == null || pt == null)
                return result;

            FilterStateStore.EnsureFilterStateHydrated(wb);
            // The connection is split into engine, token, catalog and cube, which the member
            // lookup needs.
            var (engine, token, catalog, cube) = ParseConnectionParts(pt);

            if (string.IsNullOrEmpty(engine) || string.IsNullOrEmpty(catalog) || string.IsNullOrEmpty(cube))
                return result;

            // Fall back to the session token when the connection carries none.
            if (string.IsNullOrEmpty(token))
                Helper.TryResolveSessionToken(engine, out token);

            if (string.IsNullOrEmpty(token))
                return result;

            // perField queues levels whose values still need lookup; alreadyHuman holds levels
            // whose stored values are already readable.
            var perField = new List<(string Level, List<string> TechValues)>();
            var alreadyHuman = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            var keyPrefix = FilterStateStore.BuildFilterStatePrefix(wb, pt);
            FilterStateStore.EnsureFilterStateHydrated(wb);

            var visibleValuesByCubeField = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Visible items are gathered per cube field from rows, columns and page fields into
            // one dictionary.
            CollectVisibleItemsFromAxis(pt, visibleValuesByCubeField, t => t.RowFields);
            CollectVisibleItemsFromAxis(pt, visibleValuesByCubeField, t => t.ColumnFields);
            CollectVisibleItemsFromAxis(pt, visibleValuesByCubeField, t => t.PageFields);

            foreach (var kvp in visibleValuesByCubeField)
            {
                // Fields with no collected items are skipped here; the fallback loop below can
                // still report their stored excludes.
                if (kvp.Value.Count == 0) continue;
                // Duplicates are dropped ignoring case, so each technical name is looked up once.
                var techList = kvp.Value.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                var key = keyPrefix + kvp.Key;

                bool isExclude = FilterStateStore.lastFilterModeByCubeField.TryGetValue(key, out var m) && m;
                FilterStateStore.lastFilteredLevelByCubeField.TryGetValue(key, out var storedLevel);

                // Stored exclude values win over the pivot's visible items, which show what
                // remains rather than what was removed.
                if (isExclude && !string.IsNullOrEmpty(storedLevel)
                    && FilterStateStore.lastExcludeValuesByCubeField.TryGetValue(key, out var excludeVals)
                    && excludeVals != null && excludeVals.Count > 0)
                {
                    alreadyHuman[storedLevel] = excludeVals;
                    continue;
                }

                // Stored include values are already human-readable.
                if (!isExclude && !string.IsNullOrEmpty(storedLevel)
                    && FilterStateStore.lastIncludeValuesByCubeField.TryGetValue(key, out var includeVals)
                    && includeVals != null && includeVals.Count > 0)
                {
                    alreadyHuman[storedLevel] = includeVals;
                    continue;
                }

                // Otherwise only the tech values from the pivot are known, so derive the level
                // name when needed and queue it for background caption lookup.
                if (string.IsNullOrEmpty(storedLevel))
                    storedLevel = DeriveLevelFromMemberUName(techList[0]);

                if (!string.IsNullOrEmpty(storedLevel))
                    perField.Add((storedLevel, techList));
            }

            // Fall back to the last-known exclude values for each field.
            foreach (var kvp in FilterStateStore.lastFilterModeByCubeField)
            {
                // Adds stored exclude entries for this pivot that the first loop did not reach,
                // such as cube fields with no collected visible items, without replacing a level
                // already filled.
                if (!kvp.Value) continue;
                if (!kvp.Key.StartsWith(keyPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                if (!FilterStateStore.lastFilteredLevelByCubeField.TryGetValue(kvp.Key, out var level)) continue;
                if (string.IsNullOrEmpty(level)) continue;
                if (alreadyHuman.ContainsKey(level)) continue;
                if (!FilterStateStore.lastExcludeValuesByCubeField.TryGetValue(kvp.Key, out var vals)) continue;
                if (vals == null || vals.Count == 0) continue;
                alreadyHuman[level] = vals;
            }

            // With nothing to look up, the stored values are returned directly and no background
            // task is started.
            if (perField.Count == 0)
            {
                foreach (var kv in alreadyHuman)
                    result[kv.Key] = kv.Value;
                return result;
            }

            try
            {
                // The lookups run inside Task.Run so their awaits resume on thread-pool threads
                // while GetResult blocks the calling thread until every field is done.
                var human = Task.Run(async () =>
                {
                    var inner = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                    foreach (var entry in perField)
                    {
                        try
                        {
                            var mapping = await MetadataService.ResolveMembersByUNameAsync(
                                engine, token, catalog, cube, entry.TechValues).ConfigureAwait(false);
                            var mapped = new List<string>();
                            foreach (var tech in entry.TechValues)
                                mapped.Add(mapping.TryGetValue(tech, out var h) ? h : tech);
                            inner[entry.Level] = mapped;
                        }
                        catch (Exception ex)
                        {
                            // A failed lookup drops only that field's level from the result; the
                            // other fields continue.
                            Logger.LogDebug("GetActiveFilterValues async map for " + entry.Level + ": " + ex.Message);
                        }
                    }
                    return inner;
                }).GetAwaiter().GetResult();

                // Stored readable values override looked-up values for the same level.
                foreach (var kv in alreadyHuman)
                    human[kv.Key] = kv.Value;
                return human;
            }
            catch (Exception ex)
            {
                // If the background task fails, the result falls back to the stored values alone.
                Logger.LogException("GetActiveFilterValues (background lookup)", ex);
                // Fall back to the stored values only.
                foreach (var kv in alreadyHuman)
                    result[kv.Key] = kv.Value;
                return result;
            }
        }

        /// <summary>
        /// Maps each level holding an exclude filter in this pivot's stored state to true; include
        /// filters and entries without a level are left out. Cube fields sharing a level collapse
        /// to one key.
        /// </summary>
        public Dictionary<string, bool> GetActiveFilterModes(Workbook wb, PivotTable pt)
        {
            var modes = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            if (wb == null || pt == null) return modes;

            FilterStateStore.EnsureFilterStateHydrated(wb);
            string keyPrefix = FilterStateStore.BuildFilterStatePrefix(wb, pt);
            foreach (var kvp in FilterStateStore.lastFilterModeByCubeField)
            {
                if (!kvp.Value) continue;
                if (!kvp.Key.StartsWith(keyPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                if (!FilterStateStore.lastFilteredLevelByCubeField.TryGetValue(kvp.Key, out var level)) continue;
                if (string.IsNullOrEmpty(level)) continue;
                modes[level] = true;
            }
            return modes;
        }

        /// <summary>
        /// Collects the Name of every row and column field, ignoring case; page fields are not
        /// included.
        /// </summary>
        public HashSet<string> GetLevelUNamesOnRowsOrColumns(PivotTable pt)
        {
            var levels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (pt == null) return levels;
            CollectAxisLevelNames(levels, () => pt.RowFields);
            CollectAxisLevelNames(levels, () => pt.ColumnFields);
            return levels;
        }

        /// <summary>
        /// The selector runs before the try block, so an exception while reading the axis reaches
        /// the caller; errors on single fields are logged and skipped, and the collection is
        /// released afterwards.
        /// </summary>
        private static void CollectAxisLevelNames(HashSet<string> into, Func<PivotFields> axisSelector)
        {
            PivotFields fields = axisSelector();
            if (fields == null) return;
            try
            {
                int n = fields.Count;
                for (int i = 1; i <= n; i++)
                {
                    PivotField pf = null;
                    try
                    {
                        pf = fields.Item(i);
                        string name = pf != null ? pf.Name : null;
                        if (!string.IsNullOrEmpty(name)) into.Add(name);
                    }
                    catch (Exception ex) { Logger.LogDebug(string.Format("CollectAxisLevelNames pf[{0}]: {1}", i, ex.Message)); }
                    finally { if (pf != null) Utils.ComRelease.Release(pf); }
                }
            }
            catch (Exception ex) { Logger.LogDebug("CollectAxisLevelNames: " + ex.Message); }
            finally { Utils.ComRelease.Release(fields); }
        }

        /// <summary>
        /// Returns the set of level UNames that carry an Exclude filter in this pivot's stored
        /// state and whose level is NOT on the pivot's rows or columns. These are the "silent"
        /// exclusions: the pivot omits members, but nothing on the pivot shows which level holds them.
        /// </summary>
        public HashSet<string> GetIgnoredExcludeLevels(Workbook wb, PivotTable pt)
        {
            // Null input gives an empty set rather than an exception.
            if (wb == null || pt == null) return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            return ComputeIgnoredExcludeLevels(GetActiveFilterModes(wb, pt).Keys,
                                               GetLevelUNamesOnRowsOrColumns(pt));
        }

        /// <summary>
        /// Set difference, ignoring case: active {A, B} with {B} on the axes gives {A}. A null axis
        /// list counts as empty; null or empty levels are never added.
        /// </summary>
        internal static HashSet<string> ComputeIgnoredExcludeLevels(IEnumerable<string> activeFilterLevels,
                                                                    IEnumerable<string> levelsOnRowsOrColumns)
        {
            var ignored = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (activeFilterLevels == null) return ignored;
            var onAxis = new HashSet<string>(levelsOnRowsOrColumns ?? Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);
            foreach (var level in activeFilterLevels)
                if (!string.IsNullOrEmpty(level) && !onAxis.Contains(level)) ignored.Add(level);
            return ignored;
        }

        /// <summary>
        /// Stored raw filter text per level for this pivot, taken from the filter state store.
        /// </summary>
        public Dictionary<string, string> GetActiveFilterRawTexts(Workbook wb, PivotTable pt)
        {
            // Hydrates the store first, then keeps only this pivot's raw texts, keyed by their
            // stored level.
            if (wb == null || pt == null) return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            FilterStateStore.EnsureFilterStateHydrated(wb);
            return MapRawTextsToLevels(
                FilterStateStore.lastRawTextByCubeField,
                FilterStateStore.BuildFilterStatePrefix(wb, pt),
                FilterStateStore.lastFilteredLevelByCubeField);
        }

        /// <summary>
        /// Entries with empty text, a key outside the prefix or no stored level are skipped; when
        /// two cube fields map to the same level, the one enumerated last wins.
        /// </summary>
        internal static Dictionary<string, string> MapRawTextsToLevels(
            IEnumerable<KeyValuePair<string, string>> rawTextByCubeField,
            string keyPrefix,
            IReadOnlyDictionary<string, string> levelByCubeField)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (rawTextByCubeField == null || string.IsNullOrEmpty(keyPrefix)) return result;
            foreach (var kvp in rawTextByCubeField)
            {
                if (string.IsNullOrEmpty(kvp.Value)) continue;
                if (!kvp.Key.StartsWith(keyPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                if (levelByCubeField == null) continue;
                if (!levelByCubeField.TryGetValue(kvp.Key, out var lvl) || string.IsNullOrEmpty(lvl)) continue;
                result[lvl] = kvp.Value;
            }
            return result;
        }
    }
}
