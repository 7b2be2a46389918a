/*
 * Runs LocalWebServerService on a free loopback port over a folder of thirteen 100-byte cp_ videos
 * plus a text file, then checks gallery paging, video streaming and error replies over HTTP. The
 * served folder comes from the Carpeta Editados setting, so that setting is changed before
 * StartServer. StopServer sits in finally so a failed assertion does not leave the listener
 * running for later tests.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Sysavan.Services;
using Xunit;

namespace Sysavan.Tests
{
    public class LocalWebServerServiceTests
    {
        [Fact]
        public async Task GalleryPagesAndVideoStreaming()
        {
            string editados = TestEnvironment.NewDir("editados");
            for (int i = 0; i < 13; i++)
            {
                // Bytes 0 to 99 let the range check compare exact content, and D2 gives names
                // cp_video00 to cp_video12.
                File.WriteAllBytes(Path.Combine(editados, $"cp_video{i:D2}.mp4"), Enumerable.Range(0, 100).Select(b => (byte)b).ToArray());
            }
            File.WriteAllText(Path.Combine(editados, "notas.txt"), "no es video");
            ConfigService.UpdateConfig("Carpeta Editados", editados);

            int port = TestEnvironment.FreePort();

            LocalWebServerService.StartServer(port);
            try
            {
                Assert.True(LocalWebServerService.IsRunning);
                using (var client = new HttpClient { BaseAddress = new System.Uri($"http://127.0.0.1:{port}") })
                {
                    string page1 = await client.GetStringAsync("/function/index.html");
                    string page2 = await client.GetStringAsync("/?p=2");
                    // Thirteen videos split into 12 on page one and 1 on page two, hence "1 de 2".
                    // Both the index path and the root with ?p=2 reach the gallery.
                    Assert.Equal(12, Regex.Matches(page1, "<video ").Count);
                    Assert.Single(Regex.Matches(page2, "<video "));
                    Assert.Contains("1 de 2", page1);
                    Assert.DoesNotContain("notas.txt", page1 + page2);

                    var full = await client.GetAsync("/video/cp_video03.mp4");
                    Assert.Equal(HttpStatusCode.OK, full.StatusCode);
                    Assert.Equal(100, (await full.Content.ReadAsByteArrayAsync()).Length);

                    var request = new HttpRequestMessage(HttpMethod.Get, "/video/cp_video03.mp4");
                    // Range 10-19 is inclusive: ten bytes valued 10 to 19, with a Content-Range
                    // that states the 100-byte total.
                    request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(10, 19);
                    var partial = await client.SendAsync(request);
                    Assert.Equal(HttpStatusCode.PartialContent, partial.StatusCode);
                    Assert.Equal("bytes 10-19/100", partial.Content.Headers.ContentRange.ToString());
                    Assert.Equal(Enumerable.Range(10, 10).Select(b => (byte)b), await partial.Content.ReadAsByteArrayAsync());

                    Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/video/falta.mp4")).StatusCode);
                    // A POST to the root is answered 405.
                    Assert.Equal(HttpStatusCode.MethodNotAllowed, (await client.PostAsync("/", new StringContent("x"))).StatusCode);
                }
            }
            finally
            {
                LocalWebServerService.StopServer();
            }
            Assert.False(LocalWebServerService.IsRunning);
        }
    }
}
