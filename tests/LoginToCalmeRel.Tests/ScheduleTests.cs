/*
 * Runs ScheduledRefreshManager's timer tick end to end in the host session. A due schedule starts
 * a refresh of the workbook's pivots, the outcome goes to ScheduledRefreshStatus, the user is told
 * through the Told list, and the schedule then moves on a day, is cleared, or is deferred. Begin
 * starts the add-in and points the status file at a new temp path, so no test reads another's
 * outcomes. Tick pumps messages until something has been told, because the run finishes after
 * OnTimerTick returns.
 */
using LoginToCalmeRel.Services;
using LoginToCalmeRel.Utils;
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;
using static LoginToCalmeRel.Tests.TestSupport;
using WinForms = System.Windows.Forms;

namespace LoginToCalmeRel.Tests
{
    // Scheduled refresh through the add-in's own manager and timer tick, in the host session
    // (TestSupport.InHost) against the stand-in server. The missed run past the catch-up window
    // is in StartTests.
    public class ScheduleTests
    {
        /// <summary>
        /// The prefix a shown message carries: the icon name, then the caption.
        /// </summary>
        private static readonly string ToldInfo = $"{WinForms.MessageBoxIcon.Information} CalmeRel scheduled refresh: ";
        private static readonly string ToldFailure = $"{WinForms.MessageBoxIcon.Error} CalmeRel scheduled refresh: ";

        // The execution state held by this thread, read back from the Windows API stand-in (a call
        // without ES_CONTINUOUS changes nothing and returns the state).
        private static string ExecutionState() => ((uint)typeof(PowerManagement)
            .GetMethod("SetThreadExecutionState", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { 0u })).ToString("X");

        private static ScheduledRefreshManager Begin(Session s)
        {
            s.Start();
            // The file path is static and set per test, so each test starts with an empty status
            // file.
            ScheduledRefreshStatus.FilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
            return s.AddIn.ScheduledRefreshManager;
        }

        // The timer's tick starts the due run; what the user is told once it has finished.
        private static string Tick(Session s, ScheduledRefreshManager manager)
        {
            manager.OnTimerTick();
            Pump(() => s.Told.Count > 0);
            return string.Join("|", s.Told);
        }

        [Fact]
        public void DueScheduleRunsRefreshAllSilentlyAndMovesToTheNextDay()
        {
            var facts = InHost(s =>
            {
                var manager = Begin(s);
                s.SignIn();
                var wb = s.Open();
                var conn = wb.Connections["Conn"].OLEDBConnection;
                // A connection file is set so the run can be seen to clear it during the refresh
                // and put it back afterwards.
                conn.SourceConnectionFile = "/tmp/Conn.odc";
                string during = null;
                // Taken during the refresh. It records whether the connection already carries a
                // 1800 s command timeout (WithCommandTimeout then changes nothing), the connection
                // file, and this thread's execution state.
                s.App.SheetPivotTableUpdate += (sh, pt) =>
                    during = $"{ConnectionStringParser.WithCommandTimeout(conn.Connection, 1800) == conn.Connection} '{conn.SourceConnectionFile}' {ExecutionState()}";
                var due = DateTime.Now.AddSeconds(-1);
                // Both flags are on, so the run repeats daily and keeps the machine awake. The
                // state 80000001 (ES_CONTINUOUS with ES_SYSTEM_REQUIRED) during the refresh shows
                // the latter.
                manager.SetSchedule(wb, due, true, true);
                string told = Tick(s, manager);
                // After the run the timeout is gone, the connection file is back, and the schedule
                // has moved exactly one day from its due time, not from the time of the run.
                string after = $"{conn.Connection.Contains("Timeout")} '{conn.SourceConnectionFile}' {manager.GetSchedule(wb) == due.AddDays(1)}", first = during;

                // A schedule the user sets while a run is going stays as they set it.
                var later = DateTime.Now.AddHours(1);
                // This handler is added on top of the first and sets a new schedule mid-run. The
                // run must then leave that schedule as set rather than write its own next time
                // over it.
                s.App.SheetPivotTableUpdate += (sh, pt) => manager.SetSchedule(wb, later, false, false);
                manager.SetSchedule(wb, DateTime.Now.AddSeconds(-1), false, false);
                s.Told.Clear();
                Tick(s, manager);
                string kept = (manager.GetSchedule(wb) == later).ToString();
                // With the schedule cleared, the execution state falls back to ES_CONTINUOUS alone
                // (80000000).
                manager.SetSchedule(wb, null, false, false);
                // The message is cut at " at " so the time it reports does not enter the
                // comparison.
                return new[] { told.Substring(0, told.IndexOf(" at ")), first, after, ScheduledRefreshStatus.Get(WorkbookKey.For(wb)).Outcome.ToString(), kept, ExecutionState() };
            });
            Assert.Equal(new[] { ToldInfo + "Scheduled refresh completed", "True '' 80000001", "False '/tmp/Conn.odc' True", "Success", "True", "80000000" }, facts);
        }

        [Fact]
        public void LostSessionEndsAsAuthFailedWithoutSigningIn()
        {
            var facts = InHost(s =>
            {
                var manager = Begin(s);
                s.SignIn();
                var wb = s.Open();
                // The refresh token has expired too, so nothing can renew silently.
                Thread.Sleep(2500);
                manager.SetSchedule(wb, DateTime.Now.AddSeconds(-1), false, false);
                string told = Tick(s, manager);
                // A sign-in window would have left a new session behind.
                return new[] { told.StartsWith(ToldFailure).ToString(), ScheduledRefreshStatus.Get(WorkbookKey.For(wb)).Outcome.ToString(),
                    Helper.TryGetRefreshToken(s.ServerUrl, out _).ToString() };
            }, tokenSeconds: 2);
            Assert.Equal(new[] { "True", "AuthFailed", "False" }, facts);
        }

        [Fact]
        public void WorkbookWithoutCalmeRelPivotsHasNothingToRefresh()
        {
            var facts = InHost(s =>
            {
                var manager = Begin(s);
                // A blank workbook has no connections and no pivots.
                var wb = s.App.Workbooks.Add();
                manager.SetSchedule(wb, DateTime.Now.AddSeconds(-1), false, false);
                return new[] { Tick(s, manager).Contains("found nothing to refresh").ToString(), ScheduledRefreshStatus.Get(WorkbookKey.For(wb)).Outcome.ToString() };
            });
            Assert.Equal(new[] { "True", "NothingToRefresh" }, facts);
        }

        [Fact]
        public void EditingCellDefersTheRunUntilTheCatchUpWindowEndsAsExcelBusy()
        {
            var facts = InHost(s =>
            {
                Begin(s);
                var due = DateTime.Now;
                var clock = due.AddMinutes(1);
                // A second manager with its own clock, read through the lambda, so the test moves
                // time by assigning clock.
                var manager = new ScheduledRefreshManager(s.App, () => clock);
                var outcomes = new System.Collections.Generic.List<string>();
                manager.RunCompleted += r => outcomes.Add(r.Outcome.ToString());
                var wb = s.App.Workbooks.Add();
                manager.SetSchedule(wb, due, false, false);
                // While a cell is being edited the tick does not run: no outcome is reported and
                // the schedule stays at its due time.
                s.App.IsEditingCell = true;
                manager.OnTimerTick();
                string deferred = $"{outcomes.Count} {manager.GetSchedule(wb) == due}";
                // Moved past the catch-up window with the cell still being edited. The pending run
                // ends as ExcelBusy and, since it does not repeat, the schedule is cleared.
                clock = due.AddHours(4).AddMinutes(1);
                manager.OnTimerTick();
                return new[] { deferred, string.Join(",", outcomes), (manager.GetSchedule(wb) == null).ToString() };
            });
            Assert.Equal(new[] { "0 True", "ExcelBusy", "True" }, facts);
        }

        [Fact]
        public void RunMissedWhileClosedIsRecordedAndToldOnce()
        {
            var facts = InHost(s =>
            {
                var manager = Begin(s);
                s.SignIn();
                var due = DateTime.Now.AddMinutes(-30);
                // The schedule arrives in the workbook's custom XML, due 30 minutes ago and
                // repeating daily, as a workbook saved with a schedule and opened late.
                var wb = s.Open(part: "<scheduledRefresh xmlns=\"urn:calmerel-excel:scheduled-refresh:v1\"><nextRunAt>" + due.ToString("s") +
                    "</nextRunAt><repeatDaily>true</repeatDaily><keepAwake>false</keepAwake></scheduledRefresh>");
                Pump(() => s.Told.Count > 0);
                string path = wb.FullName, key = WorkbookKey.For(wb);
                // Closing without saving and reopening must not report the same miss again, so
                // Told still holds one message afterwards.
                wb.Close(false);
                wb = s.App.Workbooks.Open(path);
                Pump(() => !Helper.refreshingConnections && !Helper.IsAuthenticatingOnOpen);
                WinForms.Application.DoEvents();
                return new[] { s.Told.Count + " " + s.Told[0].StartsWith(ToldFailure), ScheduledRefreshStatus.Get(key).Outcome.ToString(),
                    (manager.GetSchedule(wb)?.ToString("s") == due.AddDays(1).ToString("s")).ToString() };
            });
            Assert.Equal(new[] { "1 True", "MissedWindow", "True" }, facts);
        }
    }
}
