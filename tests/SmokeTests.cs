using SydaVik;
using Xunit;

namespace Tests
{
    public class SmokeTests
    {
        [Fact]
        public void ReadFromRegistryWithOneArgumentDefaultsToEmpty()
        {
            Assert.Equal("", FendeFenLocalRegistry.ReadFromRegistry("Tests_Never_Stored_Key"));
        }
    }
}
