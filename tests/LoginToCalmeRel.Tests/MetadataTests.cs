/*
 * Exercises CalmeRelMetadataService against StandInServer instances, each started on a free
 * loopback port. The tests cover catalog and model listing, filterable levels and their cache,
 * member resolution by value and by unique name, SOAP faults, and refused or expired tokens
 * reported as CalmeRelAuthenticationException. Each test calls Start, which records its server for
 * Dispose, and passes the returned engine URL and access token straight into the service. The
 * level cache is reached through static members, so a test that needs a cold cache clears it
 * first.
 */
using CalmeRelServerStandIn;
using LoginToCalmeRel.Models;
using LoginToCalmeRel.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static LoginToCalmeRel.Tests.TestSupport;

namespace LoginToCalmeRel.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so the server list and the service below belong
    /// to a single test.
    /// </summary>
    public class MetadataTests : IDisposable
    {
        /// <summary>
        /// Every server that Start launches is kept here, so Dispose stops all of them even when an
        /// assertion fails part way through.
        /// </summary>
        private readonly List<StandInServer> servers = new List<StandInServer>();
        private readonly CalmeRelMetadataService service = new CalmeRelMetadataService();

        public void Dispose() => servers.ForEach(s => s.Stop());

        // Starts a server on a free loopback port; returns its engine URL (as connections carry it) and a fresh token.
        private (string url, string token) Start(string user = "alice@example.com", int accessSeconds = 300)
        {
            // AccessTokenLifetime sets how long the token from SignIn stays valid. 300 s outlasts
            // any test here, while 1 s lets the expiry test wait it out.
            var server = StartServer(new ServerOptions { User = user, AccessTokenLifetime = TimeSpan.FromSeconds(accessSeconds) });
            servers.Add(server);
            // The engine URL keeps its path and query. A test that needs the server root cuts it
            // off at "/xmla".
            return (Root(server) + "/xmla?passwordAsJwt=true", SignIn(server).access);
        }

        [Fact]
        public async Task CatalogsAndModelsComeFromTheModel()
        {
            var (url, token) = Start();
            // Assert.Equal compares sequences element by element, so the catalogs and models must
            // come back in the order the model lists them.
            Assert.Equal(new[] { "Sales", "Archive" }, (await service.GetAvailableCatalogs(url, token)).Select(c => c.Id));
            Assert.Equal(new[] { "Sales", "Stock" }, (await service.GetModelsForCatalog(url, "Sales", token)).Select(m => m.Name));
            // A catalog that holds no cubes yields an empty result, not an exception.
            Assert.Empty(await service.GetModelsForCatalog(url, "Archive", token));
        }

        [Fact]
        public async Task LevelsCarryExcelFilterabilityAndAreCachedUntilInvalidated()
        {
            var (url, token) = Start();
            // Drops anything an earlier test cached, so this read goes to the server.
            CalmeRelMetadataService.InvalidateMetadataCaches();
            var levels = await service.GetFilterableLevelsAsync(url, token, "Sales", "Sales");

            // The (All) levels and the measures are left out; Year is marked not filterable by the model.
            Assert.Equal(new[] { "[Geography].[Geography].[Region]", "[Geography].[Geography].[City]", "[Product].[Color].[Color]", "[Date].[Year].[Year]" },
                levels.Select(l => l.LevelUniqueName));
            // Of the four filterable levels only Year is flagged, so ExcelFilterExcludedLevels
            // returns just its unique name.
            Assert.Equal(new[] { "[Date].[Year].[Year]" }, PivotTableManager.ExcelFilterExcludedLevels(levels));
            Assert.True(CalmeRelMetadataService.HasCachedFilterableLevels(url, "Sales", "Sales"));

            // A cached read does not go to the server, so even a refused token gets the levels.
            Assert.Same(levels, await service.GetFilterableLevelsAsync(url, "not-a-token", "Sales", "Sales"));
            CalmeRelMetadataService.InvalidateMetadataCaches();
            Assert.False(CalmeRelMetadataService.HasCachedFilterableLevels(url, "Sales", "Sales"));
            // With the cache cleared, the bad token reaches the server and its refusal surfaces as
            // CalmeRelAuthenticationException rather than as an empty list.
            await Assert.ThrowsAsync<CalmeRelAuthenticationException>(() => service.GetFilterableLevelsAsync(url, "not-a-token", "Sales", "Sales"));
        }

        [Fact]
        public async Task ValuesResolveByCaptionNameOrKeyOnTheLevel()
        {
            var (url, token) = Start();
            const string level = "[Geography].[Geography].[Region]";
            // The value with an embedded double quote checks that such a value goes through the
            // query without breaking the batch, since the other values in it still resolve.
            var map = await PivotTableManager.ResolveByValueLooped(new[] { "east", "West Coast", "Boston", "Say \"hi\"" },
                batch => service.ResolveMembersByValueAsync(url, token, "Sales", "Sales", level, batch));

            // "east" was sent, yet the key "EAST" finds it, so the returned map looks up keys
            // without regard to case. Each resolved value maps to the level's unique name plus
            // ".&[key]".
            Assert.Equal(level + ".&[1]", map["EAST"]);
            Assert.Equal(level + ".&[2]", map["West Coast"]);
            // Boston is a city, not a region; nothing matches the quoted value.
            Assert.False(map.ContainsKey("Boston"));
            Assert.False(map.ContainsKey("Say \"hi\""));
        }

        [Fact]
        public async Task UniqueNamesResolveToCaptions()
        {
            var (url, token) = Start();
            var captions = await service.ResolveMembersByUNameAsync(url, token, "Sales", "Stock",
                new List<string> { "[Warehouse].[Warehouse].[Warehouse].&[W2]", "[Warehouse].[Warehouse].[Warehouse].&[W9]" });

            // W9 is not in the cube, so only W2 comes back. An unknown unique name is dropped
            // rather than mapped to a null caption.
            Assert.Equal("South Depot", Assert.Single(captions).Value);
        }

        [Fact]
        public async Task ASoapFaultIsReportedAsSuch()
        {
            var (url, token) = Start();
            // ThrowsAnyAsync accepts any exception type, so only the message text is pinned. The
            // fault comes from asking for a cube the server does not have.
            var ex = await Assert.ThrowsAnyAsync<Exception>(() =>
                service.ResolveMembersByUNameAsync(url, token, "Sales", "NoSuchCube", new List<string> { "[A].[B].[C].&[1]" }));
            Assert.Contains("SOAP fault", ex.Message);
        }

        /// <summary>
        /// Counts posted callbacks without running them, so the test can see how many notifications
        /// the refusal sent to the main thread.
        /// </summary>
        private sealed class RecordingContext : SynchronizationContext
        {
            public int Posts;
            public override void Post(SendOrPostCallback d, object state) => Interlocked.Increment(ref Posts);
        }

        [Fact]
        public async Task AnExpiredTokenIsRefusedWith401AndReportedThroughHelper()
        {
            var (url, token) = Start(accessSeconds: 1);
            // The session is stored under the server root, the URL cut before "/xmla", so the
            // refusal has a stored session to be reported against.
            Helper.StoreSessionToken(url.Substring(0, url.IndexOf("/xmla")), token, null, "alice@example.com");
            var previous = Helper.MainThreadContext;
            var context = new RecordingContext();
            // MainThreadContext is static, so the previous context is restored in finally and
            // later tests are not left posting into the recorder.
            Helper.MainThreadContext = context;
            try
            {
                // The 2.1 s wait exceeds the 1 s lifetime given at Start, so the server sees an
                // expired token.
                await Task.Delay(2100);
                var ex = await Assert.ThrowsAsync<CalmeRelAuthenticationException>(() => service.GetAvailableCatalogs(url, token));
                Assert.Equal(401, ex.StatusCode);
                Assert.Equal(url, ex.EngineUrl);
                Assert.Contains("Failed to retrieve catalogs", ex.Message);
                // Exactly one post shows that this one failed call reported the refusal once.
                Assert.Equal(1, context.Posts);
            }
            finally
            {
                Helper.MainThreadContext = previous;
            }
        }

        [Fact]
        public async Task AUserGrantedNoCatalogIsNotPermitted()
        {
            // The server is started for a user it grants no catalog, so session verification is
            // refused and ClassifyRefusal maps that status code to NotPermitted.
            var (url, token) = Start(user: "carol@example.com");
            var ex = await Assert.ThrowsAsync<CalmeRelAuthenticationException>(() => service.VerifySessionAsync(url, token));
            Assert.Equal(PivotTableManager.SessionCheck.NotPermitted, PivotTableManager.ClassifyRefusal(ex.StatusCode));
        }
    }
}
