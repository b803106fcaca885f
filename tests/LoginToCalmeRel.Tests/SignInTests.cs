using CalmeRelServerStandIn;
using LoginToCalmeRel.Services;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace LoginToCalmeRel.Tests
{
    // Sign-in through the sign-in window and silent renewal, through Helper as the add-in calls
    // them, against the stand-in server on a free loopback port.
    public class SignInTests : IDisposable
    {
        private StandInServer server;

        public void Dispose() => server?.Stop();

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private string Start(string user = "alice@example.com", int refreshSeconds = 3600)
        {
            int port = FreePort();
            // The add-in's settings name the redirect URL; nothing needs to answer there, the
            // window reads the code from the URL.
            server = new StandInServer(new ServerOptions
            {
                Port = port, User = user, RefreshTokenLifetime = TimeSpan.FromSeconds(refreshSeconds),
                RedirectUri = "http://127.0.0.1:18080/signin-complete"
            });
            server.Start();
            return "http://127.0.0.1:" + port;
        }

        // The add-in in its own application domain, with its calmerelPlugin.config as its settings
        // (as the host gives an add-in its own config) and its own Helper statics.
        public sealed class AddIn : MarshalByRefObject
        {
            private readonly Helper helper = new Helper();

            // As ODC pre-warm signs in: the calling thread is blocked until the window is done.
            public string SignIn(string serverUrl, out bool declined)
                => OdcPrewarm.SignIn(helper, serverUrl, TimeSpan.FromMinutes(1), out declined);

            // As the keep-alive timer renews.
            public bool Renew(string serverUrl) => helper.TryRenewSessionTokenAsync(serverUrl).Result;

            public string[] Session(string serverUrl)
                => Helper.TryGetSessionToken(serverUrl, out var token, out var userId) ? new[] { token, userId } : null;

            public bool HasRefreshToken(string serverUrl) => Helper.TryGetRefreshToken(serverUrl, out _);

            public void CloseSignInWindowOnceShown()
            {
                for (int i = 0; i < 100; i++, Thread.Sleep(100))
                {
                    var window = Application.OpenForms.OfType<AuthorizationUrlWebBrowser>().FirstOrDefault();
                    if (window != null && window.Visible) { window.Invoke((Action)window.Close); return; }
                }
            }

            public static void Run(Action<AddIn> run)
            {
                var setup = AppDomain.CurrentDomain.SetupInformation;
                setup.ConfigurationFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "calmerelPlugin.config");
                var domain = AppDomain.CreateDomain("add-in", null, setup);
                try { run((AddIn)domain.CreateInstanceAndUnwrap(typeof(AddIn).Assembly.FullName, typeof(AddIn).FullName)); }
                finally { AppDomain.Unload(domain); }
            }
        }

        [Fact]
        public void SignInGivesTheConfiguredUsersTokenAndRenewalReplacesIt()
        {
            string serverUrl = Start(user: "bob@example.com");
            AddIn.Run(addIn =>
            {
                string token = addIn.SignIn(serverUrl, out bool declined);
                Assert.False(declined);
                Assert.Equal("bob@example.com", server.ValidateAccessToken(token));
                Assert.Equal(new[] { token, "bob@example.com" }, addIn.Session(serverUrl));

                Assert.True(addIn.Renew(serverUrl));
                string renewed = addIn.Session(serverUrl)[0];
                Assert.NotEqual(token, renewed);
                Assert.Equal("bob@example.com", server.ValidateAccessToken(renewed));
            });
        }

        [Fact]
        public void RefreshTokenPastItsLifetimeIsRefusedAndTheSessionCleared()
        {
            string serverUrl = Start(refreshSeconds: 1);
            AddIn.Run(addIn =>
            {
                Assert.NotNull(addIn.SignIn(serverUrl, out _));
                Thread.Sleep(2000);
                Assert.False(addIn.Renew(serverUrl));
                Assert.Null(addIn.Session(serverUrl));
                Assert.False(addIn.HasRefreshToken(serverUrl));
            });
        }

        [Fact]
        public void ClosingTheWindowBeforeItFinishesIsADecline()
        {
            // A server that takes the connection and never answers keeps the window on its page.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                AddIn.Run(addIn =>
                {
                    var closer = Task.Run(() => addIn.CloseSignInWindowOnceShown());
                    Assert.Null(addIn.SignIn("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port, out bool declined));
                    Assert.True(declined);
                    closer.Wait();
                });
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public void SignInPageThatCannotLoadIsAFailureNotADecline()
        {
            AddIn.Run(addIn =>
            {
                Assert.Null(addIn.SignIn("http://127.0.0.1:" + FreePort(), out bool declined));
                Assert.False(declined);
            });
        }
    }
}
