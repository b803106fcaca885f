using CalmeRelServerStandIn;
using LoginToCalmeRel.Services;
using LoginToCalmeRel.Utils;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Ribbon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using WinForms = System.Windows.Forms;

namespace LoginToCalmeRel.Tests
{
    // What the tests share: the stand-in server on a free loopback port, the sign-in window's part
    // over plain HTTP, and the add-in in the stand-in host (ExcelHost) as a user drives it.
    internal static class TestSupport
    {
        [DllImport("libX11")]
        private static extern IntPtr XOpenDisplay(IntPtr name);

        // Xvfb resets when its last client disconnects, and a connection made while it resets
        // fails ("Could not open display"). WinForms' first start in a process opens and closes a
        // connection, so its next one could fail under load. One connection, opened as the test
        // assembly first loads and held for the whole run, keeps the server from resetting.
        [ModuleInitializer]
        internal static void HoldDisplay()
        {
            if (Environment.GetEnvironmentVariable("TESTS_HOLD_DISPLAY") != null) return;
            Environment.SetEnvironmentVariable("TESTS_HOLD_DISPLAY", "held");
            try { XOpenDisplay(IntPtr.Zero); } catch (DllNotFoundException) { }
        }

        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // A server that takes the connection and never answers: a sign-in window stays on its page.
        internal static TcpListener Silent()
        {
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            return silent;
        }

        // Closes the sign-in window once it shows (within ten seconds), from another thread.
        internal static void CloseSignInWindowOnceShown()
        {
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
            {
                var window = WinForms.Application.OpenForms.OfType<AuthorizationUrlWebBrowser>().FirstOrDefault();
                if (window != null && window.Visible) { window.Invoke((Action)window.Close); return; }
            }
        }

        internal static string Url(TcpListener listener) => "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;

        internal static string Root(StandInServer server) => "http://127.0.0.1:" + server.Options.Port;

        // Starts the stand-in server on a free loopback port, another one if that port was taken
        // meanwhile. The runner shadow-copies assemblies, so the model is read from the output folder.
        internal static StandInServer StartServer(ServerOptions options)
        {
            options.ModelPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "model.xml");
            for (int attempt = 1; ; attempt++)
            {
                options.Port = FreePort();
                var server = new StandInServer(options);
                try
                {
                    server.Start();
                    return server;
                }
                catch (Exception) when (attempt < 5)
                {
                }
            }
        }

        // The sign-in window's part: the server approves at once; the code, asked for with the
        // add-in's scopes, is exchanged with PKCE. Returns the access and refresh tokens.
        internal static (string access, string refresh) SignIn(StandInServer server)
        {
            string root = Root(server), redirect = server.Options.RedirectUri, verifier = Helper.GenerateCodeVerifier();
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) })
            {
                var auth = client.GetAsync(root + "/realms/calmerel/protocol/openid-connect/auth?response_type=code&client_id=calmerel-excel" +
                    "&redirect_uri=" + Uri.EscapeDataString(redirect) + "&code_challenge=" + Helper.GenerateCodeChallenge(verifier) +
                    "&code_challenge_method=S256&scope=" + Uri.EscapeDataString("openid email offline_access")).Result;
                var form = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "authorization_code", ["redirect_uri"] = redirect, ["client_id"] = "calmerel-excel", ["code_verifier"] = verifier,
                    ["code"] = Uri.UnescapeDataString(Regex.Match(auth.Headers.Location.Query, "code=([^&]+)").Groups[1].Value)
                });
                string json = client.PostAsync(root + "/realms/calmerel/protocol/openid-connect/token", form).Result.Content.ReadAsStringAsync().Result;
                return (Regex.Match(json, "\"access_token\":\"([^\"]+)\"").Groups[1].Value, Regex.Match(json, "\"refresh_token\":\"([^\"]+)\"").Groups[1].Value);
            }
        }

        internal static T Find<T>(WinForms.Form form, string name) where T : WinForms.Control => (T)form.Controls.Find(name, true).Single();

        // Runs the UI thread's messages (posted handlers, async continuations) until done or the time is up.
        internal static bool Pump(Func<bool> done, double seconds = 20)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); !done() && DateTime.Now < end; Thread.Sleep(20))
                WinForms.Application.DoEvents();
            return done();
        }

        // A fresh T in an application domain of its own whose settings are calmerelPlugin.config (as
        // the host gives an add-in its own config), so the add-in's statics start clean.
        internal static void InDomain<T>(Action<T> run, string serverUrl = null) where T : MarshalByRefObject
        {
            var domain = NewDomain(serverUrl);
            try { run((T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName)); }
            finally { Unload(domain); }
        }

        // Given a stand-in server, the settings' redirect URL (on port 18080) is moved to that
        // server's own page, which the sign-in window then loads: a program that holds port 18080
        // without answering would keep each sign-in waiting for the window's 30-second timeout.
        private static AppDomain NewDomain(string serverUrl)
        {
            var setup = AppDomain.CurrentDomain.SetupInformation;
            setup.ConfigurationFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "calmerelPlugin.config");
            if (serverUrl != null)
            {
                string settings = File.ReadAllText(setup.ConfigurationFile).Replace("http://127.0.0.1:18080/signin-complete", serverUrl + "/signin-complete");
                File.WriteAllText(setup.ConfigurationFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".config"), settings);
            }
            return AppDomain.CreateDomain("add-in", null, setup);
        }

        private static void Unload(AppDomain domain)
        {
            string settings = domain.SetupInformation.ConfigurationFile;
            AppDomain.Unload(domain);
            // A copy NewDomain made (named by a GUID), not the settings themselves.
            if (Path.GetFileName(settings) != "calmerelPlugin.config") File.Delete(settings);
        }

        // Runs the body in a host session of its own domain, against a stand-in server that stays in
        // this domain (on Mono, System.Web in the add-in's domain would replace its settings). The
        // body must capture nothing: it crosses into the domain.
        internal static string[] InHost(Func<Session, string[]> body, int tokenSeconds = 300, string user = "alice@example.com")
        {
            var lifetime = TimeSpan.FromSeconds(tokenSeconds);
            var server = StartServer(new ServerOptions { User = user, AccessTokenLifetime = lifetime, RefreshTokenLifetime = lifetime });
            var domain = NewDomain(Root(server));
            try
            {
                domain.SetData("body", body);
                domain.SetData("serverUrl", Root(server));
                domain.DoCallBack(RunInHost);
                return (string[])domain.GetData("result");
            }
            finally
            {
                Unload(domain);
                server.Stop();
            }
        }

        private static void RunInHost()
        {
            var domain = AppDomain.CurrentDomain;
            var s = new Session { ServerUrl = (string)domain.GetData("serverUrl") };
            var previous = SynchronizationContext.Current;
            try
            {
                domain.SetData("result", ((Func<Session, string[]>)domain.GetData("body"))(s));
            }
            finally
            {
                // The .odc files Add Connection wrote for this server's port.
                if (Directory.Exists(ExcelService.OdcDirectory))
                    foreach (var odc in Directory.GetFiles(ExcelService.OdcDirectory, "*_" + new Uri(s.ServerUrl).Port + "_*.odc"))
                        File.Delete(odc);
                s.AddIn?.RaiseShutdown();
                s.App?.Quit();
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        // The add-in started by the stand-in host, as a user drives it.
        internal sealed class Session
        {
            internal string ServerUrl;
            internal Application App;
            internal ThisAddIn AddIn;
            internal Workbook Book;
            // What the add-in told the user, as "icon caption: text".
            internal readonly List<string> Told = new List<string>();
            // The texts of the message boxes the user was shown while Run ran.
            internal readonly List<string> Boxes = new List<string>();
            internal RefreshConnection Ribbon => Globals.Ribbons.RefreshConnection;

            internal void Start()
            {
                (App, AddIn) = ExcelHost.Program.Start(new string[0]);
                AddIn.ShowMessage = (text, caption, icon) => Told.Add($"{icon} {caption}: {text}");
            }

            internal string SignIn() => OdcPrewarm.SignIn(AddIn.Helper, ServerUrl, TimeSpan.FromMinutes(1), out _);

            // A saved workbook holding a CalmeRel connection and PivotTable1 at A1; opening it runs
            // the add-in's open handlers, which are waited for.
            internal Workbook Open(string selection = "$E$10", bool blocked = false, string part = null)
            {
                string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
                string dates = "refreshDate=\"1899-12-30T00:00:00\" enableRefresh=\"true\"";
                File.WriteAllText(path, $"""
                    <workbook xmlns="urn:office-stand-in:workbook" activeSheet="Sheet1">
                      <sheet name="Sheet1" selection="{selection}" />
                      <connection name="Conn" description="" commandType="1" commandText="Sales" sourceConnectionFile="" savePassword="false" refreshOnFileOpen="false" alwaysUseConnectionFile="false" {dates}>
                        <connectionString>OLEDB;Provider=MSOLAP.8;Integrated Security=Basic;Persist Security Info=True;User ID=alice@example.com;Data Source={ServerUrl}/xmla?passwordAsJwt=true;Initial Catalog=Sales;Cube=Sales</connectionString>
                      </connection>
                      <pivotCache connection="Conn" {dates} />
                      <pivotTable name="PivotTable1" sheet="Sheet1" row="1" column="1" cache="1" manualUpdate="false" showDrillIndicators="{(!blocked).ToString().ToLower()}" rowGrand="true" />
                      {(part == null ? "" : "<customXmlPart>" + WebUtility.HtmlEncode(part) + "</customXmlPart>")}
                    </workbook>
                    """);
                var wb = App.Workbooks.Open(path);
                Pump(() => !Helper.refreshingConnections && !Helper.IsAuthenticatingOnOpen);
                return wb;
            }

            internal string Password(Workbook wb) => ConnectionStringParser.GetPassword(wb.Connections["Conn"].OLEDBConnection.Connection);

            internal static PivotTable Pivot(Workbook wb) => ((Worksheet)wb.ActiveSheet).PivotTables(1);

            internal void Select(int row, int column) => ((Worksheet)Book.ActiveSheet).Cells[row, column].Select();

            // Starts the action, then answers the dialog on top with the next step until every step
            // is used; message boxes are read into Boxes and closed on the way. A dialog still up
            // after 30 seconds is closed, so a failing test ends.
            internal void Run(Func<Task> action, params Func<WinForms.Form, bool>[] steps)
            {
                int next = 0;
                var timer = new WinForms.Timer { Interval = 50 };
                var giveUp = DateTime.Now.AddSeconds(30);
                timer.Tick += (o, e) =>
                {
                    var top = WinForms.Application.OpenForms.Cast<WinForms.Form>().LastOrDefault(f => f.Visible && f != App.Window);
                    var text = top?.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text != null) Boxes.Add((string)text.GetValue(top));
                    if (text != null || top != null && DateTime.Now > giveUp) top.Invoke((Action)top.Close);
                    else if (top != null && next < steps.Length && steps[next](top)) next++;
                };
                timer.Start();
                var task = action();
                Pump(() => task.IsCompleted && next == steps.Length);
                // Half a second more lets what the last step set off finish.
                Pump(() => false, 0.5);
                timer.Dispose();
                Assert.Equal(steps.Length, next);
            }

            internal void Click(RibbonButton button, params Func<WinForms.Form, bool>[] steps)
                => Run(() => { button.PerformClick(); return Task.CompletedTask; }, steps);
        }
    }
}

namespace System.Runtime.CompilerServices
{
    // The compiler's module initializer mark, which .NET Framework lacks.
    internal sealed class ModuleInitializerAttribute : Attribute { }
}
