/*
 * Tests UpdateService's version comparison on fixed pairs, and its update check against a one-shot
 * HttpListener on a free port. The listener's address is placed in the url actualizaciones
 * setting. The listener answers one request with JSON and records the path asked for. It is
 * stopped before a second check, which must then return null.
 */
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Sysavan.Services;
using Xunit;

namespace Sysavan.Tests
{
    public class UpdateServiceTests
    {
        [Fact]
        public void IsNewerVersionComparesEachPart()
        {
            // Parts compare as numbers, so 10 beats 9. "3.0" equals "3.0.0" and so is not newer,
            // and a non-numeric part gives false.
            Assert.True(UpdateService.IsNewerVersion("3.0.1", "3.0.0"));
            Assert.True(UpdateService.IsNewerVersion("3.10", "3.9.9"));
            Assert.False(UpdateService.IsNewerVersion("3.0", "3.0.0"));
            Assert.False(UpdateService.IsNewerVersion("2.9.9", "3.0.0"));
            Assert.False(UpdateService.IsNewerVersion("3.x", "3.0.0"));
        }

        [Fact]
        public async Task ChecksTheServerOfTheSetting()
        {
            int port = TestEnvironment.FreePort();
            string url = $"http://127.0.0.1:{port}/update_info.json";
            using (var server = new HttpListener())
            {
                server.Prefixes.Add($"http://127.0.0.1:{port}/");
                server.Start();
                // GetContextAsync waits for exactly one request, so the check runs while this task
                // is pending; awaiting serve afterwards yields the requested path.
                var serve = Task.Run(async () =>
                {
                    var context = await server.GetContextAsync();
                    byte[] body = Encoding.UTF8.GetBytes("{\"version\":\"3.1.0\",\"changelog\":[\"Mejoras\"],\"download_url\":\"http://127.0.0.1/setup.exe\"}");
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                    context.Response.Close();
                    return context.Request.Url.AbsolutePath;
                });

                ConfigService.UpdateConfig("url actualizaciones", url);
                try
                {
                    var info = await UpdateService.CheckForUpdatesAsync();
                    Assert.Equal("/update_info.json", await serve);
                    Assert.Equal("3.1.0", info.Version);
                    Assert.Equal(new[] { "Mejoras" }, info.Changelog);
                    Assert.Equal("http://127.0.0.1/setup.exe", info.DownloadUrl);
                    // The served 3.1.0 must count as newer than the running CurrentVersion.
                    Assert.True(UpdateService.IsNewerVersion(info.Version, UpdateService.CurrentVersion));
                }
                finally
                {
                    server.Stop();
                }

                // With the listener stopped the check returns null instead of throwing, and the
                // setting is cleared afterwards.
                Assert.Null(await UpdateService.CheckForUpdatesAsync());
                ConfigService.UpdateConfig("url actualizaciones", "");
            }
        }
    }
}
