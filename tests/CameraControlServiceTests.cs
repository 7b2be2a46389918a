using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Sysavan.Services;
using Sysavan.Stubs;
using Xunit;

namespace Sysavan.Tests
{
    public class CameraControlServiceTests : IDisposable
    {
        private static readonly string[] Keys = { "ip camara", "Resolución", "FPS", "FOV" };
        /// <summary>
        /// xUnit creates a new instance for each test, so these values are read before every test
        /// and restored by Dispose after it. A key that read as null is written back as an empty
        /// string.
        /// </summary>
        private readonly string[] _saved = Array.ConvertAll(Keys, ConfigService.ReadConfig);

        public void Dispose()
        {
            for (int i = 0; i < Keys.Length; i++)
            {
                ConfigService.UpdateConfig(Keys[i], _saved[i] ?? "");
            }
        }

        [Fact]
        public async Task RecordsAndDownloadsTheNewestClip()
        {
            using (var camera = new GoProCameraStub("127.0.0.2"))
            {
                ConfigService.UpdateConfig("ip camara", "127.0.0.2");
                var service = new CameraControlService();
                string dir = TestEnvironment.NewDir("camera");

                // Before any recording the stub lists no clips, so the download must fail.
                // ThrowsAsync demands exactly Exception, not a subclass, with the no-video
                // message.
                var empty = await Assert.ThrowsAsync<Exception>(() => service.DownloadLastVideoAsync(dir, null));
                Assert.Contains("No hay ningún video", empty.Message);

                for (int take = 0; take < 2; take++)
                {
                    Assert.True(await service.StartRecordingAsync());
                    Assert.True(camera.Recording);
                    await service.StopRecordingAsync();
                    Assert.False(camera.Recording);
                }

                long lastRead = 0, lastTotal = 0;
                // Two takes leave GOPR0001 and GOPR0002 on the stub, and the newer second clip is
                // expected. The last progress report must have read equal to total, and both equal
                // to the saved file's size.
                string saved = await service.DownloadLastVideoAsync(dir, (read, total) => { lastRead = read; lastTotal = total; });

                Assert.Equal(Path.Combine(dir, "GOPR0002.MP4"), saved);
                Assert.Equal(File.ReadAllBytes(camera.Clips[1]), File.ReadAllBytes(saved));
                Assert.Equal(new FileInfo(saved).Length, lastTotal);
                Assert.Equal(lastTotal, lastRead);
            }
        }

        [Fact]
        public async Task SavedSettingsReachTheCameraInItsCodes()
        {
            using (var camera = new GoProCameraStub("127.0.0.2"))
            {
                ConfigService.UpdateConfig("ip camara", "127.0.0.2");
                ConfigService.UpdateConfig("Resolución", "720p");
                ConfigService.UpdateConfig("FPS", "120");
                ConfigService.UpdateConfig("FOV", "Linear");

                Assert.True(await new CameraControlService().StartRecordingAsync());

                // 720p, 120 and Linear must arrive as setting 2 = 12, 3 = 1 and 4 = 4, with the
                // mode set to 0.
                Assert.Equal("0", camera.Mode);
                Assert.Equal("12", camera.Settings["2"]);
                Assert.Equal("1", camera.Settings["3"]);
                Assert.Equal("4", camera.Settings["4"]);
            }
        }

        [Fact]
        public async Task MissingCameraFailsQuickly()
        {
            // Nothing listens on 127.0.0.3. Starting must return false rather than throw, and do
            // so within five seconds. Stopping may throw any exception type, while the download
            // must throw exactly Exception.
            ConfigService.UpdateConfig("ip camara", "127.0.0.3");
            var service = new CameraControlService();

            var watch = Stopwatch.StartNew();
            Assert.False(await service.StartRecordingAsync());
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));

            await Assert.ThrowsAnyAsync<Exception>(() => service.StopRecordingAsync());
            await Assert.ThrowsAsync<Exception>(() => service.DownloadLastVideoAsync(TestEnvironment.NewDir("camera"), null));
        }
    }
}
