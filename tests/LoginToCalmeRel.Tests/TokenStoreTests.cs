using CalmeRelServerStandIn;
using LoginToCalmeRel.Auth;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace LoginToCalmeRel.Tests
{
    // Refresh-token persistence (job 11) through the Credential Manager store; each test uses its
    // own target prefix so the add-in's real entries are never touched.
    public class TokenStoreTests
    {
        private static string NewPrefix() => "TokenStoreTests/" + Guid.NewGuid().ToString("N") + "/";

        [Fact]
        public void SavedTokenIsReadBackReplacedAndDeleted()
        {
            var store = new CredentialManagerTokenStore(NewPrefix());
            const string key = "http://127.0.0.1:18080/ü";
            store.Save(key, "first");
            store.Save(key, "second");
            Assert.True(store.TryLoad(key, out var token));
            Assert.Equal("second", token);
            store.Delete(key);
            Assert.False(store.TryLoad(key, out token));
            Assert.Null(token);
        }

        [Fact]
        public void DeleteAllRemovesOnlyItsOwnPrefix()
        {
            var store = new CredentialManagerTokenStore(NewPrefix());
            var other = new CredentialManagerTokenStore(NewPrefix());
            store.Save("a", "1");
            store.Save("b", "2");
            other.Save("a", "3");
            store.DeleteAll();
            Assert.False(store.TryLoad("a", out _));
            Assert.False(store.TryLoad("b", out _));
            Assert.True(other.TryLoad("a", out var kept));
            Assert.Equal("3", kept);
            other.DeleteAll();
            Assert.False(other.TryLoad("a", out _));
        }

        // One run of the host: its own application domain, so Helper's static session cache starts
        // empty, as after a restart, and the test domain's Helper is left alone.
        public sealed class HostRun : MarshalByRefObject
        {
            public void SignedIn(string prefix, string serverUrl, string accessToken, string refreshToken)
            {
                UsePersistence(prefix);
                Helper.StoreSessionToken(serverUrl, accessToken, refreshToken, "alice@example.com");
            }

            // Returns the renewed access token, or null when renewal failed.
            public string Renew(string prefix, string serverUrl)
            {
                UsePersistence(prefix);
                if (!new Helper().TryRenewSessionTokenAsync(serverUrl, "calmerel-excel",
                    serverUrl + "/realms/calmerel/protocol/openid-connect/token").Result) return null;
                return Helper.TryGetSessionToken(serverUrl, out var token, out _) ? token : null;
            }

            private static void UsePersistence(string prefix)
            {
                Helper.PersistRefreshTokenOverrideForTests = true;
                Helper.TokenStore = new CredentialManagerTokenStore(prefix);
            }

            public static T InNewRun<T>(Func<HostRun, T> run)
            {
                var domain = AppDomain.CreateDomain("host run", null, AppDomain.CurrentDomain.SetupInformation);
                try { return run((HostRun)domain.CreateInstanceAndUnwrap(typeof(HostRun).Assembly.FullName, typeof(HostRun).FullName)); }
                finally { AppDomain.Unload(domain); }
            }
        }

        [Fact]
        public void RefreshTokenOutlivesARestartAndARefusedOneIsDeleted()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new StandInServer(new ServerOptions { Port = port });
            server.Start();
            string prefix = NewPrefix(), serverUrl = "http://127.0.0.1:" + port;
            var store = new CredentialManagerTokenStore(prefix);
            try
            {
                var (access, refresh) = SignIn(serverUrl);
                HostRun.InNewRun(run => { run.SignedIn(prefix, serverUrl, access, refresh); return 0; });
                Assert.True(store.TryLoad(serverUrl, out var saved));
                Assert.Equal(refresh, saved);

                string renewed = HostRun.InNewRun(run => run.Renew(prefix, serverUrl));
                Assert.Equal("alice@example.com", server.ValidateAccessToken(renewed));

                store.Save(serverUrl, "refused");
                Assert.Null(HostRun.InNewRun(run => run.Renew(prefix, serverUrl)));
                Assert.False(store.TryLoad(serverUrl, out _));
            }
            finally
            {
                store.DeleteAll();
                server.Stop();
            }
        }

        // The sign-in window's part: the server approves at once; the code is exchanged with PKCE.
        private static (string access, string refresh) SignIn(string root)
        {
            string redirect = root + "/signin-complete", verifier = Helper.GenerateCodeVerifier();
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                var auth = client.GetAsync(root + "/realms/calmerel/protocol/openid-connect/auth?response_type=code&client_id=calmerel-excel" +
                    "&redirect_uri=" + Uri.EscapeDataString(redirect) + "&code_challenge=" + Helper.GenerateCodeChallenge(verifier) +
                    "&code_challenge_method=S256").Result;
                string code = Uri.UnescapeDataString(Regex.Match(auth.Headers.Location.Query, "code=([^&]+)").Groups[1].Value);
                var form = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = redirect,
                    ["client_id"] = "calmerel-excel", ["code_verifier"] = verifier
                });
                string json = client.PostAsync(root + "/realms/calmerel/protocol/openid-connect/token", form).Result.Content.ReadAsStringAsync().Result;
                return (Regex.Match(json, "\"access_token\":\"([^\"]+)\"").Groups[1].Value,
                        Regex.Match(json, "\"refresh_token\":\"([^\"]+)\"").Groups[1].Value);
            }
        }
    }
}
