/*
 * Drives Refresh All and Refresh Selected through the add-in's PivotTableManager in the test host;
 * each test gathers its facts as strings inside InHost and asserts them together afterwards.
 * TwoPivots builds the shared workbook by copying Conn's connection string with only the cube
 * changed, and Run pumps messages until a refresh task finishes. The cases cover signing in when
 * no session exists, refreshing one pivot while the label's tip follows the selection, a 403 that
 * keeps the session, and a 401 that holds the refresh until the user signs in.
 */
using LoginToCalmeRel.Services;
using LoginToCalmeRel.Utils;
using Microsoft.Office.Interop.Excel;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using static LoginToCalmeRel.Tests.TestSupport;
using WinForms = System.Windows.Forms;

namespace LoginToCalmeRel.Tests
{
    // Refresh All and Refresh Selected through PivotTableManager as the ribbon calls them, on a
    // workbook holding two CalmeRel pivots on one server, in the stand-in host (TestSupport.InHost).
    public class RefreshTests
    {
        // The saved workbook's PivotTable1 (Conn, cube Sales) at A1, and PivotTable2 (Conn2, cube
        // Stock) added at E10 by Add Connection's own steps.
        private static Workbook TwoPivots(Session s)
        {
            var wb = s.Open();
            string cs = wb.Connections["Conn"].OLEDBConnection.Connection;
            // Only the cube differs, so both pivots sign in to the same server with the same
            // credentials; without "Cube=Sales" in Conn's string, Conn2 would point at Conn's own
            // cube.
            s.AddIn.Helper.CreatePivotConnection(wb, "Conn2", "", cs.Replace("Cube=Sales", "Cube=Stock"), "Stock");
            s.AddIn.Helper.CreatePivotTable(wb, "Conn2");
            return wb;
        }

        private static OLEDBConnection Oledb(Workbook wb, string name) => wb.Connections[name].OLEDBConnection;

        private static T Run<T>(Task<T> refresh)
        {
            // Result would block the thread the refresh's continuations are posted to.
            Assert.True(Pump(() => refresh.IsCompleted), "The refresh did not finish.");
            return refresh.Result;
        }

        [Fact]
        public void RefreshAllSignsInPutsTheNewTokenIntoBothConnectionsAndRefreshesThem()
        {
            var facts = InHost(s =>
            {
                s.Start();
                string old = s.SignIn();
                var wb = TwoPivots(s);
                // One baseline serves both connections: each must end up stamped later than
                // Conn2's stamp from before the refresh.
                var before = Oledb(wb, "Conn2").RefreshDate;
                // No session: Refresh All opens the sign-in window.
                Helper.ClearSessionTokensForTests();
                var result = Run(s.AddIn.Helper.PivotTableManager.AuthenticateAndRefreshAllAsync(wb));
                Helper.TryGetSessionToken(s.ServerUrl, out var token, out _);
                var stamp = Oledb(wb, "Conn2").RefreshDate;
                // The facts are the outcome, a token that is new, both passwords equal to that
                // token, both stamps moved, and the label showing Conn2's stamp in the "g" format.
                return new[]
                {
                    result.Outcome.ToString(), (token != null && token != old).ToString(),
                    string.Join(" ", new[] { "Conn", "Conn2" }.Select(n => ConnectionStringParser.GetPassword(Oledb(wb, n).Connection) == token)),
                    (Oledb(wb, "Conn").RefreshDate > before && stamp > before).ToString(),
                    (Globals.Ribbons.RefreshConnection.labelLastRefreshed.Label == $"Last Refreshed: {stamp:g}").ToString()
                };
            });
            Assert.Equal(new[] { "Success", "True", "True True", "True", "True" }, facts);
        }

        [Fact]
        public void RefreshSelectedRefreshesThatPivotAloneAndTheStampFollowsTheSelection()
        {
            var facts = InHost(s =>
            {
                s.Start();
                s.SignIn();
                var wb = TwoPivots(s);
                var ws = (Worksheet)wb.ActiveSheet;
                var other = Oledb(wb, "Conn2").RefreshDate;
                // Row 2, column 1 lies inside PivotTable1 at A1, so only Conn is refreshed and
                // Conn2's stamp must stay equal to other.
                ws.Cells[2, 1].Select();
                bool refreshed = Run(s.AddIn.Helper.PivotTableManager.AuthenticateAndRefreshSelectedAsync(wb, s.App.ActiveCell.PivotTable));
                var label = Globals.Ribbons.RefreshConnection.labelLastRefreshed;
                string first = label.ScreenTip;
                // E11 lies inside PivotTable2 at E10; moving there refreshes nothing, yet the
                // label's ScreenTip must switch to that pivot.
                ws.Cells[11, 5].Select();
                return new[]
                {
                    refreshed.ToString(), (Oledb(wb, "Conn").RefreshDate > other).ToString(), (Oledb(wb, "Conn2").RefreshDate == other).ToString(),
                    first, label.ScreenTip
                };
            });
            Assert.Equal(new[]
            {
                "True", "True", "True", "When PivotTable 'PivotTable1' was last refreshed", "When PivotTable 'PivotTable2' was last refreshed"
            }, facts);
        }

        [Fact]
        public void A403StopsTheRefreshWithTheNotPermittedMessageAndKeepsTheSession()
        {
            var facts = InHost(s =>
            {
                s.Start();
                // The server's user is granted no catalog; opening the workbook signs in.
                var wb = s.Open();
                ScheduledRefreshRunResult result = null;
                // Run reads and closes the message boxes the refresh shows, as the user would.
                s.Run(async () => result = await s.AddIn.Helper.PivotTableManager.AuthenticateAndRefreshAllAsync(wb));
                return new[]
                {
                    result.Outcome.ToString(), string.Join("|", s.Boxes.Select(b => b.Split('\n')[0])), string.Join("|", s.Told),
                    Helper.TryGetSessionToken(s.ServerUrl, out _, out _) + " " + SessionKeepAlive.IsBlocked(s.ServerUrl)
                };
            }, user: "carol@example.com");
            // The boxes give the refused message, nothing is told to the user, and the session
            // token stays while keep-alive is not blocked.
            Assert.Equal(new[] { "Error", "CalmeRel refused this refresh for the CalmeRel server.", "", "True False" }, facts);
        }

        [Fact]
        public void A401HoldsTheRefreshUntilTheUserSignsInAndThenRunsIt()
        {
            var facts = InHost(s =>
            {
                s.Start();
                s.SignIn();
                var wb = s.Open();
                // A token that looks current but that the server no longer accepts.
                string B64(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                // The signature part ".x" can never equal the server's HMAC, so Validate refuses
                // the token whatever its claims say.
                string refused = B64("{\"alg\":\"HS256\"}") + "." + B64("{\"exp\":4102444800}") + ".x";
                Helper.StoreSessionToken(s.ServerUrl, refused, null, null);
                var result = Run(s.AddIn.Helper.PivotTableManager.AuthenticateAndRefreshAllAsync(wb));
                // The refresh returns AuthFailed before the sign-in notice is told, so this waits
                // for that notice.
                Pump(() => s.Told.Count > 0);
                var held = Oledb(wb, "Conn").RefreshDate;
                string token = s.SignIn();
                // Signing in resumes the held refresh by itself; this waits until Conn's stamp
                // moves past held.
                Pump(() => Oledb(wb, "Conn").RefreshDate > held);
                string resumed = (Oledb(wb, "Conn").RefreshDate > held) + " " + (s.Password(wb) == token);
                // Held again; the user's own Refresh All signs in and refreshes once, not the held one too.
                Helper.StoreSessionToken(s.ServerUrl, refused, null, null);
                Run(s.AddIn.Helper.PivotTableManager.AuthenticateAndRefreshAllAsync(wb));
                int updates = 0;
                // Subscribed after the held refresh has started, so only updates from the button
                // click onwards are counted; one update means the held refresh did not run a
                // second time.
                s.App.SheetPivotTableUpdate += (sh, pt) => updates++;
                s.Click(s.Ribbon.buttonRefreshAll);
                return new[]
                {
                    result.Outcome.ToString(), s.Told.Distinct().Single().Split(':')[0], resumed, updates.ToString()
                };
            });
            // Every notice told must be the same text, and its part before the colon is the icon
            // followed by the title.
            Assert.Equal(new[] { "AuthFailed", $"{WinForms.MessageBoxIcon.Information} CalmeRel sign-in required", "True True", "1" }, facts);
        }
    }
}
