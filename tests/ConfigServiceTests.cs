using System.IO;
using Sysavan.Services;
using Xunit;

namespace Sysavan.Tests
{
    public class ConfigServiceTests
    {
        [Fact]
        public void FirstRunWritesDefaults()
        {
            Assert.StartsWith(Path.Combine(TestEnvironment.Home, "Documents"), ConfigService.GetConfigFilePath());
            Assert.Equal("gopro", ConfigService.ReadConfig("tipo de camara"));
        }
    }
}
