using System.IO;
using AcadHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RaldaRix.Tests
{
    public class HostTests
    {
        [Fact]
        public void LegacyCommandPrintsNotice()
        {
            var output = new StringWriter();
            var host = new Host(new StringReader(""), output);
            host.Open(null);
            host.NetLoad(typeof(ValviVex.LegacyEntry).Assembly);
            host.Execute("LANRETIA");
            Assert.Contains("Lanretia Legacy track is active", output.ToString());
        }
    }
}
