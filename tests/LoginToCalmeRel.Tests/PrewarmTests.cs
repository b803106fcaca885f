/*
 * Drives OdcPrewarm inside the host session from TestSupport.InHost. Run signs in, writes the
 * session token into the .odc so the workbook opened from it connects with that token, and leaves
 * a note naming the file. Once the workbook has opened, the token is scrubbed from the file and
 * the note is deleted. When the sign-in window is closed, the declined callback fires and Excel
 * quits once startup is done. A token and note left over from an earlier run are cleaned up by the
 * next Run, even one with no file to open.
 */
using LoginToCalmeRel.Services;
using LoginToCalmeRel.Utils;
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;
using static LoginToCalmeRel.Tests.TestSupport;

namespace LoginToCalmeRel.Tests
{
    // ODC pre-warm: Excel started with a CalmeRel .odc, through the pre-warm Startup made, given
    // the command line as excel.exe gets it (the file named relative to the working folder).
    public class PrewarmTests
    {
        // An .odc as Add Connection writes it (no token, SavePassword False).
        private static string WriteOdc(string serverUrl, string password = null)
        {
            // A random name in the temp folder keeps repeated runs from sharing a file.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".odc");
            // The password fragment is spliced in just before Data Source, so a non-null password
            // must end with ";". SavePassword prints True only when a password was given.
            File.WriteAllText(path, "<html><head><xml id=msodc><odc:OfficeDataConnection xmlns:odc=\"urn:schemas-microsoft-com:office:odc\">" +
                "<odc:Connection odc:Type=\"OLEDB\"><odc:ConnectionString>Provider=MSOLAP.8;Integrated Security=Basic;" +
                $"Persist Security Info=True;User ID=alice@example.com;{password}Data Source={serverUrl}/xmla?passwordAsJwt=true;" +
                "Initial Catalog=Sales;Cube=Sales;</odc:ConnectionString><odc:CommandType>Cube</odc:CommandType>" +
                $"<odc:CommandText>Sales</odc:CommandText></odc:Connection><odc:SavePassword>{password != null}</odc:SavePassword>" +
                "</odc:OfficeDataConnection></xml></head></html>");
            return path;
        }

        /// <summary>
        /// Gives the path relative to the current working folder, as excel.exe receives it, and
        /// unescapes the URI so characters appear as they do in the file system.
        /// </summary>
        private static string[] CommandLine(string odc)
            => new[] { "excel.exe", Uri.UnescapeDataString(new Uri(Environment.CurrentDirectory + "/").MakeRelativeUri(new Uri(odc)).ToString()) };

        [Fact]
        public void StartedWithAnOdcSignsInWarmsTheFileAndCoolsItOnceTheWorkbookOpens()
        {
            var facts = InHost(s =>
            {
                s.Start();
                // The note sits next to the .odc and records which file was warmed.
                string odc = WriteOdc(s.ServerUrl), note = odc + ".note";
                var prewarm = s.AddIn.Helper.OdcPrewarm;
                string[] args = CommandLine(odc);
                // The declined callback does nothing because this sign-in succeeds. By the time
                // Run returns, the file already holds the token, as the next lines read it.
                prewarm.Run(s.AddIn.Helper, args, _ => { }, TimeSpan.FromMinutes(1), note);
                Helper.TryGetSessionToken(s.ServerUrl, out var token, out _);
                // Read before the workbook opens, while the file is still warm.
                string warm = ConnectionStringParser.GetPassword(File.ReadAllText(odc));
                // The host then opens its command line's file, as Excel does.
                var wb = s.App.Workbooks.Open(args[1]);
                // Waits until the add-in's open handling has finished, which is when the file
                // should have been cooled.
                Pump(() => !Helper.refreshingConnections && !Helper.IsAuthenticatingOnOpen);
                var conn = wb.Connections[1].OLEDBConnection;
                // Throws if the server refuses the connection's token.
                Session.Pivot(wb).RefreshTable();
                // The facts are: the file held the session token while warm, WarmedPath was
                // cleared, the file no longer has a password, the note is gone, and the connection
                // kept the token it read while warm.
                return new[]
                {
                    (token != null && warm == token).ToString(), (prewarm.WarmedPath == null).ToString(),
                    ConnectionStringParser.GetPassword(File.ReadAllText(odc)) ?? "scrubbed", File.Exists(note).ToString(),
                    (ConnectionStringParser.GetPassword(conn.Connection) == token).ToString()
                };
            });
            Assert.Equal(new[] { "True", "True", "scrubbed", "False", "True" }, facts);
        }

        [Fact]
        public void ClosingTheSignInWindowTellsTheUserAndQuitsExcel()
        {
            var facts = InHost(s =>
            {
                // A server that takes the connection and never answers keeps the window on its page.
                var silent = Silent();
                try
                {
                    s.Start();
                    string serverUrl = Url(silent), told = null;
                    string odc = WriteOdc(serverUrl);
                    var prewarm = s.AddIn.Helper.OdcPrewarm;
                    // Runs on another thread because Run blocks this one while the window is up.
                    var closer = Task.Run(CloseSignInWindowOnceShown);
                    // What CloseAfterDecline does, but the message is recorded rather than shown.
                    prewarm.Run(s.AddIn.Helper, CommandLine(odc), url =>
                    {
                        told = OdcPrewarm.BuildDeclinedMessage(url);
                        // QuitAfterStartup only marks the quit as pending. The pump below shows
                        // that Excel then quits, which closes the workbook added meanwhile.
                        prewarm.QuitAfterStartup(Helper.MainThreadContext);
                    }, TimeSpan.FromMinutes(1), odc + ".note");
                    Assert.True(closer.Wait(TimeSpan.FromSeconds(30)));
                    s.App.Workbooks.Add();
                    // Read before pumping, so it shows the quit was still pending while the
                    // workbook was added.
                    bool pending = prewarm.QuitPending;
                    Pump(() => !prewarm.QuitPending);
                    return new[] { (told == OdcPrewarm.BuildDeclinedMessage(serverUrl)).ToString(), pending.ToString(), s.App.Workbooks.Count.ToString(), File.Exists(odc + ".note").ToString() };
                }
                finally
                {
                    silent.Stop();
                }
            });
            Assert.Equal(new[] { "True", "True", "0", "False" }, facts);
        }

        [Fact]
        public void ATokenAnEarlierRunLeftInAnOdcIsScrubbedAtTheNextStart()
        {
            string odc = WriteOdc("http://127.0.0.1:18080", "Password=eyJleftover;"), note = odc + ".note";
            // The note holds the path of the .odc that an earlier run warmed.
            File.WriteAllText(note, odc);
            // Neither a Helper nor a file is given, so this Run can only act on the leftover note.
            new OdcPrewarm().Run(null, new[] { "excel.exe" }, _ => { }, TimeSpan.FromMinutes(1), note);
            string content = File.ReadAllText(odc);
            Assert.Null(ConnectionStringParser.GetPassword(content));
            // The password is removed and SavePassword is reset to False along with it.
            Assert.Contains("<odc:SavePassword>False<", content);
            Assert.False(File.Exists(note));
        }
    }
}
