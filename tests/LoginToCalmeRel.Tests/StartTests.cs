/*
 * Boots the add-in in the ExcelHost session from TestSupport.InHost and checks what its startup
 * and event handlers do to ribbon state, workbook connections, pivots, custom XML and stored
 * sessions. Each lambda returns its observations as strings, and they are compared only after
 * InHost returns, so the assertions run outside the host. A pivot counts as blocked while its
 * drill indicators are off, which several tests read back. LogAfter searches the add-in's log
 * files afterwards, which lets a test check lines written during shutdown.
 */
using LoginToCalmeRel.Auth;
using LoginToCalmeRel.Services;
using LoginToCalmeRel.Utils;
using Microsoft.Office.Interop.Excel;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static LoginToCalmeRel.Tests.TestSupport;
using WinForms = System.Windows.Forms;

namespace LoginToCalmeRel.Tests
{
    // The add-in's start and its event handlers, through the stand-in host (ExcelHost) as a user
    // drives it, with the stand-in server on a free loopback port. Each test runs in an
    // application domain of its own whose settings are calmerelPlugin.config, so the add-in's
    // statics start clean.
    public class StartTests
    {
        /// <summary>
        /// The namespace of the custom XML part the add-in saves filter state under.
        /// </summary>
        private const string FilterStateNs = "urn:calmerel-excel:filter-state:v1";

        // The log text after the given line, in the log file that holds it.
        private static string LogAfter(string marker)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ExcelPluginSSO", "Logs");
            // Files are opened with write and delete sharing, so a log the logger still holds open
            // can be read. The first file that contains the marker wins.
            foreach (var f in Directory.GetFiles(folder))
                using (var reader = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                {
                    string text = reader.ReadToEnd();
                    int at = text.IndexOf(marker);
                    // Only text logged after the marker is returned, so the shutdown line must
                    // come later than the marker.
                    if (at >= 0) return text.Substring(at + marker.Length);
                }
            // Null when no file holds the marker, which makes the later Assert.Contains fail.
            return null;
        }

        [Fact]
        public void StartLoadsTheAddInWithItsRibbonSessionAndLog()
        {
            var facts = InHost(s =>
            {
                // A line unique to this run, logged through the add-in's log before its shutdown.
                string marker = "StartTests " + Guid.NewGuid().ToString("N");
                // With persistRefreshToken=false, a refresh token stored earlier is deleted at start.
                var store = new CredentialManagerTokenStore("StartTests/" + Guid.NewGuid().ToString("N") + "/");
                // Saved before Start, so the start-up pass finds the entry and deletes it.
                store.Save("http://127.0.0.1:1", "refresh");
                // The store uses a unique prefix, so this test reads back only its own entry.
                Helper.TokenStore = store;
                s.Start();
                var host = s.App.Window.RibbonHost;
                var names = new[] { "buttonAddConnection", "buttonImportConnection", "buttonEditConnections", "buttonRefreshSelected",
                    "buttonRefreshAll", "buttonScheduleRefresh", "labelLastRefreshed", "buttonFilterData" };
                var ribbon = Globals.Ribbons.RefreshConnection;
                // Logged before InHost shuts the add-in down, so the shutdown line must follow the
                // marker.
                Logger.LogInfo(marker);
                return new[]
                {
                    marker, (Globals.ThisAddIn == s.AddIn).ToString(),
                    Helper.MainThreadContext.GetType().Name,
                    (s.App.COMAddIns.Item("LoginToCalmeRel").Object == s.AddIn.Helper).ToString(),
                    ((WinForms.TabControl)host.Controls[0]).TabPages[0].Text,
                    string.Join("|", names.Select(n => host.Controls.Find(n, true).Single().Text)),
                    host.Controls.Find("buttonRefreshSelected", true).Single().Enabled + " " + ribbon.buttonRefreshSelected.ScreenTip,
                    store.TryLoad("http://127.0.0.1:1", out _).ToString(),
                    SessionKeepAlive.ConfiguredIntervalMinutes.ToString()
                };
            });
            // facts[0] is the random marker and is compared with itself. The last three facts show
            // Refresh Selected disabled with its tip, the stored refresh token deleted, and a
            // 15-minute keep-alive interval.
            Assert.Equal(new[]
            {
                facts[0], "True", "WindowsFormsSynchronizationContext", "True", "CalmeRel",
                "Add Connection|Import Connection File|Edit Connections|Refresh Selected|Refresh All|Schedule Refresh|Last Refreshed: NA|Filter Data",
                "False No PivotTable Selected!", "False", "15"
            }, facts);
            // The shutdown happens after the lambda returns, yet its line must appear in the log
            // after the marker.
            Assert.Contains("CalmeRel add-in shut down", LogAfter(facts[0]));
        }

        [Fact]
        public void SelectionInsideAPivotEnablesRefreshSelectedAndFilterData()
        {
            var states = InHost(s =>
            {
                s.Start();
                s.SignIn();
                var wb = s.Open();
                var ribbon = Globals.Ribbons.RefreshConnection;
                string State() => $"{ribbon.buttonRefreshSelected.Enabled} {ribbon.buttonFilterData.Enabled} {ribbon.buttonFilterData.ScreenTip}";
                string outside = State();
                ((Worksheet)wb.ActiveSheet).Cells[2, 1].Select();
                return new[] { outside, State() };
            });
            Assert.Equal(new[] { "False False No PivotTable Selected!", "True True " }, states);
        }

        [Fact]
        public void WorkbookOpenSignsTheConnectionsInAndRearmsTheSavedSchedule()
        {
            var facts = InHost(s =>
            {
                s.Start();
                // Seen once the add-in's own open handler has run, while its sign-in is under way.
                string duringSignIn = null;
                // Subscribed after Start, so it runs after the add-in's own open handler. At that
                // point sign-in is under way and the pivot is still blocked.
                s.App.WorkbookOpen += b => duringSignIn = $"{Helper.IsAuthenticatingOnOpen} {Session.Pivot(b).ShowDrillIndicators}";
                // Not signed in yet: opening the workbook signs in.
                var wb = s.Open(part: "<scheduledRefresh xmlns=\"urn:calmerel-excel:scheduled-refresh:v1\"><nextRunAt>2099-01-01T09:00:00</nextRunAt>" +
                    "<repeatDaily>false</repeatDaily><keepAwake>false</keepAwake></scheduledRefresh>");
                Helper.TryGetSessionToken(s.ServerUrl, out var token, out _);
                return new[] { duringSignIn, (token != null && s.Password(wb) == token).ToString(), Session.Pivot(wb).ShowDrillIndicators.ToString(),
                    s.AddIn.ScheduledRefreshManager.GetSchedule(wb)?.ToString("s") };
            });
            Assert.Equal(new[] { "True False", "True", "True", "2099-01-01T09:00:00" }, facts);
        }

        [Fact]
        public void WorkbookActivationPutsTheCachedTokenIntoItsConnections()
        {
            var facts = InHost(s =>
            {
                s.Start();
                string token = s.SignIn();
                var wb = s.Open();
                var conn = wb.Connections["Conn"].OLEDBConnection;
                // Plants a stale password, so the later check shows that activation replaced it.
                conn.Connection = ConnectionStringParser.SetPassword(conn.Connection, "stale");
                // Adding a workbook moves activation away, so that wb.Activate fires the
                // activation handler.
                s.App.Workbooks.Add();
                wb.Activate();
                return new[] { (s.Password(wb) == token).ToString() };
            });
            Assert.Equal(new[] { "True" }, facts);
        }

        [Fact]
        public void SavingWritesTheFilterStateIntoTheWorkbook()
        {
            var facts = InHost(s =>
            {
                s.Start();
                var wb = s.App.Workbooks.Add();
                // SaveAs runs the before-save handler, which writes exactly one filter-state part
                // even into a workbook without pivots.
                wb.SaveAs(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx"));
                return new[] { wb.CustomXMLParts.Cast<Microsoft.Office.Core.CustomXMLPart>().Count(p => p.NamespaceURI == FilterStateNs).ToString() };
            });
            Assert.Equal(new[] { "1" }, facts);
        }

        [Fact]
        public void ClosingForgetsTheWorkbooksState()
        {
            var facts = InHost(s =>
            {
                s.Start();
                var wb = s.App.Workbooks.Add();
                string key = WorkbookKey.For(wb);
                Helper.MarkConnectionOpenedForTests(key, "Conn");
                // Closes without saving. The close handler must forget the connection marked as
                // opened under this workbook's key.
                wb.Close(false);
                return new[] { Helper.IsConnectionMarkedOpened(key, "Conn").ToString() };
            });
            Assert.Equal(new[] { "False" }, facts);
        }

        [Fact]
        public void DoubleClickOnABlockedPivotSignsInAndUnblocksIt()
        {
            var facts = InHost(s =>
            {
                s.Start();
                string first = s.SignIn();
                var wb = s.Open("$A$2", blocked: true);
                // The session is gone, so the double-click has to sign in again.
                Helper.InvalidateSessionToken(s.ServerUrl, null);
                bool cancelled = false;
                // Subscribed after the add-in, so it sees whether the add-in's handler cancelled
                // Excel's own double-click action.
                s.App.SheetBeforeDoubleClick += (object sh, Range target, ref bool cancel) => cancelled = cancel;
                s.App.DoubleClick();
                // Pump returns whether the condition became true before it gave up.
                bool unblocked = Pump(() => Session.Pivot(wb).ShowDrillIndicators);
                Helper.TryGetSessionToken(s.ServerUrl, out var token, out _);
                // The ribbon follows the unblocked pivot under the selection.
                return new[] { cancelled.ToString(), unblocked.ToString(), (token != null && token != first).ToString(), s.Ribbon.buttonFilterData.Enabled.ToString() };
            });
            Assert.Equal(new[] { "True", "True", "True", "True" }, facts);
        }

        [Fact]
        public void PivotUpdateRepublishesTheLastRefreshedStamp()
        {
            var facts = InHost(s =>
            {
                s.Start();
                s.SignIn();
                var wb = s.Open("$A$2");
                var label = Globals.Ribbons.RefreshConnection.labelLastRefreshed;
                string before = label.Label;
                // Refreshing fires the pivot update that rewrites the label.
                Session.Pivot(wb).RefreshTable();
                return new[] { before, (label.Label != before).ToString(), label.ScreenTip };
            });
            Assert.Equal(new[] { "Last Refreshed: NA", "True", "When PivotTable 'PivotTable1' was last refreshed" }, facts);
        }

        [Fact]
        public void KeepAliveAsksForASignInWhenTheSessionIsLost()
        {
            var facts = InHost(s =>
            {
                s.Start();
                s.SignIn();
                var wb = s.Open();
                // 2.5 s outlasts the 2 s token lifetimes, so neither token can renew the session.
                Thread.Sleep(2500);
                // The refresh token has expired too: the beat loses the session, but waits while a cell is edited.
                s.App.IsEditingCell = true;
                // Runs one keep-alive beat. The pump lets its continuations run on the host
                // thread.
                var beat = s.AddIn.RunKeepAliveAsync();
                Pump(() => beat.IsCompleted);
                // While editing, nothing is told, yet the pivot is blocked and the server is
                // marked blocked.
                string whileEditing = $"{s.Told.Count} {Session.Pivot(wb).ShowDrillIndicators} {SessionKeepAlive.IsBlocked(s.ServerUrl)}";
                s.App.IsEditingCell = false;
                // With editing over, the next beat tells the user exactly once.
                beat = s.AddIn.RunKeepAliveAsync();
                Pump(() => beat.IsCompleted);
                return new[] { whileEditing }.Concat(s.Told).ToArray();
            }, tokenSeconds: 2);
            Assert.Equal("0 False True", facts[0]);
            Assert.StartsWith($"{WinForms.MessageBoxIcon.Information} CalmeRel sign-in required: Your sign-in to this CalmeRel server has ended", Assert.Single(facts.Skip(1)));
        }

        [Fact]
        public void RejectionBlocksTheServerUntilANewSignInRestoresItsPivots()
        {
            var facts = InHost(s =>
            {
                s.Start();
                s.SignIn();
                var wb = s.Open();
                // The engine URL with "/xmla" is passed, yet the block is keyed by the root, as
                // the IsBlocked checks on s.ServerUrl show.
                Helper.NotifyAuthenticationRejected(s.ServerUrl + "/xmla");
                Pump(() => s.Told.Count > 0);
                // The refused token is dropped, so the next refresh signs in instead of sending it again.
                string rejected = $"{SessionKeepAlive.IsBlocked(s.ServerUrl)} {Helper.TryGetSessionToken(s.ServerUrl, out _, out _)} {Session.Pivot(wb).ShowDrillIndicators}";
                string token = s.SignIn();
                // The unblock follows the new sign-in asynchronously, so the test pumps until it
                // lands.
                Pump(() => !SessionKeepAlive.IsBlocked(s.ServerUrl));
                return new[] { rejected, SessionKeepAlive.IsBlocked(s.ServerUrl).ToString(), Session.Pivot(wb).ShowDrillIndicators.ToString(),
                    (s.Password(wb) == token).ToString(), s.Told.Single().Split(':')[0] };
            });
            // The only message told is the sign-in notice, so signing in again adds none.
            Assert.Equal(new[] { "True False False", "False", "True", "True", $"{WinForms.MessageBoxIcon.Information} CalmeRel sign-in required" }, facts);
        }

        [Fact]
        public void AScheduledRunIsShownAndAcknowledged()
        {
            var facts = InHost(s =>
            {
                s.Start();
                ScheduledRefreshStatus.FilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
                var wb = s.App.Workbooks.Add();
                var manager = s.AddIn.ScheduledRefreshManager;
                // Due five hours ago: past the catch-up window, so the run is recorded as missed.
                manager.SetSchedule(wb, DateTime.Now.AddHours(-5), false, false);
                manager.OnTimerTick();
                Pump(() => s.Told.Count > 0);
                // The notice was shown and the run is recorded as acknowledged, so it is not told
                // again.
                return new[] { s.Told.Single().Split(':')[0], ScheduledRefreshStatus.Get(WorkbookKey.For(wb)).Acknowledged.ToString() };
            });
            Assert.Equal(new[] { $"{WinForms.MessageBoxIcon.Error} CalmeRel scheduled refresh", "True" }, facts);
        }
    }
}
