/*
 * Checks FFmpegService end to end against a real ffmpeg. FFmpegFixture builds the media once per
 * class and offers helpers that run ffmpeg directly to read a report or grab a raw frame.
 * FFmpegServiceTests drives the service through ConfigService settings. Each test's constructor
 * snapshots the config file and efectos.json and forces fast libx264 CPU encoding with a 2 s
 * duration, and Dispose writes both files back. Renders run synchronously through Render, and
 * outputs are then checked by resolution, fps, duration, audio presence and pixel colours sampled
 * at known points.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Sysavan.Services;
using Xunit;

namespace Sysavan.Tests
{
    /// <summary>
    /// Links Debian's ffmpeg where the program keeps its own (resources/ffmpeg/ffmpeg.exe under
    /// the output folder) and makes the test media with it: a 2 s 320x240 30 fps blue clip, a
    /// sine mp3, a red 200x100 PNG and green 4:3 intro/outro clips.
    /// </summary>
    public class FFmpegFixture
    {
        /// <summary>
        /// Fresh folder under the test HOME; every media path below is built from it, so each
        /// fixture instance writes its own copies.
        /// </summary>
        public readonly string Dir = TestEnvironment.NewDir("ffmpeg");
        public string Clip => Path.Combine(Dir, "clip.mp4");
        public string Mp3 => Path.Combine(Dir, "tono.mp3");
        public string Png => Path.Combine(Dir, "marco.png");
        public string Intro => Path.Combine(Dir, "intro.mp4");
        public string Outro => Path.Combine(Dir, "outro.mp4");

        public FFmpegFixture()
        {
            // The link is made only when nothing is at this path yet, so a later fixture in the
            // same run reuses the existing one.
            string link = Path.Combine(AppContext.BaseDirectory, "resources", "ffmpeg", "ffmpeg.exe");
            if (!File.Exists(link))
            {
                // The link needs its parent folder, so resources/ffmpeg is created first.
                Directory.CreateDirectory(Path.GetDirectoryName(link));
                File.CreateSymbolicLink(link, "/usr/bin/ffmpeg");
            }
            // Media is made in the constructor, so xUnit builds it once and shares it across
            // FFmpegServiceTests through IClassFixture. The clip's 30 fps and 320x240 are what
            // ReadsMetadataFromFfmpegReport expects back.
            Make($"-f lavfi -i color=c=blue:s=320x240:r=30:d=2 -pix_fmt yuv420p \"{Clip}\"");
            // A 10 s tone is longer than the 2 s clip, so a 1.5 s start offset still leaves audio
            // to play.
            Make($"-f lavfi -i sine=f=440:d=10 \"{Mp3}\"");
            // A single frame is enough for a still image; its 2:1 shape is what the horizontal
            // test fits to 1920x960.
            Make($"-f lavfi -i color=c=red:s=200x100 -frames:v 1 \"{Png}\"");
            // The intro and outro are both 1 s and 4:3, but they differ from the clip and from
            // each other in frame rate and size.
            Make($"-f lavfi -i color=c=lime:s=320x240:r=25:d=1 -pix_fmt yuv420p \"{Intro}\"");
            Make($"-f lavfi -i color=c=lime:s=160x120:r=24:d=1 -pix_fmt yuv420p \"{Outro}\"");
        }

        private static void Make(string args)
        {
            // -v error keeps stderr quiet unless ffmpeg fails, and -y lets ffmpeg write the file
            // without asking.
            Run("-v error -y " + args, false);
        }

        /// <summary>ffmpeg's report on a file (stderr of `ffmpeg -i file`).</summary>
        public static string Report(string file)
        {
            // No output file is given, so ffmpeg prints the input's stream details to stderr and
            // exits; only that text is wanted.
            return Run($"-hide_banner -i \"{file}\"", false);
        }

        /// <summary>One frame at time t as rgb24 bytes.</summary>
        public static byte[] Frame(string file, double t)
        {
            // Invariant culture keeps a decimal point in -ss whatever the machine's locale (0.5,
            // not 0,5). Output goes to stdout as raw rgb24, 3 bytes per pixel row by row, which
            // AssertColor indexes into.
            var p = Start($"-v error -ss {t.ToString(CultureInfo.InvariantCulture)} -i \"{file}\" -frames:v 1 -f rawvideo -pix_fmt rgb24 -", true);
            var ms = new MemoryStream();
            // Stdout is drained before WaitForExit; waiting first could stall once the pipe fills
            // with a whole frame (1080x1920x3 = 6,220,800 bytes).
            p.StandardOutput.BaseStream.CopyTo(ms);
            p.WaitForExit();
            return ms.ToArray();
        }

        /// <summary>
        /// Every caller passes false, so stderr is redirected and can be read to the end before
        /// waiting.
        /// </summary>
        private static string Run(string args, bool stdout)
        {
            var p = Start(args, stdout);
            string err = p.StandardError.ReadToEnd();
            p.WaitForExit();
            return err;
        }

        /// <summary>
        /// Exactly one of stdout or stderr is redirected. -nostdin keeps ffmpeg from reading the
        /// test process's standard input.
        /// </summary>
        private static Process Start(string args, bool stdout)
        {
            return Process.Start(new ProcessStartInfo("/usr/bin/ffmpeg", "-nostdin " + args)
            {
                RedirectStandardError = !stdout,
                RedirectStandardOutput = stdout,
                UseShellExecute = false
            });
        }
    }

    /// <summary>
    /// xUnit makes a new instance for each test, so the constructor and Dispose bracket every test
    /// while the fixture stays shared.
    /// </summary>
    public class FFmpegServiceTests : IClassFixture<FFmpegFixture>, IDisposable
    {
        private readonly FFmpegFixture _fx;
        private readonly FFmpegService _svc = new FFmpegService();
        /// <summary>
        /// Field initialisers run before the constructor body, so this snapshot is taken before any
        /// Set call changes the config.
        /// </summary>
        private readonly string _config = File.ReadAllText(ConfigService.GetConfigFilePath());
        private readonly string _efectosPath = Path.Combine(ConfigService.GetConfigDir(), "efectos.json");
        private readonly string _efectos;

        public FFmpegServiceTests(FFmpegFixture fx)
        {
            _fx = fx;
            // Read before any test calls Curve, which overwrites this file.
            _efectos = File.ReadAllText(_efectosPath);
            // These four settings keep every render quick and repeatable; Duración 2 matches the
            // clip's length.
            Set("Compresión de video", "Más rápido, menos compresión");
            Set("Codec", "libx264");
            Set("render gpu", "no");
            Set("Duración", "2");
        }

        public void Dispose()
        {
            // Restoring both files keeps settings such as Plantilla png or a custom curve from
            // carrying into the next test, whose order is not fixed.
            File.WriteAllText(ConfigService.GetConfigFilePath(), _config);
            File.WriteAllText(_efectosPath, _efectos);
        }

        private static void Set(string key, string value) => ConfigService.UpdateConfig(key, value);

        /// <summary>
        /// Writes ten "start end speed" lines covering 0.0 to 1.0 in tenths, so speeds needs at
        /// least ten values or indexing throws. For example, Curve(0.5, ...) makes the first line
        /// "0.0 0.1 0.50".
        /// </summary>
        private void Curve(params double[] speeds)
        {
            var lines = new List<string>();
            for (int i = 0; i < 10; i++)
            {
                lines.Add(string.Format(CultureInfo.InvariantCulture, "{0:0.0} {1:0.0} {2:0.00}", i / 10.0, (i + 1) / 10.0, speeds[i]));
            }
            File.WriteAllLines(_efectosPath, lines);
        }

        /// <summary>
        /// Blocks on the render with Wait, so every callback has run before the lists are returned.
        /// Keys other than Error and Progreso are dropped, and the lock guards the lists if
        /// callbacks arrive on other threads.
        /// </summary>
        private (List<string> progreso, List<string> errores, bool completo) Render(string input)
        {
            var progreso = new List<string>();
            var errores = new List<string>();
            bool completo = false;
            _svc.RenderizarVideoAsync(input, (k, v) =>
            {
                lock (progreso)
                {
                    if (k == "Error") errores.Add(v);
                    else if (k == "Progreso") progreso.Add(v);
                }
            }, () => completo = true).Wait();
            return (progreso, errores, completo);
        }

        /// <summary>
        /// Pixel (x,y) starts at byte (y*width+x)*3, so width 1080 at (370,335) gives 1,086,510.
        /// Each channel may differ by up to 49, so colour shifts from lossy encoding still pass.
        /// </summary>
        private static void AssertColor(byte[] frame, int width, int x, int y, int r, int g, int b)
        {
            int i = (y * width + x) * 3;
            string at = $"({x},{y}) = {frame[i]},{frame[i + 1]},{frame[i + 2]}";
            Assert.True(Math.Abs(frame[i] - r) < 50 && Math.Abs(frame[i + 1] - g) < 50 && Math.Abs(frame[i + 2] - b) < 50, at);
        }

        [Fact]
        public void ReadsMetadataFromFfmpegReport()
        {
            // Precision 2 allows for small container rounding of the 2 s length.
            Assert.Equal(2.0, _svc.GetVideoDuration(_fx.Clip), 2);
            Assert.Equal(30.0, _svc.GetVideoFps(_fx.Clip));
            Assert.Equal((320, 240), _svc.GetVideoResolution(_fx.Clip));

            // A file that does not exist yields zeros from all three readers rather than an
            // exception.
            string missing = Path.Combine(_fx.Dir, "no-existe.mp4");
            Assert.Equal(0, _svc.GetVideoDuration(missing));
            Assert.Equal(0, _svc.GetVideoFps(missing));
            Assert.Equal((0, 0), _svc.GetVideoResolution(missing));
        }

        [Fact]
        public void RendersVerticalBoomerangWithCurveFrameAndAudio()
        {
            string outDir = TestEnvironment.NewDir("editados");
            Set("Carpeta Editados", outDir);
            // Half speed at the ends and double in the middle change the output length, so
            // duration is compared with the service's own estimate.
            Curve(0.5, 0.5, 1, 1, 2, 2, 1, 1, 0.5, 0.5);
            Set("Efecto boomerang", "1");
            Set("Orientación video", "Vertical");
            Set("Interpolación", "Suave");
            Set("Plantilla png", _fx.Png);
            Set("Png W", "540.4");
            Set("Png H", "270");
            Set("Png X", "100");
            Set("Png Y", "200");
            Set("Audio mp3", _fx.Mp3);
            Set("Mp3 Start", "1.5");
            Set("Mp3 End", "0");

            var (progreso, errores, completo) = Render(_fx.Clip);

            Assert.Empty(errores);
            Assert.True(completo);
            Assert.NotEmpty(progreso);
            // The output name is the input's name prefixed with cp_, and the folder must hold only
            // that file, so no temporary file is left behind.
            string output = Path.Combine(outDir, "cp_clip.mp4");
            Assert.Equal(new[] { output }, Directory.GetFiles(outDir));
            // Vertical orientation gives a 1080x1920 canvas from a 320x240 landscape clip, and fps
            // stays the clip's 30.
            Assert.Equal((1080, 1920), _svc.GetVideoResolution(output));
            Assert.Equal(30.0, _svc.GetVideoFps(output));
            Assert.Equal(ConfigService.GetDuracionFinalVideoEstimada(), _svc.GetVideoDuration(output), 0.1);
            Assert.Contains("Audio:", FFmpegFixture.Report(output));

            // The frame sits at its saved place and size; the clip fills the rest of the canvas.
            byte[] frame = FFmpegFixture.Frame(output, 1);
            // The PNG spans x 100 to about 640 and y 200 to 470. Point (370,335) is inside it,
            // (90,335) lies left of it, (370,480) lies below it, and the far corner shows the blue
            // clip.
            AssertColor(frame, 1080, 370, 335, 255, 0, 0);
            AssertColor(frame, 1080, 90, 335, 0, 0, 255);
            AssertColor(frame, 1080, 370, 480, 0, 0, 255);
            AssertColor(frame, 1080, 1070, 1900, 0, 0, 255);
        }

        [Fact]
        public void RendersHorizontalWithIntroOutroAndFittedFrame()
        {
            // A missing "Carpeta Editados" falls back to the default edited folder.
            Set("Carpeta Editados", Path.Combine(_fx.Dir, "no-existe"));
            // Speed 1 everywhere leaves the clip at its own pace.
            Curve(1, 1, 1, 1, 1, 1, 1, 1, 1, 1);
            Set("Efecto boomerang", "0");
            Set("Orientación video", "Horizontal");
            Set("Interpolación", "Ninguna");
            Set("Plantilla png", _fx.Png);
            // A width of 0 makes the PNG fit the canvas instead of taking a saved size, as the
            // pixel checks below show.
            Set("Png W", "0");
            // "vacio" leaves the mp3 and the opening template unset, so the report shows no audio
            // stream.
            Set("Audio mp3", "vacio");
            Set("Plantilla video inicial", "vacio");
            Set("Plantilla video", _fx.Intro);
            Set("Plantilla video final", _fx.Outro);

            var (_, errores, completo) = Render(_fx.Clip);

            Assert.Empty(errores);
            Assert.True(completo);
            string output = Path.Combine(ConfigService.GetDefaultEditedDir(), "cp_clip.mp4");
            Assert.Equal((1920, 1080), _svc.GetVideoResolution(output));
            // The extra 2.0 s is the 1 s intro plus the 1 s outro.
            Assert.Equal(ConfigService.GetDuracionFinalVideoEstimada() + 2.0, _svc.GetVideoDuration(output), 0.1);
            Assert.DoesNotContain("Audio:", FFmpegFixture.Report(output));

            // Intro: 4:3 fitted inside the canvas with bars, and no frame PNG over it.
            byte[] intro = FFmpegFixture.Frame(output, 0.5);
            // At 0.5 s the intro plays. A 4:3 picture fitted to 1080 tall is 1440 wide, leaving
            // 240 px black bars on each side, so x 100 is black and the centre is lime.
            AssertColor(intro, 1920, 960, 540, 0, 255, 0);
            AssertColor(intro, 1920, 100, 540, 0, 0, 0);
            // Clip: the 2:1 PNG fitted to the full width (1920x960) and centred.
            byte[] clip = FFmpegFixture.Frame(output, 2);
            // At 2 s the clip plays. The 1920x960 PNG centred leaves 60 px above and below, so
            // (10,70) is red while y 40 and y 1040 show the blue clip.
            AssertColor(clip, 1920, 960, 540, 255, 0, 0);
            AssertColor(clip, 1920, 10, 70, 255, 0, 0);
            AssertColor(clip, 1920, 960, 40, 0, 0, 255);
            AssertColor(clip, 1920, 960, 1040, 0, 0, 255);
            // The default edited folder is not per test, so the output is removed to keep later
            // tests from seeing it.
            File.Delete(output);
        }

        [Fact]
        public void ReportsFfmpegErrorWithoutCompleting()
        {
            string outDir = TestEnvironment.NewDir("editados");
            Set("Carpeta Editados", outDir);

            // A missing input fails inside ffmpeg. Exactly one error carries ffmpeg's "No such
            // file" text, and completion never fires.
            var (_, errores, completo) = Render(Path.Combine(_fx.Dir, "no-existe.mp4"));
            Assert.False(completo);
            Assert.Contains("No such file", Assert.Single(errores));

            // A render that ffmpeg itself fails leaves neither the temporary nor the final file.
            Set("Plantilla png", Path.Combine(_fx.Dir, "no-existe.png"));
            (_, errores, completo) = Render(_fx.Clip);
            Assert.False(completo);
            // The single error names the missing PNG, and the output folder stays empty.
            Assert.Contains("no-existe.png", Assert.Single(errores));
            Assert.Empty(Directory.GetFiles(outDir));
        }
    }
}
