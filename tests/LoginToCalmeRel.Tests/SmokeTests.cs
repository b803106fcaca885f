using Xunit;
namespace LoginToCalmeRel.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Scopes() => Assert.Equal(new[] { "openid", "x" }, Helper.BuildScopes("openid  {clientId}", "x"));
    }
}
