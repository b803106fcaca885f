using Xunit;
using static LoginToCalmeRel.Tests.TestSupport;

namespace LoginToCalmeRel.Tests
{
    // The session keep-alive's beat through the add-in's own driver, in the host session (TestSupport.InHost).
    // The open gate, the double-click sign-in and a lost session are in StartTests.
    public class SessionTests
    {
        [Fact]
        public void KeepAliveBeatRenewsSilentlyAndReinjectsTheToken()
        {
            var facts = InHost(s =>
            {
                s.Start();
                string first = s.SignIn();
                var wb = s.Open();
                // A minute-long token: the beat's margin, clamped to the renewed token's life, is a minute too.
                var beat = s.AddIn.RunKeepAliveAsync();
                Pump(() => beat.IsCompleted);
                Helper.TryGetSessionToken(s.ServerUrl, out var renewed, out _);
                return new[] { (renewed != first).ToString(), (s.Password(wb) == renewed).ToString(), s.Told.Count.ToString() };
            }, tokenSeconds: 60);
            Assert.Equal(new[] { "True", "True", "0" }, facts);
        }
    }
}
