using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Xml.Linq;

using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;

using LoginToCalmeRel.Utils;

using Application = Microsoft.Office.Interop.Excel.Application;

namespace LoginToCalmeRel.Services
{
    /// <summary>Runs at most one scheduled Refresh All at a time per armed workbook, saves the schedule with the
    /// workbook, and keeps the computer awake while a due run is being deferred or is executing.</summary>
    public sealed class ScheduledRefreshManager
    {
        private const string ScheduleXmlNamespace = "urn:calmerel-excel:scheduled-refresh:v1";
        internal sealed class ScheduleEntry
        {
            public DateTime NextRunAt { get; set; }
            public bool RepeatDaily { get; set; }
            public bool KeepAwake { get; set; }
            /// <summary>The workbook's name, captured while it was reachable (it can be gone when a run finishes).</summary>
            public string WorkbookName { get; set; }
        }

        /// <summary>A scheduled run may start on the tick that follows its due time OR up to this long
        /// after it (e.g. the computer woke well past the moment). Beyond that the run is skipped and
        /// recorded as missed.</summary>
        private static readonly TimeSpan CatchUpWindow = TimeSpan.FromHours(4);

        private bool _refreshInProgress;

        private readonly Application _app;
        private readonly Func<DateTime> _now;
        private readonly Func<bool> _isExcelBusy;

        /// <summary>Raised after a scheduled run is recorded (including when it is skipped). Subscribers must
        /// marshal to the UI thread themselves.</summary>
        public event Action<ScheduledRefreshRecord> RunCompleted;

        private readonly ConcurrentDictionary<string, ScheduleEntry> _schedules = new ConcurrentDictionary<string, ScheduleEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Keys already checked for a schedule stored inside the workbook, so absence is not
        /// re-read from the part on every timer tick — only a changed key (a rename or re-save under
        /// another name) re-checks.</summary>
        private readonly HashSet<string> _examinedForStoredSchedule = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Workbook keys whose due schedule reached a busy-Excel defer, consulted when that defer
        /// ends in a run, a skip, or an abandoned entry. In-memory only, and bounded by the set of
        /// scheduled workbooks.</summary>
        private readonly HashSet<string> _reportedBusy = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public ScheduledRefreshManager(Application app) : this(app, () => DateTime.Now, null) { }

        internal ScheduledRefreshManager(Application app, Func<DateTime> now)
            : this(app, now, null) { }

        /// <param name="isExcelBusy">Injection seam: when non-null, consulted instead of <see cref="IsExcelBusy"/>
        /// so the defer/catch-up paths are testable without a live Excel session. Production leaves it null and the
        /// real COM probe runs.</param>
        internal ScheduledRefreshManager(Application app, Func<DateTime> now, Func<bool> isExcelBusy)
        {
            _app = app;
            _now = now ?? (() => DateTime.Now);
            _isExcelBusy = isExcelBusy ?? (() => IsExcelBusy(_app));
        }

        /// <summary>Arm (runAt has a value) or disarm (runAt is null) the schedule for a workbook.
        /// An unsaved workbook is keyed for this session only (see WorkbookKey.For).</summary>
        /// <param name="keepAwake">When true, the computer is kept awake while the schedule is due
        /// (so an unattended weekend refresh actually runs); the lock screen may still engage.</param>
        public void SetSchedule(Workbook wb, DateTime? runAt, bool repeatDaily, bool keepAwake)
        {
            if (wb == null) return;
            var workbookKey = WorkbookKey.For(wb);
            if (string.IsNullOrEmpty(workbookKey)) return;

            if (!runAt.HasValue)
            {
                // Remember the key was examined: the schedule survives in memory this session, and the disarm
                // must win over the (empty) stored part if the key is ever re-checked for a hydrate.
                _examinedForStoredSchedule.Add(workbookKey);
                _schedules.TryRemove(workbookKey, out _);
                // Passing null deletes the stored part and marks the workbook unsaved, so the
                // disarm reaches the file only when the user saves.
                WriteSchedulePart(wb, null);
                Logger.LogInfo($"ScheduledRefresh: disarmed for '{workbookKey}'");
                UpdatePowerState();
                return;
            }

            var entry = new ScheduleEntry { NextRunAt = runAt.Value, RepeatDaily = repeatDaily, KeepAwake = keepAwake, WorkbookName = SafeWorkbookName(wb) };
            // An existing schedule for the same key is replaced outright, not merged.
            _schedules[workbookKey] = entry;
            WriteSchedulePart(wb, entry);
            Logger.LogInfo($"ScheduledRefresh: armed for '{workbookKey}' at {runAt.Value:g} (repeatDaily={repeatDaily}, keepAwake={keepAwake})");
            UpdatePowerState();
        }

        /// <summary>Current schedule for a workbook, or null when nothing is armed.</summary>
        public DateTime? GetSchedule(Workbook wb) => FindEntry(wb)?.NextRunAt;

        public bool GetRepeatDaily(Workbook wb) => FindEntry(wb)?.RepeatDaily ?? false;

        public bool GetKeepAwake(Workbook wb) => FindEntry(wb)?.KeepAwake ?? false;

        private ScheduleEntry FindEntry(Workbook wb)
        {
            if (wb == null) return null;
            var workbookKey = WorkbookKey.For(wb);
            if (string.IsNullOrEmpty(workbookKey)) return null;
            return _schedules.TryGetValue(workbookKey, out var entry) ? entry : null;
        }

        /// <summary>
        /// Reads a schedule saved with the workbook and re-arms it, so a schedule survives closing and
        /// reopening the file. A schedule that fell due while the workbook was closed is recorded as
        /// missed and advanced rather than run.
        /// </summary>
        public void HydrateFromWorkbook(Workbook wb)
        {
            if (wb == null) return;
            var workbookKey = WorkbookKey.For(wb);
            if (string.IsNullOrEmpty(workbookKey)) return;
            // Whatever happens below, this key has now been looked at — including when no schedule
            // is stored (the common case for most workbooks) or a persisted one has already ended.
            _examinedForStoredSchedule.Add(workbookKey);

            var entry = ReadSchedulePart(wb);
            if (entry == null) return;
            entry.WorkbookName = SafeWorkbookName(wb);

            var now = _now();
            // A due time equal to now counts as already passed and is treated as missed, not run.
            if (entry.NextRunAt <= now)
            {
                // Record the missed run only once, so reopening the workbook does not record it again.
                var missedAt = entry.NextRunAt;
                // The missed run is compared by its due time against the last recorded status, so
                // reopening after a restart does not record the same window twice.
                if (!AlreadyKnowAbout(workbookKey, missedAt))
                    NotifyRunCompleted(RecordOutcome(workbookKey, entry, missedAt, ScheduledRefreshOutcome.MissedWindow, null, 0));

                bool stillArmed = AdvanceOrDisarm(workbookKey, entry, now);
                // The saved state is preserved here because hydrating happens on open, and a user
                // who changed nothing should not be asked to save on close.
                PersistQuietly(wb, entry, stillArmed, true);
                if (!stillArmed)
                {
                    UpdatePowerState();
                    return;
                }
            }

            _schedules[workbookKey] = entry;
            Logger.LogDebug($"ScheduledRefresh: hydrated schedule for '{workbookKey}', next run {entry.NextRunAt:g}");
            UpdatePowerState();
        }

        /// <summary>
        /// Whether the recorded most recent scheduled-refresh status already covers this window, so a
        /// restart does not write a second status for it. Best-effort: an unreadable status file counts
        /// as unknown (false), which costs at most one duplicate status.
        /// </summary>
        internal static bool AlreadyKnowAbout(string key, DateTime occurredAt)
        {
            try
            {
                var recorded = ScheduledRefreshStatus.Get(key);
                return recorded != null && recorded.ScheduledFor >= occurredAt;
            }
            catch (Exception ex)
            {
                Logger.LogDebug($"ScheduledRefresh: could not check the last recorded status: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Drops schedules whose workbooks are no longer open, and adopts a schedule stored in the same
        /// file when its key has none (a rename or Save As). Scheduled callbacks for a closed workbook
        /// would otherwise accumulate for the whole session and keep the machine awake for runs that can
        /// never happen. Called once per timer tick, before due entries are evaluated.
        /// </summary>
        private void ReconcileOpenWorkbooks()
        {
            // Build a throwaway key->Workbook map to test membership. Release the non-held ones: cheap, but the
            // proxies are otherwise only retired at process exit, leaking RCWs in a long Excel process.
            var open = new Dictionary<string, Workbook>(StringComparer.OrdinalIgnoreCase);
            foreach (Workbook wbk in _app.Workbooks)
            {
                string k = WorkbookKey.For(wbk);
                // A workbook with no key, or a second one with the same key, is released here,
                // since only the first per key is tracked.
                if (k != null && !open.ContainsKey(k)) open[k] = wbk; else ComRelease.Release(wbk);
            }
            try
            {
                var changed = false;
                foreach (var pair in _schedules.ToArray())
                {
                    // Schedules for workbooks no longer open are dropped before any due check, so
                    // a closed workbook neither runs nor keeps the machine awake.
                    if (open.ContainsKey(pair.Key)) continue;
                    if (_schedules.TryRemove(pair.Key, out _))
                    {
                        _reportedBusy.Remove(pair.Key);
                        Logger.LogDebug($"ScheduledRefresh: '{pair.Key}' is no longer open, dropping its schedule");
                        changed = true;
                    }
                }

                foreach (var wbPair in open)
                {
                    if (_schedules.ContainsKey(wbPair.Key)) continue;
                    // Add returns false for a key already examined, so each key's stored part is
                    // read at most once per session; a new key after a rename triggers one read.
                    if (!_examinedForStoredSchedule.Add(wbPair.Key)) continue;

                    HydrateFromWorkbook(wbPair.Value);
                    if (_schedules.ContainsKey(wbPair.Key))
                    {
                        Logger.LogInfo($"ScheduledRefresh: picked up a stored schedule for '{wbPair.Key}' (most likely the workbook was renamed or saved under a new name)");
                        changed = true;
                    }
                }

                if (changed) UpdatePowerState();
            }
            finally { foreach (Workbook wbk in open.Values) ComRelease.Release(wbk); }
        }

        public void OnTimerTick()
        {
            // While a run is in progress the whole tick is skipped, reconciliation included, so
            // schedules are never touched mid-run.
            if (_app == null || _refreshInProgress) return;

            try { ReconcileOpenWorkbooks(); }
            catch (Exception ex) { Logger.LogDebug($"ScheduledRefresh: could not reconcile open workbooks: {ex.Message}"); }

            // Checking emptiness after reconciliation lets a freshly hydrated schedule be
            // evaluated on this same tick.
            if (_schedules.IsEmpty) return;
            try
            {
                var now = _now();
                foreach (var pair in _schedules.ToArray())
                {
                    var entry = pair.Value;
                    if (entry.NextRunAt > now) continue;
                    var dueAt = entry.NextRunAt;

                    var wb = FindOpenWorkbook(pair.Key);
                    // The workbook closed between reconcile and now; its entry is dropped without
                    // recording an outcome.
                    if (wb == null) { if (_schedules.TryRemove(pair.Key, out _)) UpdatePowerState(); continue; }

                    // Once more than CatchUpWindow has passed since the due time, the run is never
                    // attempted; for example, a run due at 02:00 is recorded as missed from a tick
                    // after 06:00.
                    if ((now - dueAt) > CatchUpWindow)
                    {
                        // A run that lost a busy-Excel retry race is a different failure from a run
                        // that was never attempted; keep the two apart in the status file.
                        bool deferredBefore = _reportedBusy.Contains(pair.Key);
                        _reportedBusy.Remove(pair.Key);
                        var outcome = deferredBefore
                            ? ScheduledRefreshOutcome.ExcelBusy
                            : ScheduledRefreshOutcome.MissedWindow;
                        var record = RecordOutcome(pair.Key, entry, dueAt, outcome, null, 0);
                        PersistQuietly(wb, entry, AdvanceOrDisarm(pair.Key, entry, now));
                        ComRelease.Release(wb);
                        UpdatePowerState();
                        NotifyRunCompleted(record);
                        continue;
                    }

                    // A busy Excel only postpones the run: the entry stays due and is re-checked
                    // on every tick until it runs or the catch-up window passes.
                    if (_isExcelBusy())
                    {
                        // Surface the deferral once per streak: it is re-evaluated on every tick
                        // and would otherwise drown the log.
                        if (!_reportedBusy.Contains(pair.Key))
                        {
                            _reportedBusy.Add(pair.Key);
                            Logger.LogInfo($"ScheduledRefresh: '{pair.Key}' is due but Excel is busy " +
                                $"(a dialog is open, or a cell is being edited); will retry until {dueAt + CatchUpWindow:g}");
                        }
                        ComRelease.Release(wb);
                        continue;
                    }

                    _reportedBusy.Remove(pair.Key);
                    _refreshInProgress = true;
                    // The run is started without awaiting so the tick returns at once;
                    // _refreshInProgress set just above makes later ticks return early until the
                    // run's finally block clears it.
                    _ = RunScheduledRefreshAsync(pair.Key, entry, dueAt, wb);

                    // Only one run starts per tick; any other due entry waits for a later tick,
                    // after this run has finished.
                    break;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("ScheduledRefresh: tick evaluation failed", ex);
            }
        }

        private async Task RunScheduledRefreshAsync(string key, ScheduleEntry entry, DateTime dueAt, Workbook wb)
        {
            // When sleep is not already prevented, hold it for the duration of this run alone
            // and release it when the run finishes.
            bool transientHold = false;
            ScheduledRefreshRecord record = null;
            try
            {
                Logger.LogInfo($"ScheduledRefresh: starting scheduled Refresh All for '{entry.WorkbookName}'");
                // A hold is taken only when nobody holds one already, so AllowSleep in finally
                // never releases a hold that UpdatePowerState owns.
                transientHold = !PowerManagement.IsSleepPrevented && PowerManagement.PreventSleep();
                var helper = new Helper();
                ScheduledRefreshRunResult result = await helper.PivotTableManager.AuthenticateAndRefreshAllAsync(wb, true);
                record = RecordOutcome(key, entry, dueAt, result.Outcome, result.Message, result.ConnectionsRefreshed);
            }
            catch (Exception ex)
            {
                Logger.LogException("ScheduledRefresh: refresh failed", ex);
                record = RecordOutcome(key, entry, dueAt, ScheduledRefreshOutcome.Error, ex.Message, 0);
            }
            finally
            {
                // The flag is cleared before AdvanceOrDisarm and UpdatePowerState so the power
                // state is derived without this finished run counting as in progress.
                _refreshInProgress = false;
                if (transientHold) PowerManagement.AllowSleep();
                // The next run is computed from the time the run finished, not when it was due, so
                // a run that ran past its next daily slot skips that slot rather than firing
                // straight away. A schedule the user set or cleared during the run is left as is.
                if (_schedules.TryGetValue(key, out var current) && ReferenceEquals(current, entry))
                {
                    bool stillArmed = AdvanceOrDisarm(key, entry, _now());
                    PersistQuietly(wb, entry, stillArmed);
                }
                ComRelease.Release(wb);
                UpdatePowerState();
                NotifyRunCompleted(record);
            }
        }

        /// <summary>
        /// Decides what to do with a schedule entry after it runs, misses its window, or is skipped.
        /// Returns true when the entry was kept with a new NextRunAt, false when it was removed.
        /// </summary>
        internal bool AdvanceOrDisarm(string key, ScheduleEntry entry, DateTime now)
        {
            if (!entry.RepeatDaily)
            {
                _schedules.TryRemove(key, out _);
                Logger.LogInfo($"ScheduledRefresh: one-shot schedule for '{key}' complete, disarming");
                return false;
            }

            // Stepping from the previous due time keeps the time of day; for example, last 08:00
            // Monday with now 10:00 Wednesday gives 08:00 Thursday.
            var next = NextDailyOccurrenceAfter(entry.NextRunAt, now);
            entry.NextRunAt = next;
            Logger.LogDebug($"ScheduledRefresh: '{key}' re-armed for {next:g}");
            return true;
        }

        /// <summary>
        /// The first daily occurrence strictly after <paramref name="now"/>, derived from the last
        /// occurrence so the time of day never drifts. Stepping by whole days (rather than jumping
        /// straight to the next clock match) keeps daylight-saving shifts from pulling the run back.
        /// </summary>
        internal static DateTime NextDailyOccurrenceAfter(DateTime lastRunAt, DateTime now)
        {
            var next = lastRunAt.AddDays(1);
            while (next <= now) next = next.AddDays(1);
            return next;
        }

        /// <summary>
        /// Writes the schedule part back to the workbook (or removes it when the schedule is no longer
        /// armed). With <paramref name="preserveSavedState"/>, a workbook that was saved stays marked
        /// saved, so housekeeping the user never asked for does not prompt a save on close.
        /// </summary>
        private void PersistQuietly(Workbook wb, ScheduleEntry entry, bool stillArmed, bool preserveSavedState = false)
        {
            try
            {
                var wasSaved = false;
                if (preserveSavedState)
                {
                    try { wasSaved = wb.Saved; }
                    catch (Exception ex)
                    {
                        // When the saved state cannot be read, the restore step is skipped and the
                        // workbook is left dirty.
                        preserveSavedState = false;
                        Logger.LogDebug($"ScheduledRefresh: could not read the workbook's saved state: {ex.Message}");
                    }
                }

                WriteSchedulePart(wb, stillArmed ? entry : null);

                // The saved flag is restored only when it was true before, because writing the
                // part just marked the workbook dirty.
                if (preserveSavedState && wasSaved)
                {
                    try { wb.Saved = true; }
                    catch (Exception ex) { Logger.LogDebug($"ScheduledRefresh: could not restore the workbook's saved state: {ex.Message}"); }
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug($"ScheduledRefresh: could not persist schedule state: {ex.Message}");
            }
        }

        private ScheduledRefreshRecord RecordOutcome(string key, ScheduleEntry entry, DateTime dueAt,
            ScheduledRefreshOutcome outcome, string message, int connectionsRefreshed)
        {
            var record = new ScheduledRefreshRecord
            {
                WorkbookKey = key,
                WorkbookName = entry.WorkbookName,
                ScheduledFor = dueAt,
                CompletedAt = _now(),
                Outcome = outcome,
                Message = message,
                ConnectionsRefreshed = connectionsRefreshed,
                Acknowledged = false,
            };
            ScheduledRefreshStatus.Record(record);
            return record;
        }

        private void NotifyRunCompleted(ScheduledRefreshRecord record)
        {
            if (record == null) return;
            try { RunCompleted?.Invoke(record); }
            catch (Exception ex) { Logger.LogException("ScheduledRefresh: RunCompleted handler threw", ex); }
        }

        /// <summary>
        /// Derives sleep-prevention from current state, in both directions: kept awake while a run is
        /// in progress or any armed schedule asks to be kept awake, released otherwise.
        /// The wake timer is armed for the next due run, or cancelled when nothing is armed.
        /// </summary>
        private void UpdatePowerState()
        {
            try
            {
                // Keep-awake follows current state alone, so a removed or advanced entry releases
                // sleep prevention here with no separate bookkeeping.
                bool needAwake = _refreshInProgress || _schedules.Values.Any(e => e.KeepAwake);
                if (needAwake && !PowerManagement.IsSleepPrevented)
                    PowerManagement.PreventSleep();
                else if (!needAwake && PowerManagement.IsSleepPrevented)
                    PowerManagement.AllowSleep();

                var due = NextDueRun();
                // The wake timer is set to the earliest NextRunAt across all entries, whether or
                // not that entry asked to keep the machine awake.
                if (due == null) WakeTimer.Cancel();
                else WakeTimer.Arm(due.Value);
            }
            catch (Exception ex) { Logger.LogException("ScheduledRefresh: could not update power state", ex); }
        }

        private DateTime? NextDueRun()
        {
            DateTime? due = null;
            foreach (var entry in _schedules.Values)
            {
                if (due == null || entry.NextRunAt < due.Value)
                    due = entry.NextRunAt;
            }
            return due;
        }

        /// <summary>Releases keep-awake and the wake timer without touching schedules.</summary>
        public void ReleaseKeepAwake()
        {
            PowerManagement.AllowSleep();
            WakeTimer.Cancel();
        }

        /// <summary>Excel is treated as busy when a built-in command is disabled (a dialog is open or a
        /// cell is being edited). A failed probe counts as busy.</summary>
        internal static bool IsExcelBusy(Application app)
        {
            try
            {
                // A disabled built-in command is the busy signal; an exception is treated as busy,
                // which defers the run and never forces it.
                return !app.CommandBars.GetEnabledMso("FileNewDefault");
            }
            catch (Exception ex)
            {
                Logger.LogDebug($"ScheduledRefresh: could not probe Excel busy state, assuming busy ({ex.Message})");
                return true;
            }
        }

        private Workbook FindOpenWorkbook(string workbookKey)
        {
            try
            {
                // Every non-matching workbook is released at once; only the match is returned, and
                // the caller owns it.
                foreach (Workbook wbk in _app.Workbooks)
                {
                    if (string.Equals(WorkbookKey.For(wbk), workbookKey, StringComparison.OrdinalIgnoreCase))
                        return wbk;
                    ComRelease.Release(wbk);
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug($"ScheduledRefresh: could not enumerate workbooks ({ex.Message})");
            }
            return null;
        }

        private static string SafeWorkbookName(Workbook wb)
        {
            try { return wb.Name; }
            catch { return "(unknown workbook)"; }
        }

        private static CustomXMLPart FindSchedulePart(Workbook wb)
        {
            CustomXMLParts parts = null;
            CustomXMLPart found = null;
            try
            {
                parts = wb.CustomXMLParts;
                if (parts == null) return null;
                foreach (CustomXMLPart part in parts)
                {
                    // Only the first part in the schedule namespace is kept; every other part,
                    // including later duplicates, is released in the loop.
                    bool kept = false;
                    try
                    {
                        if (found == null && string.Equals(part.NamespaceURI, ScheduleXmlNamespace, StringComparison.Ordinal))
                        {
                            found = part;
                            kept = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogDebug($"FindSchedulePart: read failed: {ex.Message}");
                    }
                    if (!kept) ComRelease.Release(part);
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug($"FindSchedulePart: {ex.Message}");
            }
            finally
            {
                if (parts != null) ComRelease.Release(parts);
            }
            return found;
        }

        private static ScheduleEntry ReadSchedulePart(Workbook wb)
        {
            CustomXMLPart part = null;
            try
            {
                part = FindSchedulePart(wb);
                if (part == null) return null;
                var xml = part.XML;
                if (string.IsNullOrWhiteSpace(xml)) return null;

                XNamespace ns = ScheduleXmlNamespace;
                var root = XDocument.Parse(xml).Root;
                if (root == null) return null;

                var nextRunText = (string)root.Element(ns + "nextRunAt");
                // A part with no nextRunAt element is ignored, not guessed at; the user must set
                // the schedule again.
                if (string.IsNullOrWhiteSpace(nextRunText))
                {
                    Logger.LogInfo("ScheduledRefresh: ignoring a schedule saved by an older version; please set it again");
                    return null;
                }
                // The round-trip "s" format with invariant culture matches what WriteSchedulePart
                // stores, so a file moved between locales still parses.
                if (!DateTime.TryParseExact(nextRunText, "s", CultureInfo.InvariantCulture, DateTimeStyles.None, out var nextRunAt))
                {
                    Logger.LogWarning($"ScheduledRefresh: unparseable stored run time '{nextRunText}', ignoring schedule");
                    return null;
                }
                // A missing or invalid flag parses as false, so a malformed part falls back to a
                // one-shot schedule without keep-awake.
                bool.TryParse((string)root.Element(ns + "repeatDaily"), out var repeatDaily);
                bool.TryParse((string)root.Element(ns + "keepAwake"), out var keepAwake);
                // WorkbookName is not stored in the part; callers fill it from the open workbook.
                return new ScheduleEntry { NextRunAt = nextRunAt, RepeatDaily = repeatDaily, KeepAwake = keepAwake };
            }
            catch (Exception ex)
            {
                Logger.LogException("ScheduledRefresh: could not read stored schedule", ex);
                return null;
            }
            finally
            {
                if (part != null) ComRelease.Release(part);
            }
        }

        private static void WriteSchedulePart(Workbook wb, ScheduleEntry entry)
        {
            CustomXMLPart existing = null;
            try
            {
                existing = FindSchedulePart(wb);
                if (existing != null)
                {
                    // The old part is deleted before a new one is added so the workbook holds at
                    // most one schedule part; a failed delete is only logged, and FindSchedulePart
                    // then keeps the first match.
                    try { existing.Delete(); }
                    catch (Exception ex) { Logger.LogDebug($"WriteSchedulePart: delete existing failed: {ex.Message}"); }
                }
            }
            finally
            {
                if (existing != null) ComRelease.Release(existing);
            }

            if (entry == null)
            {
                // Removing the schedule is a workbook change too, so the workbook is marked
                // unsaved for the removal to be saved.
                MarkDirty(wb);
                return;
            }

            XNamespace ns = ScheduleXmlNamespace;
            var document = new XDocument(
                new XElement(ns + "scheduledRefresh",
                    new XElement(ns + "nextRunAt", entry.NextRunAt.ToString("s", CultureInfo.InvariantCulture)),
                    new XElement(ns + "repeatDaily", entry.RepeatDaily),
                    new XElement(ns + "keepAwake", entry.KeepAwake)));

            CustomXMLParts parts = null;
            CustomXMLPart added = null;
            try
            {
                parts = wb.CustomXMLParts;
                // The XML is written without formatting whitespace, and the root namespace is what
                // FindSchedulePart matches on.
                added = parts.Add(document.ToString(SaveOptions.DisableFormatting), Type.Missing);
                MarkDirty(wb);
            }
            catch (Exception ex)
            {
                Logger.LogException("WriteSchedulePart", ex);
            }
            finally
            {
                if (added != null) ComRelease.Release(added);
                if (parts != null) ComRelease.Release(parts);
            }
        }

        private static void MarkDirty(Workbook wb)
        {
            try { wb.Saved = false; }
            catch (Exception ex) { Logger.LogDebug($"ScheduledRefresh: could not mark workbook dirty: {ex.Message}"); }
        }
    }
}
