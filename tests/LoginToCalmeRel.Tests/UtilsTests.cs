using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using LoginToCalmeRel.Models;
using LoginToCalmeRel.Services;
using LoginToCalmeRel.Utils;
using Xunit;
using static LoginToCalmeRel.Tests.TestSupport;

namespace LoginToCalmeRel.Tests
{
    public class UtilsTests
    {
        private const string Jwt = "eyJhbGciOiJIUzI1NiJ9.eyJlbWFpbCI6ImFsaWNlQGV4YW1wbGUuY29tIn0.c2lnbmF0dXJl";
        private const string Engine = "http://127.0.0.1:18080/xmla?passwordAsJwt=true";

        private static string Built(string dataSource = Engine) =>
            new ConnectionBuilder().BuildConnectionString(dataSource, "Sales", "Model1", "alice@example.com", Jwt);

        // An .odc as Excel writes it: HTML around an XML island holding the connection string.
        private static string Odc(string connectionString) =>
            "<html xmlns:o=\"urn:schemas-microsoft-com:office:office\">\r\n<head>\r\n" +
            "<meta http-equiv=Content-Type content=\"text/x-ms-odc; charset=utf-8\">\r\n" +
            "<xml id=msodc>\r\n<odc:OfficeDataConnection xmlns:odc=\"urn:schemas-microsoft-com:office:odc\">\r\n" +
            " <odc:Connection odc:Type=\"OLEDB\">\r\n  <odc:ConnectionString>" + connectionString + "</odc:ConnectionString>\r\n" +
            "  <odc:CommandType>Cube</odc:CommandType>\r\n  <odc:CommandText>Model1</odc:CommandText>\r\n" +
            "  <odc:SavePassword>true</odc:SavePassword>\r\n </odc:Connection>\r\n</odc:OfficeDataConnection>\r\n</xml>\r\n" +
            "</head>\r\n<body></body>\r\n</html>\r\n";

        [Fact]
        public void BuiltConnectionReadsBackAndBelongsOnlyToItsServer()
        {
            string cs = Built();
            Assert.True(ConnectionStringParser.IsCalmeRelConnection(cs));
            Assert.Equal(Engine, ConnectionStringParser.GetDataSource(cs));
            Assert.Equal("Sales", ConnectionStringParser.GetCatalog(cs));
            Assert.Equal("Model1", ConnectionStringParser.GetCube(cs));
            Assert.Equal(Jwt, ConnectionStringParser.GetPassword(cs));

            Assert.True(ConnectionStringParser.BelongsToDatasource(cs, "HTTP://127.0.0.1:18080/"));
            Assert.False(ConnectionStringParser.BelongsToDatasource(cs, "http://127.0.0.1:18081"));
            Assert.True(ConnectionStringParser.BelongsToDatasource(cs, null));
            // A null server takes in CalmeRel connections only.
            string sql = "OLEDB;Provider=SQLOLEDB;Data Source=db01;Initial Catalog=Sales;Password=x";
            Assert.False(ConnectionStringParser.BelongsToDatasource(sql, null));
        }

        [Fact]
        public void PasswordIsStrippedAndSetWithoutTouchingTheRest()
        {
            string cs = Built();
            string stripped = ConnectionStringParser.StripPassword(cs);
            Assert.Equal(cs.Replace("Password=" + Jwt + ";", ""), stripped);
            Assert.Null(ConnectionStringParser.GetPassword(stripped));
            Assert.Same(stripped, ConnectionStringParser.StripPassword(stripped));

            Assert.Equal(cs.Replace(Jwt, "new-token"), ConnectionStringParser.SetPassword(cs, "new-token"));
            Assert.Equal(stripped + ";Password=t2", ConnectionStringParser.SetPassword(stripped, "t2"));
        }

        [Fact]
        public void OdcScrubLosesOnlyThePasswordAndInjectionPutsItBack()
        {
            string odc = Odc(Built());
            Assert.Equal(Jwt, ConnectionStringParser.GetPassword(odc));

            string scrubbed = ExcelService.ScrubOdcContent(odc);
            Assert.Equal(odc.Replace("Password=" + Jwt + ";", "").Replace(">true</odc:SavePassword>", ">False</odc:SavePassword>"), scrubbed);
            Assert.Null(ConnectionStringParser.GetPassword(scrubbed));
            Assert.Same(scrubbed, ExcelService.ScrubOdcContent(scrubbed));
            Assert.Equal("t2", ConnectionStringParser.GetPassword(ExcelService.InjectOdcCredential(scrubbed, "t2")));

            // A password that ends the element stops at the element's closing tag.
            string last = Odc("Provider=MSOLAP.8;Data Source=" + Engine + ";Password=" + Jwt);
            Assert.Equal(Jwt, ConnectionStringParser.GetPassword(last));
            Assert.Equal(last.Replace("Password=" + Jwt, ""), ConnectionStringParser.StripPassword(last));
        }

        [Fact]
        public void CommandTimeoutIsSetOnceAndLeavesConnectTimeoutAlone()
        {
            string cs = Built() + ";Connect Timeout=30";
            string bounded = ConnectionStringParser.WithCommandTimeout(cs, 1800);
            Assert.Equal(cs + ";Timeout=1800", bounded);
            Assert.Same(bounded, ConnectionStringParser.WithCommandTimeout(bounded, 1800));
            Assert.Equal(cs + ";Timeout=60", ConnectionStringParser.WithCommandTimeout(bounded, 60));
        }

        [Fact]
        public void ServerUrlKeepsSchemeHostAndPortOnly()
        {
            var urls = new UrlParser();
            Assert.Equal("http://127.0.0.1:18080", urls.GetServerUrl(" http://127.0.0.1:18080/xmla?passwordAsJwt=true "));
            Assert.Equal("https://calmerel.example.com", urls.GetServerUrl("https://CalmeRel.Example.com:443/"));
            Assert.Null(urls.GetServerUrl("not a url"));
            Assert.Null(urls.GetServerUrl("/home/alice/book.odc"));
        }

        [Fact]
        public void TemplatesAreFilledFromTheServerUrl()
        {
            var urls = new UrlParser();
            Assert.Equal("http://127.0.0.1:18080/realms/calmerel/protocol/openid-connect/token",
                urls.BuildUrlFromTemplate("{serverUrl}/realms/calmerel/protocol/openid-connect/token", "http://127.0.0.1:18080/"));
            Assert.Equal("http://127.0.0.1:18080/xmla", urls.BuildUrlFromTemplate("{serverUrl}/xmla/", "http://127.0.0.1:18080", true));
            Assert.True(string.IsNullOrEmpty(urls.BuildUrlFromTemplate("", "http://127.0.0.1:18080")));
        }

        [Fact]
        public async Task RefusalAndUnreachableServerAreClassifiedApart()
        {
            var refused = new AggregateException(new CalmeRelAuthenticationException(Engine, 401, "Unauthorized"));
            Assert.Equal(ScheduledRefreshOutcome.AuthFailed, RefreshFailureClassifier.Classify(refused));

            // A real connection attempt to a port nobody listens on.
            int port = FreePort();
            Exception unreachable;
            using (var client = new HttpClient())
                unreachable = await Record.ExceptionAsync(() => client.GetAsync($"http://127.0.0.1:{port}/xmla"));
            Assert.Equal(ScheduledRefreshOutcome.NetworkFailed, RefreshFailureClassifier.Classify(unreachable));

            Assert.Equal(ScheduledRefreshOutcome.NetworkFailed, RefreshFailureClassifier.Classify(new TaskCanceledException()));
            Assert.Equal(ScheduledRefreshOutcome.ExcelBusy,
                RefreshFailureClassifier.Classify(new InvalidOperationException("wrapped", new COMException("busy", unchecked((int)0x800AC472)))));
            Assert.Equal(ScheduledRefreshOutcome.Error, RefreshFailureClassifier.Classify(new COMException("other", unchecked((int)0x800A03EC))));
        }

        [Fact]
        public void StatusKeepsTheLatestRecordPerWorkbook()
        {
            string saved = ScheduledRefreshStatus.FilePath;
            string dir = Path.Combine(Path.GetTempPath(), "status-" + Guid.NewGuid().ToString("N"));
            ScheduledRefreshStatus.FilePath = Path.Combine(dir, "status.json");
            try
            {
                var due = new DateTime(2030, 1, 2, 3, 0, 0, DateTimeKind.Local);
                ScheduledRefreshStatus.Record(new ScheduledRefreshRecord { WorkbookKey = @"C:\Books\A.xlsx", ScheduledFor = due, Outcome = ScheduledRefreshOutcome.NetworkFailed });
                ScheduledRefreshStatus.Record(new ScheduledRefreshRecord { WorkbookKey = @"C:\Books\B.xlsx", ScheduledFor = due, Outcome = ScheduledRefreshOutcome.Success });
                ScheduledRefreshStatus.Record(new ScheduledRefreshRecord { WorkbookKey = @"C:\Books\A.xlsx", ScheduledFor = due.AddDays(1), Outcome = ScheduledRefreshOutcome.Success });

                var a = ScheduledRefreshStatus.Get(@"c:\books\a.xlsx");
                Assert.Equal(due.AddDays(1), a.ScheduledFor);
                Assert.Equal(ScheduledRefreshOutcome.Success, a.Outcome);
                Assert.Equal(ScheduledRefreshOutcome.Success, ScheduledRefreshStatus.Get(@"C:\Books\B.xlsx").Outcome);
                Assert.Null(ScheduledRefreshStatus.Get(@"C:\Books\C.xlsx"));

                // An unreadable status file reads as empty and is replaced by the next record.
                File.WriteAllText(ScheduledRefreshStatus.FilePath, "{ not json");
                Assert.Null(ScheduledRefreshStatus.Get(@"C:\Books\B.xlsx"));
                ScheduledRefreshStatus.Record(new ScheduledRefreshRecord { WorkbookKey = @"C:\Books\B.xlsx", ScheduledFor = due });
                Assert.Equal(due, ScheduledRefreshStatus.Get(@"C:\Books\B.xlsx").ScheduledFor);
            }
            finally
            {
                ScheduledRefreshStatus.FilePath = saved;
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void DisabledReasonShowsItsHintOnlyWhenThereIsOne()
        {
            Assert.Equal("No PivotTable Selected!\nPlease select a PivotTable to refresh.", DisabledReasons.RefreshNoPivotTable.ToString());
            Assert.Equal("No PivotTable Selected! Please select a PivotTable to refresh.", DisabledReasons.RefreshNoPivotTable.AsSentence);
            Assert.Equal("No refresh times are available.", DisabledReasons.NoRefreshTimesAvailable.AsSentence);
            Assert.Equal("No refresh times are available.", DisabledReasons.NoRefreshTimesAvailable.ToString());
        }

        [Fact]
        public void NativeCallsNeverThrow()
        {
            // Without the native stand-in the keep-awake request is refused, not thrown.
            Assert.Equal(PowerManagement.PreventSleep(), PowerManagement.IsSleepPrevented);
            PowerManagement.AllowSleep();
            Assert.False(PowerManagement.IsSleepPrevented);

            // Stand-in objects are not COM objects; releasing them, or null, is a no-op.
            ComRelease.Release(null);
            ComRelease.Release(new object());
        }
    }
}
