using CalmeRelServerStandIn;
using LoginToCalmeRel.Auth;
using System;
using Xunit;
using static LoginToCalmeRel.Tests.TestSupport;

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

        // One run of the host (TestSupport.InDomain): its own application domain, so Helper's static
        // session cache starts empty, as after a restart, and the test domain's Helper is left alone.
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
        }

        [Fact]
        public void RefreshTokenOutlivesARestartAndARefusedOneIsDeleted()
        {
            var server = StartServer(new ServerOptions());
            string prefix = NewPrefix(), serverUrl = Root(server);
            var store = new CredentialManagerTokenStore(prefix);
            string Renew()
            {
                string token = null;
                InDomain<HostRun>(run => token = run.Renew(prefix, serverUrl));
                return token;
            }
            try
            {
                var (access, refresh) = SignIn(server);
                InDomain<HostRun>(run => run.SignedIn(prefix, serverUrl, access, refresh));
                Assert.True(store.TryLoad(serverUrl, out var saved));
                Assert.Equal(refresh, saved);

                string renewed = Renew();
                Assert.Equal("alice@example.com", server.ValidateAccessToken(renewed));

                store.Save(serverUrl, "refused");
                Assert.Null(Renew());
                Assert.False(store.TryLoad(serverUrl, out _));
            }
            finally
            {
                store.DeleteAll();
                server.Stop();
            }
        }
    }
}
