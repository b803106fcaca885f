using Xunit;

// The add-in keeps its session in statics (Helper, Globals), as one Excel process does: test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LoginToCalmeRel.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Scopes() => Assert.Equal(new[] { "openid", "x" }, Helper.BuildScopes("openid  {clientId}", "x"));
    }
}
