/*
 * Tests sign-in and silent renewal by running AddIn in a separate application domain through
 * TestSupport.InDomain, so every test starts with fresh Helper statics. The StandInServer stays in
 * the test's domain and validates the tokens the add-in obtains. AddIn derives from
 * MarshalByRefObject, so its methods are called across the domain boundary and return only
 * strings, arrays and bools. Start records the server so Dispose can stop it.
 */
using CalmeRelServerStandIn;
using LoginToCalmeRel.Services;
using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static LoginToCalmeRel.Tests.TestSupport;

namespace LoginToCalmeRel.Tests
{
    // Sign-in through the sign-in window and silent renewal, through Helper as the add-in calls
    // them, against the stand-in server on a free loopback port.
    public class SignInTests : IDisposable
    {
        private StandInServer server;

        public void Dispose() => server?.Stop();

        /// <summary>
        /// refreshSeconds sets the refresh token's lifetime, so a renewal can be made to fail by
        /// outwaiting it.
        /// </summary>
        private string Start(string user = "alice@example.com", int refreshSeconds = 3600)
        {
            server = StartServer(new ServerOptions { User = user, RefreshTokenLifetime = TimeSpan.FromSeconds(refreshSeconds) });
            return Root(server);
        }

        // The add-in in its own application domain (TestSupport.InDomain), with its own Helper statics.
        public sealed class AddIn : MarshalByRefObject
        {
            /// <summary>
            /// Used for sign-in and renewal. Stored sessions are read back through Helper's static
            /// members, which belong to this domain.
            /// </summary>
            private readonly Helper helper = new Helper();

            // As ODC pre-warm signs in: the calling thread is blocked until the window is done.
            public string SignIn(string serverUrl, out bool declined)
                => OdcPrewarm.SignIn(helper, serverUrl, TimeSpan.FromMinutes(1), out declined);

            // As the keep-alive timer renews.
            public bool Renew(string serverUrl) => helper.TryRenewSessionTokenAsync(serverUrl).Result;

            /// <summary>
            /// Returns the token and user ID, or null when no session is stored for the URL.
            /// </summary>
            public string[] Session(string serverUrl)
                => Helper.TryGetSessionToken(serverUrl, out var token, out var userId) ? new[] { token, userId } : null;

            public bool HasRefreshToken(string serverUrl) => Helper.TryGetRefreshToken(serverUrl, out _);

            public void CloseSignInWindowOnceShown() => TestSupport.CloseSignInWindowOnceShown();
        }

        [Fact]
        public void SignInGivesTheConfiguredUsersTokenAndRenewalReplacesIt()
        {
            string serverUrl = Start(user: "bob@example.com");
            InDomain<AddIn>(addIn =>
            {
                string token = addIn.SignIn(serverUrl, out bool declined);
                Assert.False(declined);
                // ValidateAccessToken returns the user the token was issued to.
                Assert.Equal("bob@example.com", server.ValidateAccessToken(token));
                Assert.Equal(new[] { token, "bob@example.com" }, addIn.Session(serverUrl));

                // Renewal trades the stored refresh token for a new access token and replaces the
                // session token with it.
                Assert.True(addIn.Renew(serverUrl));
                string renewed = addIn.Session(serverUrl)[0];
                Assert.NotEqual(token, renewed);
                Assert.Equal("bob@example.com", server.ValidateAccessToken(renewed));
            }, serverUrl);
        }

        [Fact]
        public void RefreshTokenPastItsLifetimeIsRefusedAndTheSessionCleared()
        {
            string serverUrl = Start(refreshSeconds: 1);
            InDomain<AddIn>(addIn =>
            {
                Assert.NotNull(addIn.SignIn(serverUrl, out _));
                // 2 s outlasts the 1 s refresh lifetime, so the server refuses the renewal.
                Thread.Sleep(2000);
                Assert.False(addIn.Renew(serverUrl));
                // A refused renewal clears both the session token and the stored refresh token.
                Assert.Null(addIn.Session(serverUrl));
                Assert.False(addIn.HasRefreshToken(serverUrl));
            }, serverUrl);
        }

        [Fact]
        public void ClosingTheWindowBeforeItFinishesIsADecline()
        {
            // A server that takes the connection and never answers keeps the window on its page.
            var silent = Silent();
            try
            {
                InDomain<AddIn>(addIn =>
                {
                    // Runs on another thread because SignIn blocks the caller until the window is
                    // done.
                    var closer = Task.Run(() => addIn.CloseSignInWindowOnceShown());
                    Assert.Null(addIn.SignIn(Url(silent), out bool declined));
                    Assert.True(declined);
                    Assert.True(closer.Wait(TimeSpan.FromSeconds(30)));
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
            InDomain<AddIn>(addIn =>
            {
                // Nothing listens on a free port, so the sign-in page fails to load. declined
                // stays false, which tells this failure apart from the user closing the window.
                Assert.Null(addIn.SignIn("http://127.0.0.1:" + FreePort(), out bool declined));
                Assert.False(declined);
            });
        }
    }
}
