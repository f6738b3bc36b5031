using Xunit;

namespace Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void TestConnectionAnswersTrueForTheSeededCredentialsAndFalseForAWrongToken()
        {
            using (var server = ServerFixture.Start())
            {
                Assert.True(BelviRix.BelviRix.TestConnectionToServer("office", server.Url, "2", "office-token"));
                Assert.False(BelviRix.BelviRix.TestConnectionToServer("office", server.Url, "2", "wrong-token"));
            }
        }
    }
}
