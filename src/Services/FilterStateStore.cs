/*
 * Caches the last filter applied to each CalmeRel pivot cube field in process-wide concurrent
 * maps, and round-trips that state through an XML CustomXmlPart on the workbook. Every map uses
 * the same key: the workbook key, escaped sheet name, escaped pivot name and cube field joined
 * with '|', compared case-insensitively, so a workbook's or a pivot's state can be found or
 * dropped by prefix. EnsureFilterStateHydrated reads the part once per workbook, parses it with
 * ParseFilterStateXml and seeds the maps through SeedFilterStateCaches. PersistFilterState goes
 * the other way: it gathers entries with PersistedEntries, serialises them with
 * BuildFilterStateXml and replaces the part through WriteFilterStatePart. ForgetWorkbook clears
 * both the maps and the hydration marker, so a reopened workbook is read again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace LoginToCalmeRel.Services
{
    /// <summary>
    /// Process-lifetime cache of per-cube-field filter state for CalmeRel pivot tables.
    /// Also persisted on save in a CustomXmlPart on the workbook
    /// (urn:calmerel-excel:filter-state:v1) and rehydrated on next load.
    /// </summary>
    internal static class FilterStateStore
    {
        /// <summary>
        /// Flat form of one pivot hierarchy's filter, passed between the XML codec and the session
        /// maps. ExcludeValues matters only when IsExclude is true, and IncludeValues only when it
        /// is false.
        /// </summary>
        internal sealed class FilterStateEntry
        {
            public string PivotName { get; set; }
            public string CubeField { get; set; }
            public string SheetName { get; set; }   // null for legacy entries that predate per-sheet keys
            public string LastLevel { get; set; }
            public string RangeAddress { get; set; }
            public bool IsExclude { get; set; }
            public List<string> ExcludeValues { get; set; }
            public List<string> IncludeValues { get; set; }
            public string RawText { get; set; }
        }

        /// <summary>
        /// A key counts as persistable only when it appears in this map or in
        /// lastFilteredLevelByCubeField, because PersistedEntries draws its keys from those two
        /// maps. The mode, value and raw-text maps only add detail to such a key. OrdinalIgnoreCase
        /// makes keys that differ only in letter case share one entry.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> lastFilterRangeByCubeField
            = new System.Collections.Concurrent.ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> lastFilteredLevelByCubeField
            = new System.Collections.Concurrent.ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> lastFilterModeByCubeField
            = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<string, List<string>> lastExcludeValuesByCubeField
            = new System.Collections.Concurrent.ConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<string, List<string>> lastIncludeValuesByCubeField
            = new System.Collections.Concurrent.ConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> lastRawTextByCubeField
            = new System.Collections.Concurrent.ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Orientation is kept only in memory. FilterStateEntry has no field for it, so it is
        /// neither written to nor read from the XML part, and CopyFilterState leaves it untouched.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Excel.XlPivotFieldOrientation> lastFilteredOrientation
            = new System.Collections.Concurrent.ConcurrentDictionary<string, Excel.XlPivotFieldOrientation>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Workbooks that have already had their persisted filter state XML
        /// rehydrated into the caches this process.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> hydratedFilterStateWorkbooks
            = new System.Collections.Concurrent.ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// BuildFilterStateXml puts the root element in this namespace, and FindFilterStatePart
        /// picks a part by comparing its NamespaceURI to this string ordinally. Changing the string
        /// would therefore stop parts already saved in workbooks from being found.
        /// </summary>
        internal const string FilterStateXmlNamespace = "urn:calmerel-excel:filter-state:v1";

        // Per-level filter value element inside a <hierarchy> block.
        private const string ValueName = "value";

        /// <summary>
        /// Removes every cached filter-state entry belonging to a workbook.
        /// Called when the workbook closes so its keys cannot leak into (and
        /// mis-seed) a different workbook opened later.
        /// </summary>
        internal static void ForgetWorkbook(string workbookKey)
        {
            // The trailing '|' makes the match cover whole key segments. Forgetting 'Book1.xlsx'
            // removes 'Book1.xlsx|Data|P|F' but not the keys of a workbook keyed 'Book1.xlsx2'.
            string prefix = workbookKey + "|";

            RemoveKeysStartingWith(lastFilterRangeByCubeField, prefix);
            RemoveKeysStartingWith(lastFilteredLevelByCubeField, prefix);
            RemoveKeysStartingWith(lastFilterModeByCubeField, prefix);
            RemoveKeysStartingWith(lastExcludeValuesByCubeField, prefix);
            RemoveKeysStartingWith(lastIncludeValuesByCubeField, prefix);
            RemoveKeysStartingWith(lastRawTextByCubeField, prefix);
            RemoveKeysStartingWith(lastFilteredOrientation, prefix);

            byte unused;
            // Removing the marker lets EnsureFilterStateHydrated read this workbook's part again
            // if the workbook is reopened.
            hydratedFilterStateWorkbooks.TryRemove(workbookKey, out unused);
        }

        private static void RemoveKeysStartingWith<T>(
            System.Collections.Concurrent.ConcurrentDictionary<string, T> cache, string prefix)
        {
            // Matching keys are snapshotted with ToList before any removal, and the prefix test
            // ignores case, like the dictionaries' own comparer.
            foreach (var key in cache.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                T discarded;
                cache.TryRemove(key, out discarded);
            }
        }

        /// <summary>Drops every cached fact for a single per-sheet cube-field key.</summary>
        internal static void ForgetFieldState(string key)
        {
            // Clears all seven maps for this exact key. The hydration marker stays, so the removed
            // state is not reloaded from the part during this process. A key that is absent is a
            // no-op, because TryRemove just returns false.
            string s;
            lastFilteredLevelByCubeField.TryRemove(key, out s);
            lastFilterRangeByCubeField.TryRemove(key, out s);
            bool b;
            lastFilterModeByCubeField.TryRemove(key, out b);
            List<string> values;
            lastExcludeValuesByCubeField.TryRemove(key, out values);
            lastIncludeValuesByCubeField.TryRemove(key, out values);
            lastRawTextByCubeField.TryRemove(key, out s);
            Excel.XlPivotFieldOrientation o;
            lastFilteredOrientation.TryRemove(key, out o);
        }

        /// <summary>
        /// Escapes the '|' separator inside a key part so the unescaped '|'
        /// tokens in a <c>SheetName|PivotName|CubeField</c> key remain
        /// unambiguous even when the pivot or sheet name contains a pipe.
        /// Round-trips with <see cref="UnescapeKeyPart"/>.
        /// </summary>
        internal static string EscapeKeyPart(string part)
        {
            // Null and empty both become an empty segment, so a key built without a sheet name
            // still has four segments, e.g. 'wb||Pivot|Field'.
            if (string.IsNullOrEmpty(part)) return string.Empty;
            // Escape the escape char first so we can decode unambiguously.
            return part.Replace("%", "%25").Replace("|", "%7C");
        }

        /// <summary>Inverse of <see cref="EscapeKeyPart"/>.</summary>
        internal static string UnescapeKeyPart(string part)
        {
            if (string.IsNullOrEmpty(part)) return string.Empty;
            // Decoding runs in the reverse order of encoding. 'A%|B' encodes to 'A%25%7CB', and
            // replacing '%7C' before '%25' restores 'A%|B'.
            return part.Replace("%7C", "|").Replace("%25", "%");
        }

        /// <summary>
        /// Only the sheet and pivot names are escaped; the workbook key and cube field go in as
        /// they are. PersistedEntry splits with a limit of three, so any extra pipes stay inside
        /// the cube field. Example: wbKey 'r.xlsx', sheet 'Data', pivot 'P|1' and field
        /// '[Date].[Year]' give 'r.xlsx|Data|P%7C1|[Date].[Year]'.
        /// </summary>
        internal static string ComposeFilterStateKey(string wbKey, string sheetName, string pivotName, string cubeFieldName) =>
            wbKey + "|" + EscapeKeyPart(sheetName) + "|" + EscapeKeyPart(pivotName) + "|" + cubeFieldName;

        /// <summary>
        /// Key fragment shared by every cube field of a pivot on a particular
        /// sheet — used for bulk removal when the pivot is deleted or rebuilt
        /// from scratch. The pivot name segment is escaped so a '|' inside it
        /// does not change the segment count and make the prefix miss.
        /// </summary>
        internal static string BuildFilterStatePrefix(Excel.Workbook wb, Excel.PivotTable pt)
        {
            string ptName;
            // Reading Name from the COM object can throw. The '(unnamed)' fallback still yields a
            // usable prefix instead of failing the caller.
            try { ptName = pt.Name ?? "(unnamed)"; } catch { ptName = "(unnamed)"; }
            return BuildFilterStatePrefix(wb, pt, ptName);
        }

        /// <summary>Same as the single-arg overload but with a caller-supplied pivot name. Use when the PivotTable COM object has been closed and we only cached the name.</summary>
        internal static string BuildFilterStatePrefix(Excel.Workbook wb, Excel.PivotTable pt, string ptName) =>
            ComposeFilterStateKey(WorkbookKey.For(wb), PivotTableManager.GetPivotSheetName(pt), ptName, string.Empty);

        /// <summary>
        /// The prefix ends in '|' because it is built with an empty cube field. Appending the field
        /// name therefore gives the same string that ComposeFilterStateKey builds, so keys made
        /// here line up with keys seeded from the part.
        /// </summary>
        internal static string BuildFilterStateKey(Excel.Workbook wb, Excel.PivotTable pt, string cubeFieldName) =>
            BuildFilterStatePrefix(wb, pt) + cubeFieldName;

        /// <summary>
        /// Seeds the session caches from the workbook's persisted CustomXmlPart
        /// the first time a workbook is touched this process. A no-op on every
        /// later call, and when no part / no entries exist.
        /// </summary>
        internal static void EnsureFilterStateHydrated(Excel.Workbook wb)
        {
            string key = WorkbookKey.For(wb);
            // TryAdd claims the workbook before anything is read, so only one caller per workbook
            // key gets past this line. A missing part, unreadable text or bad XML is not retried
            // until ForgetWorkbook removes the marker.
            if (!hydratedFilterStateWorkbooks.TryAdd(key, 0)) return;

            Microsoft.Office.Core.CustomXMLPart part = null;
            try
            {
                part = FindFilterStatePart(wb);
                if (part == null)
                {
                    Logger.LogInfo($"EnsureFilterStateHydrated: no CustomXmlPart with namespace '{FilterStateXmlNamespace}' on workbook '{key}'");
                    return;
                }
                string xml = null;
                // If the read fails, xml stays null and the empty check below ends the method.
                try { xml = part.XML; } catch { /* part unreadable */ }
                Logger.LogInfo($"EnsureFilterStateHydrated: found part on '{key}', {xml?.Length ?? 0} chars");
                Logger.LogDebug($"  part xml: {xml}");
                if (string.IsNullOrEmpty(xml)) return;

                // Parse first so a corrupt part can never reach
                // SeedFilterStateCaches in a torn state.
                List<FilterStateEntry> entries;
                try
                {
                    entries = ParseFilterStateXml(xml);
                }
                catch (Exception parseEx)
                {
                    Logger.LogException("EnsureFilterStateHydrated: invalid XML", parseEx);
                    return;
                }

                // The resolver lets an entry stored without a sheet be placed on every sheet that
                // currently hosts a pivot of that name.
                int loaded = SeedFilterStateCaches(key, entries,
                    pivotName => PivotTableManager.SheetsHostingPivot(wb, pivotName));
                Logger.LogDebug($"EnsureFilterStateHydrated: loaded {loaded} entries for workbook '{key}'");
            }
            catch (Exception ex)
            {
                Logger.LogException("EnsureFilterStateHydrated", ex);
            }
            finally
            {
                // FindFilterStatePart hands the matching COM object to its caller unreleased, so
                // it is released here on every path, including the early returns.
                PivotTableManager.ReleaseCom(part);
            }
        }

        /// <summary>
        /// Seeds the session caches from parsed persisted state. <paramref name="hostingSheets"/>
        /// resolves a pivot name to the sheets hosting a pivot of that name
        /// (used for legacy, sheet-less entries written before keys were sheet-scoped).
        /// Returns the number of cache keys seeded.
        /// </summary>
        internal static int SeedFilterStateCaches(string wbKey, IEnumerable<FilterStateEntry> entries,
            Func<string, List<string>> hostingSheets)
        {
            int loaded = 0;
            // A null sequence seeds nothing and reports 0.
            if (entries == null) return loaded;

            // Memoised per call — the part can repeat a legacy pivot name
            // many times, and each lookup walks the workbook.
            var hostCache = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in entries)
            {
                // An entry without a pivot name or cube field cannot form a key, so it is skipped.
                if (e == null || string.IsNullOrEmpty(e.PivotName) || string.IsNullOrEmpty(e.CubeField))
                    continue;

                IEnumerable<string> sheets;
                // Target sheets are chosen in three ways. A named sheet is used directly. A
                // sheet-less entry with no resolver is dropped. Otherwise the entry fans out to
                // every hosting sheet, and a resolver that returns null or an empty list seeds
                // nothing.
                if (e.SheetName != null)
                    sheets = new[] { e.SheetName };
                else if (hostingSheets == null)
                    continue;
                else
                {
                    List<string> hosts;
                    if (!hostCache.TryGetValue(e.PivotName, out hosts))
                    {
                        hosts = hostingSheets(e.PivotName) ?? new List<string>();
                        hostCache[e.PivotName] = hosts;
                    }
                    sheets = hosts;
                }

                foreach (var sheet in sheets)
                {
                    var key = ComposeFilterStateKey(wbKey, sheet, e.PivotName, e.CubeField);
                    // Empty strings are not written, so a value already cached under the key stays
                    // in place rather than being blanked.
                    if (!string.IsNullOrEmpty(e.LastLevel)) lastFilteredLevelByCubeField[key] = e.LastLevel;
                    if (!string.IsNullOrEmpty(e.RangeAddress)) lastFilterRangeByCubeField[key] = e.RangeAddress;
                    // Include mode is shown by the absence of a mode entry, so only exclude mode
                    // writes lastFilterModeByCubeField. The value lists are stored by reference,
                    // so several sheet keys from one legacy entry share the same List.
                    if (e.IsExclude)
                    {
                        lastFilterModeByCubeField[key] = true;
                        if (e.ExcludeValues != null && e.ExcludeValues.Count > 0)
                            lastExcludeValuesByCubeField[key] = e.ExcludeValues;
                    }
                    else if (e.IncludeValues != null && e.IncludeValues.Count > 0)
                    {
                        lastIncludeValuesByCubeField[key] = e.IncludeValues;
                    }
                    if (!string.IsNullOrEmpty(e.RawText)) lastRawTextByCubeField[key] = e.RawText;
                    // The count covers only keys that PersistedEntries can later write back. A key
                    // seeded with just mode, values or raw text is cached but not counted.
                    // Example: a legacy pivot hosted on two sheets, with a level set, adds 2.
                    if (!string.IsNullOrEmpty(e.LastLevel) || !string.IsNullOrEmpty(e.RangeAddress)) loaded++;
                }
            }
            return loaded;
        }

        /// <summary>
        /// The workbook's persisted filter state (<see cref="PersistFilterState"/> would
        /// write exactly these entries).
        /// </summary>
        internal static List<FilterStateEntry> PersistedEntries(string wbKey)
        {
            string keyPrefix = wbKey + "|";
            // Only keys holding a level or a range can become entries. The set uses the maps'
            // case-insensitive comparer, so a key found in both maps appears once.
            var filterKeys = new HashSet<string>(lastFilteredLevelByCubeField.Keys, StringComparer.OrdinalIgnoreCase);
            filterKeys.UnionWith(lastFilterRangeByCubeField.Keys);
            return filterKeys
                .Where(key => key.StartsWith(keyPrefix, StringComparison.OrdinalIgnoreCase))
                .Select(key => PersistedEntry(key, key.Substring(keyPrefix.Length)))
                .Where(entry => entry != null)
                .ToList();
        }

        // sheetPivotField is "SheetName|PivotName|CubeField"
        private static FilterStateEntry PersistedEntry(string key, string sheetPivotField)
        {
            // The text after the workbook prefix is split into at most three pieces:
            // 'Data|P%7C1|[Date].[Year]' gives 'Data', 'P%7C1' and '[Date].[Year]'. A key with
            // fewer than three pieces yields null and is dropped from the result.
            var parts = sheetPivotField.Split(new[] { '|' }, 3);
            if (parts.Length != 3) return null;

            lastFilteredLevelByCubeField.TryGetValue(key, out string lastLevel);
            lastFilterRangeByCubeField.TryGetValue(key, out string rangeAddress);
            // A key whose level and range are both empty produces no entry. This is the same rule
            // BuildFilterStateXml applies.
            if (string.IsNullOrEmpty(lastLevel) && string.IsNullOrEmpty(rangeAddress)) return null;

            // A missing mode means include. Only the value list for the active mode is read, so a
            // list left over from the other mode is not persisted.
            bool isExclude = lastFilterModeByCubeField.TryGetValue(key, out bool exc) && exc;
            List<string> excludeValues = null;
            List<string> includeValues = null;
            if (isExclude) lastExcludeValuesByCubeField.TryGetValue(key, out excludeValues);
            else lastIncludeValuesByCubeField.TryGetValue(key, out includeValues);
            lastRawTextByCubeField.TryGetValue(key, out string rawText);
            return new FilterStateEntry
            {
                SheetName = UnescapeKeyPart(parts[0]),
                PivotName = UnescapeKeyPart(parts[1]),
                CubeField = parts[2],
                LastLevel = lastLevel,
                RangeAddress = rangeAddress,
                IsExclude = isExclude,
                ExcludeValues = excludeValues,
                IncludeValues = includeValues,
                RawText = rawText
            };
        }

        /// <summary>
        /// Serialises the filter state for a workbook's CalmeRel pivot tables into a
        /// CustomXmlPart on the workbook.
        /// </summary>
        internal static void PersistFilterState(Excel.Workbook wb)
        {
            string wbKey = WorkbookKey.For(wb);
            try
            {
                // An empty entry list still yields a root element. The part is then replaced with
                // an empty one rather than left holding older state.
                string xml = BuildFilterStateXml(PersistedEntries(wbKey));

                WriteFilterStatePart(wb, xml);

                Logger.LogInfo($"PersistFilterState: wrote {xml.Length} chars to CustomXmlPart for '{wbKey}'");
                Logger.LogDebug($"  persisted xml: {xml}");

                // Mark the workbook dirty so the in-flight save (or the next
                // one) actually writes the new part.
                try { wb.Saved = false; } catch (Exception dirtyEx)
                {
                    // A failure to mark the workbook dirty is only logged; the part has already
                    // been replaced at this point.
                    Logger.LogDebug($"PersistFilterState: could not flip Saved=false: {dirtyEx.Message}");
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("PersistFilterState", ex);
            }
        }

        // ---- XML codec ------------------------------------------------------

        internal static List<FilterStateEntry> ParseFilterStateXml(string xml)
        {
            var entries = new List<FilterStateEntry>();
            // Null or empty input returns an empty list without parsing.
            if (string.IsNullOrEmpty(xml)) return entries;

            XNamespace ns = FilterStateXmlNamespace;
            // XDocument.Parse throws on malformed XML. EnsureFilterStateHydrated catches that
            // exception and seeds nothing.
            XDocument doc = XDocument.Parse(xml);
            // Only elements in the filter-state namespace are matched, so pivot or hierarchy
            // elements without it are ignored. Descendants finds pivot elements at any depth under
            // the root.
            foreach (var pivotEl in doc.Descendants(ns + "pivot"))
            {
                string pivotName = pivotEl.Attribute("name")?.Value;
                if (string.IsNullOrEmpty(pivotName)) continue;
                // An empty sheet attribute is treated as missing. The entry then becomes
                // sheet-less, and SeedFilterStateCaches places it through its hosting-sheet
                // lookup.
                string sheetName = pivotEl.Attribute("sheet")?.Value;

                foreach (var hierarchyEl in pivotEl.Elements(ns + "hierarchy"))
                {
                    string cubeField = hierarchyEl.Attribute("cubeField")?.Value;
                    if (string.IsNullOrEmpty(cubeField)) continue;

                    // Any mode value other than 'exclude' (compared case-insensitively), including
                    // no mode attribute, means include.
                    bool isExclude = string.Equals(hierarchyEl.Attribute("mode")?.Value, "exclude", StringComparison.OrdinalIgnoreCase);
                    // Empty value elements are dropped. In exclude mode the list is kept even when
                    // it is empty, while in include mode an empty list becomes null.
                    var values = hierarchyEl.Elements(ns + ValueName)
                        .Select(v => v.Value)
                        .Where(v => !string.IsNullOrEmpty(v))
                        .ToList();
                    string raw = hierarchyEl.Element(ns + "rawText")?.Value;

                    entries.Add(new FilterStateEntry
                    {
                        PivotName = pivotName,
                        SheetName = string.IsNullOrEmpty(sheetName) ? null : sheetName,
                        CubeField = cubeField,
                        LastLevel = hierarchyEl.Attribute("lastLevel")?.Value,
                        RangeAddress = hierarchyEl.Attribute("rangeAddress")?.Value,
                        IsExclude = isExclude,
                        ExcludeValues = isExclude ? values : null,
                        IncludeValues = (!isExclude && values.Count > 0) ? values : null,
                        RawText = string.IsNullOrEmpty(raw) ? null : raw
                    });
                }
            }
            return entries;
        }

        internal static string BuildFilterStateXml(IEnumerable<FilterStateEntry> entries)
        {
            XNamespace ns = FilterStateXmlNamespace;
            var root = new XElement(ns + "filterState");
            // Hierarchies are grouped under one pivot element per escaped sheet|pivot pair,
            // compared ordinally, and pivot elements appear in the order they are first seen. A
            // sheet-less entry groups under '|Pivot' and gets no sheet attribute.
            var pivotElements = new Dictionary<string, XElement>(StringComparer.Ordinal);

            foreach (var e in entries ?? Enumerable.Empty<FilterStateEntry>())
            {
                if (e == null || string.IsNullOrEmpty(e.PivotName) || string.IsNullOrEmpty(e.CubeField))
                    continue;
                // An entry with neither a level nor a range is not written, even when it carries
                // values, which matches PersistedEntry.
                if (string.IsNullOrEmpty(e.LastLevel) && string.IsNullOrEmpty(e.RangeAddress))
                    continue;

                string pivotKey = EscapeKeyPart(e.SheetName) + "|" + EscapeKeyPart(e.PivotName);
                if (!pivotElements.TryGetValue(pivotKey, out XElement pivotEl))
                {
                    pivotEl = new XElement(ns + "pivot", new XAttribute("name", e.PivotName));
                    if (!string.IsNullOrEmpty(e.SheetName))
                        pivotEl.Add(new XAttribute("sheet", e.SheetName));
                    pivotElements[pivotKey] = pivotEl;
                    root.Add(pivotEl);
                }

                var hierarchyEl = new XElement(ns + "hierarchy", new XAttribute("cubeField", e.CubeField));
                if (!string.IsNullOrEmpty(e.LastLevel))
                    hierarchyEl.Add(new XAttribute("lastLevel", e.LastLevel));
                if (!string.IsNullOrEmpty(e.RangeAddress))
                    hierarchyEl.Add(new XAttribute("rangeAddress", e.RangeAddress));
                // Only ExcludeValues is written in exclude mode, and only IncludeValues otherwise.
                // ParseFilterStateXml tells the two lists apart solely by the mode attribute.
                if (e.IsExclude)
                {
                    hierarchyEl.Add(new XAttribute("mode", "exclude"));
                    if (e.ExcludeValues != null)
                    {
                        foreach (string v in e.ExcludeValues)
                            hierarchyEl.Add(new XElement(ns + ValueName, v));
                    }
                }
                else if (e.IncludeValues != null)
                {
                    foreach (string v in e.IncludeValues)
                        hierarchyEl.Add(new XElement(ns + ValueName, v));
                }
                // raw filter text
                if (!string.IsNullOrEmpty(e.RawText))
                    hierarchyEl.Add(new XElement(ns + "rawText", e.RawText));
                pivotEl.Add(hierarchyEl);
            }

            var doc = new XDocument(root);
            // DisableFormatting writes the document on one line without indentation. The root's
            // namespace is what FindFilterStatePart later compares against the part's
            // NamespaceURI.
            return doc.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
        }

        // ---- CustomXmlPart I/O -----------------------------------------------

        internal static Microsoft.Office.Core.CustomXMLPart FindFilterStatePart(Excel.Workbook wb)
        {
            Microsoft.Office.Core.CustomXMLParts parts = null;
            Microsoft.Office.Core.CustomXMLPart found = null;
            try
            {
                parts = wb.CustomXMLParts;
                if (parts == null) return null;
                int total = 0;
                // Every part is walked so that each one's namespace is logged. Only the first part
                // whose NamespaceURI equals the filter-state namespace is kept; later matches are
                // released like any other part.
                foreach (Microsoft.Office.Core.CustomXMLPart p in parts)
                {
                    total++;
                    bool keep = false;
                    try
                    {
                        string ns = p.NamespaceURI ?? "(null)";
                        bool builtIn = false;
                        try { builtIn = p.BuiltIn; } catch { }
                        Logger.LogDebug($"  CustomXMLParts[{total}]: ns='{ns}' builtIn={builtIn}");
                        if (found == null &&
                            string.Equals(p.NamespaceURI, FilterStateXmlNamespace, StringComparison.Ordinal))
                        {
                            found = p;
                            keep = true;
                        }
                    }
                    catch (Exception inner)
                    {
                        Logger.LogDebug($"  CustomXMLParts[{total}]: read failed: {inner.Message}");
                    }
                    // Non-matching parts are released at once. The kept part is returned
                    // unreleased, and the caller must release it.
                    if (!keep) PivotTableManager.ReleaseCom(p);
                }
                return found;
            }
            catch (Exception ex)
            {
                Logger.LogDebug($"FindFilterStatePart: {ex.Message}");
            }
            finally
            {
                // The collection object is released whether or not a match was found.
                PivotTableManager.ReleaseCom(parts);
            }
            return found;
        }

        internal static void WriteFilterStatePart(Excel.Workbook wb, string xml)
        {
            Microsoft.Office.Core.CustomXMLPart existing = null;
            try
            {
                // Only the first matching part is deleted. If the delete fails, the failure is
                // logged and the new part is still added below.
                existing = FindFilterStatePart(wb);
                if (existing != null)
                {
                    try { existing.Delete(); Logger.LogDebug("WriteFilterStatePart: deleted existing part"); }
                    catch (Exception delEx) { Logger.LogDebug($"WriteFilterStatePart: delete existing failed: {delEx.Message}"); }
                }
            }
            finally
            {
                PivotTableManager.ReleaseCom(existing);
            }

            Microsoft.Office.Core.CustomXMLParts parts = null;
            Microsoft.Office.Core.CustomXMLPart added = null;
            try
            {
                parts = wb.CustomXMLParts;
                // Exceptions from fetching the collection or adding the part are logged here and
                // are not passed on to PersistFilterState.
                added = parts.Add(xml);
                Logger.LogInfo($"WriteFilterStatePart: added new part, namespace='{added?.NamespaceURI ?? "(null)"}'");
            }
            catch (Exception addEx)
            {
                Logger.LogException("WriteFilterStatePart", addEx);
            }
            finally
            {
                PivotTableManager.ReleaseCom(added);
                PivotTableManager.ReleaseCom(parts);
            }
        }

        /// <summary>
        /// Copy every filter-state map entry from one key to another, e.g. when a
        /// pivot is renamed and its recorded state must follow the new key.
        /// Existing values under the destination key are overwritten.
        /// </summary>
        internal static void CopyFilterState(string fromKey, string toKey)
        {
            // A value is copied only from maps that hold fromKey; a map without it leaves whatever
            // toKey already has. List values end up shared by reference under both keys. fromKey
            // keeps its own state, and lastFilteredOrientation is not copied.
            if (lastFilteredLevelByCubeField.TryGetValue(fromKey, out string lvl))
                lastFilteredLevelByCubeField[toKey] = lvl;
            if (lastFilterRangeByCubeField.TryGetValue(fromKey, out string rng))
                lastFilterRangeByCubeField[toKey] = rng;
            if (lastFilterModeByCubeField.TryGetValue(fromKey, out bool mode))
                lastFilterModeByCubeField[toKey] = mode;
            if (lastExcludeValuesByCubeField.TryGetValue(fromKey, out var exc))
                lastExcludeValuesByCubeField[toKey] = exc;
            if (lastIncludeValuesByCubeField.TryGetValue(fromKey, out var inc))
                lastIncludeValuesByCubeField[toKey] = inc;
            if (lastRawTextByCubeField.TryGetValue(fromKey, out string raw))
                lastRawTextByCubeField[toKey] = raw;
        }

    }
}
