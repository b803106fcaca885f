/*
 * Tests that drive Add Connection and Import Connection File end to end, and the importer and
 * ExcelService failure paths on their own. Each hosted test starts the host on a blank workbook,
 * clicks a ribbon button and passes handlers in the order the dialogs appear. A handler returns
 * false when the open form is not the one it expects, and true once it has filled the form in and
 * posted a button press. Inside the host, each test gathers what it saw as strings and returns
 * them. Outside the host, it compares the whole array in one Assert.Equal, so a single failure
 * shows every mismatch. The last three tests need no host: they subclass ConnectionFileImporter or
 * ExcelService to record warnings or to force SaveAsOdc to throw.
 */
using LoginToCalmeRel.Forms;
using LoginToCalmeRel.Services;
using LoginToCalmeRel.Utils;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;
using static LoginToCalmeRel.Tests.TestSupport;
using WinForms = System.Windows.Forms;

namespace LoginToCalmeRel.Tests
{
    // Add Connection and Import Connection File as the ribbon runs them, in the stand-in host
    // (TestSupport.InHost) with the stand-in server on a free loopback port; the session's Run
    // answers the dialogs as a user would.
    public class ConnectionTests
    {
        // The host as started on a blank workbook.
        private static void Begin(Session s)
        {
            // Start has to come first, because s.App is only used after it.
            s.Start();
            s.Book = s.App.Workbooks.Add();
        }

        // Add Connection from the given cell to the server's Sales model under the default name.
        private static WorkbookConnection AddSales(Session s, int row, int column)
        {
            s.Select(row, column);
            // The three handlers answer the server URL dialog, then the catalog and model picker,
            // then the name dialog.
            s.Click(s.Ribbon.buttonAddConnection, f => Next(f, s.ServerUrl), Connect, Ok);
            // Connections is 1-based, so indexing it by Count gives the newest connection; after
            // two adds, Count is 2 and this returns the second one.
            return s.Book.Connections[s.Book.Connections.Count];
        }

        // Posted, so a dialog the click opens runs its loop outside the timer's tick.
        private static bool Press(WinForms.Form form, string button)
        {
            // It always returns true, so it can end a && chain in a handler once the form has been
            // recognised.
            form.BeginInvoke((Action)Find<WinForms.Button>(form, button).PerformClick);
            return true;
        }

        // The server URL dialog: types the URL and presses Next.
        private static bool Next(WinForms.Form form, string url)
        {
            // Any other form is left alone, so the session can offer it to a later handler.
            if (!(form is ServerUrlForm)) return false;
            Find<WinForms.TextBox>(form, "textBoxUrl").Text = url;
            return Press(form, "buttonNext");
        }

        // The catalog/model picker: connects once the first catalog's models are in.
        private static bool Connect(WinForms.Form form)
            => form is CatalogModelSelectionForm && Find<WinForms.Button>(form, "buttonConnect").Enabled && Press(form, "buttonConnect");

        // The name dialog: keeps the name and presses OK.
        private static bool Ok(WinForms.Form form) => form is ConnectionInfoForm && Press(form, "buttonOK");

        [Fact]
        public void AddConnectionCreatesTheConnectionItsOdcAndAPivotThenReusesTheToken()
        {
            // The facts come back from inside the host and are compared only after it has
            // finished.
            var facts = InHost(s =>
            {
                Begin(s);
                string prefilled = null;
                s.Select(3, 3);
                s.Click(s.Ribbon.buttonAddConnection, f =>
                {
                    // This reads the URL box before Next overwrites it. The first expected fact is
                    // a fixed default that differs from the server's real port.
                    prefilled = (f as ServerUrlForm)?.Controls.Find("textBoxUrl", true).Single().Text;
                    return Next(f, s.ServerUrl);
                }, Connect, Ok);
                var first = s.Book.Connections[1];
                string cs = first.OLEDBConnection.Connection, odc = File.ReadAllText(first.OLEDBConnection.SourceConnectionFile);
                var pivot = s.App.ActiveCell.PivotTable;
                // This is the token stored by the sign-in that the first add went through. The
                // second add is given no handler for a sign-in window, so its connection can only
                // carry this same token.
                Helper.TryGetSessionToken(s.ServerUrl, out var token, out _);

                // Inside the pivot, Add Connection asks for another cell and starts nothing.
                s.Select(4, 3);
                // Cell (4,3) lies inside the pivot placed at (3,3), so the click only shows the
                // message checked in the Boxes fact; no handlers are needed.
                s.Click(s.Ribbon.buttonAddConnection);
                // Cell (10,1) is outside the pivot, so a second connection is made under a
                // suffixed name.
                var second = AddSales(s, 10, 1);
                // The ODC fact is "False True" when the file holds no password but does name the
                // Sales cube.
                return new[]
                {
                    prefilled, first.Name, Regex.Match(cs, "User ID=([^;]*)").Groups[1].Value,
                    (ConnectionStringParser.GetPassword(cs) == token).ToString(), ConnectionStringParser.GetDataSource(cs),
                    Path.GetDirectoryName(first.OLEDBConnection.SourceConnectionFile) == ExcelService.OdcDirectory ? "odc folder" : "elsewhere",
                    odc.Contains("Password=") + " " + odc.Contains("Cube=Sales"),
                    pivot.Name + " " + pivot.CubeFields.Count, string.Join("|", s.Boxes),
                    (second.Name.StartsWith(first.Name + "_") && second.Name.Length == first.Name.Length + 9).ToString(),
                    (ConnectionStringParser.GetPassword(second.OLEDBConnection.Connection) == token).ToString()
                };
            });
            string port = facts[1].Split('_')[2];
            // The second name must be the first plus "_" and eight more characters, which is nine
            // characters longer; a 32-character first name gives a 41-character second name.
            Assert.Equal(new[]
            {
                "http://127.0.0.1:18080", $"Conn_127.0.0.1_{port}_Sales_Sales", "alice@example.com", "True",
                $"http://127.0.0.1:{port}/xmla?passwordAsJwt=true", "odc folder", "False True", "PivotTable1 3",
                "Please select a cell outside of the existing pivot table.", "True", "True"
            }, facts);
        }

        [Fact]
        public void ImportSignsInAddsTheConnectionAndAPivotThenReusesTheConnection()
        {
            var facts = InHost(s =>
            {
                Begin(s);
                // A copy whose Data Source lacks the passwordAsJwt flag is matched all the same.
                string odc = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".odc");
                // The first add only produces the ODC; the import then runs from this edited copy.
                File.WriteAllText(odc, File.ReadAllText(AddSales(s, 1, 1).OLEDBConnection.SourceConnectionFile).Replace("?passwordAsJwt=true", ""));
                // With the stored tokens cleared, the first import has to sign in again, and
                // signedIn shows that it did.
                Helper.ClearSessionTokensForTests();
                // The import goes into a fresh workbook, so any connection counted there came from
                // the import.
                var book = s.Book = s.App.Workbooks.Add();
                var importer = new ConnectionFileImporter(Globals.ThisAddIn.Helper);
                s.Run(() => importer.ImportAsync(book, odc));
                bool signedIn = Helper.TryGetSessionToken(s.ServerUrl, out var token, out _);
                s.Select(10, 1);
                // The second import reuses the single connection but adds a second pivot at
                // (10,1), which the expected "1" and "2 3" confirm; the last expected fact, "",
                // means no message box was shown.
                s.Run(() => importer.ImportAsync(book, odc));
                var pivots = ((_Worksheet)book.ActiveSheet).PivotTables() as PivotTables;
                return new[]
                {
                    signedIn.ToString(), book.Connections.Count.ToString(), (ConnectionStringParser.GetPassword(book.Connections[1].OLEDBConnection.Connection) == token).ToString(),
                    pivots.Count + " " + pivots.Item(2).CubeFields.Count, string.Join("|", s.Boxes)
                };
            });
            Assert.Equal(new[] { "True", "1", "True", "2 3", "" }, facts);
        }

        [Fact]
        public void TheDialogsRefuseWhatTheyCannotUseAndCancelEndsQuietly()
        {
            var facts = InHost(s =>
            {
                Begin(s);
                // The empty URL is refused with one message box. The second handler presses Cancel
                // only once that box has been counted.
                s.Click(s.Ribbon.buttonAddConnection, f => Next(f, ""), f => s.Boxes.Count == 1 && Press(f, "buttonCancel"));
                string reason = null;
                // The catalog handler assigns SelectedIndex = 1, and the assignment expression's
                // value is compared with 1. It therefore both picks the second catalog and returns
                // true.
                s.Click(s.Ribbon.buttonAddConnection, f => Next(f, s.ServerUrl),
                    f => f is CatalogModelSelectionForm && (Find<WinForms.ComboBox>(f, "comboBoxCatalogs").SelectedIndex = 1) == 1,
                    f =>
                    {
                        var connect = Find<WinForms.Button>(f, "buttonConnect");
                        // The disabled-reason tooltip is kept in a private field, so it is read
                        // through reflection; renaming disabledTips breaks this line.
                        var tips = (DisabledReasonToolTip)f.GetType().GetField("disabledTips", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                        reason = connect.Enabled ? null : tips.ReasonFor(connect);
                        // Cancel is pressed only after Connect is disabled for CatalogHasNoModels.
                        // The final fact of "0" shows that neither cancelled run added a
                        // connection.
                        return reason == DisabledReasons.CatalogHasNoModels.ToString() && Press(f, "buttonCancel");
                    });
                return new[] { string.Join("|", s.Boxes), reason, s.Book.Connections.Count.ToString() };
            });
            Assert.Equal(new[] { "Please enter the CalmeRel server URL.", DisabledReasons.CatalogHasNoModels.ToString(), "0" }, facts);
        }

        [Fact]
        public void TheNameDialogRefusesAnEmptyName()
        {
            var facts = InHost(s =>
            {
                Begin(s);
                s.Click(s.Ribbon.buttonAddConnection, f => Next(f, s.ServerUrl), Connect, f =>
                {
                    // A single space counts as an empty name, which gives the "required" message.
                    // The last handler then cancels, so no connection is made.
                    Find<WinForms.TextBox>(f, "textBoxConnectionName").Text = " ";
                    return Press(f, "buttonOK");
                }, f => s.Boxes.Count == 1 && Press(f, "buttonCancel"));
                return new[] { string.Join("|", s.Boxes), s.Book.Connections.Count.ToString() };
            });
            Assert.Equal(new[] { "Connection Name is required.", "0" }, facts);
        }

        [Fact]
        public void ClosingTheSignInWindowEndsAddConnectionQuietly()
        {
            var facts = InHost(s =>
            {
                // A server that takes the connection and never answers keeps the window on its page.
                var silent = Silent();
                try
                {
                    Begin(s);
                    // Url(silent) makes the sign-in window wait with no page loaded, so closing it
                    // is the only way the flow can end.
                    s.Click(s.Ribbon.buttonAddConnection, f => Next(f, Url(silent)),
                        f => f is AuthorizationUrlWebBrowser && (bool)f.Invoke((Func<bool>)(() => { f.Close(); return true; })));
                    // creatingConnection being False shows that the flag is reset when the window
                    // closes, so a later Add Connection is not blocked.
                    return new[] { string.Join("|", s.Boxes), Helper.creatingConnection.ToString() };
                }
                finally
                {
                    // The listener is stopped in finally, so it is freed even when the host body
                    // throws.
                    silent.Stop();
                }
            });
            Assert.Equal(new[] { "", "False" }, facts);
        }

        /// <summary>
        /// Warnings are collected instead of shown. The importer is built on its own new Helper
        /// rather than the add-in's, so this test runs without the host.
        /// </summary>
        private sealed class Importer : ConnectionFileImporter
        {
            internal readonly List<string> Warned = new List<string>();
            internal Importer() : base(new Helper()) { }
            internal override void Warn(string message, WinForms.MessageBoxIcon icon) => Warned.Add(message);
        }

        [Fact]
        public async Task ImportRefusesAFileNotOursOneMissingItsCubeAndAMissingFile()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string Odc(string name, string cs)
            {
                string path = Path.Combine(folder, name);
                // The ODC holds nothing but an OLEDB connection string, with no command text
                // naming a cube.
                File.WriteAllText(path, $"<xml id=msodc><odc:OfficeDataConnection xmlns:odc=\"urn:schemas-microsoft-com:office:odc\"><odc:Connection odc:Type=\"OLEDB\"><odc:ConnectionString>{cs}</odc:ConnectionString></odc:Connection></odc:OfficeDataConnection></xml>");
                return path;
            }
            var importer = new Importer();
            var book = new Application().Workbooks.Add();
            // A SQL Server provider string marks the file as not made by this add-in.
            await importer.ImportAsync(book, Odc("foreign.odc", "Provider=SQLOLEDB.1;Integrated Security=SSPI;Data Source=db;Initial Catalog=Sales"));
            // The MSOLAP string has the right shape, but the file names no cube, so it is refused
            // as incomplete.
            await importer.ImportAsync(book, Odc("nocube.odc", "Provider=MSOLAP.8;Data Source=http://127.0.0.1:1/xmla?passwordAsJwt=true;Initial Catalog=Sales"));
            // This file was never written, so reading it fails and the exception's message is put
            // into the warning.
            await importer.ImportAsync(book, Path.Combine(folder, "gone.odc"));
            // The folder is deleted before the asserts, so it is not left behind when one of them
            // fails.
            Directory.Delete(folder, true);

            Assert.Equal(new[]
            {
                ConnectionFileImporter.NotOurConnectionFileMessage, ConnectionFileImporter.IncompleteConnectionFileMessage,
                "Could not read that connection file: The file was not found."
            }, importer.Warned);
            // None of the three refusals adds a connection.
            Assert.Equal(0, book.Connections.Count);
        }

        private sealed class SaveAsOdcFails : ExcelService
        {
            internal SaveAsOdcFails(string folder) : base(folder) { }
            /// <summary>
            /// Always throwing here forces CreatePivotConnection onto its path where it writes the
            /// ODC itself.
            /// </summary>
            internal override void SaveAsOdc(OLEDBConnection oledb, string path) => throw new COMException("SaveAsODC failed");
        }

        [Fact]
        public void WhenSaveAsOdcFailsTheWrittenOdcNamesTheCubeAndABareSchemeNameIsTheDefault()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var cs = new ConnectionBuilder().BuildConnectionString("http://127.0.0.1:1/xmla?passwordAsJwt=true", "Sales", "Stock", "alice@example.com", "jwt");
            // The name "My Stock" turns into the file My_Stock.odc, with its space replaced.
            new SaveAsOdcFails(folder).CreatePivotConnection(new Application().Workbooks.Add(), "My Stock", "", cs, "Stock");
            string odc = File.ReadAllText(Path.Combine(folder, "My_Stock.odc"));
            Directory.Delete(folder, true);

            Assert.Contains("<CommandText>Stock</CommandText>", odc);
            Assert.DoesNotContain("Password=", odc);
            // A URL with only a scheme leaves no usable name, so the default name is returned.
            Assert.Equal("CalmeRelConnection", ExcelService.SanitizeConnectionName("http://"));
        }
    }
}
