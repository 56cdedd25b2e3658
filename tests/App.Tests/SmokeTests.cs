using Xunit;

namespace App.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void JsonStandardsWrite() { Assert.Equal("{\"a\":1}", CodexLauncher.JsonStandards.Write(new System.Collections.Generic.Dictionary<string, object> { { "a", 1 } })); }
    }
}
