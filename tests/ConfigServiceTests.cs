/*
 * Checks ConfigService's "Key: value" file: first-run defaults, how keys match, the clean-up done
 * on start, and the estimated length of a finished video. Every test works on the same file under
 * TestEnvironment.Home, and several put back the values they change.
 */
using System.IO;
using System.Linq;
using Sysavan.Services;
using Xunit;

namespace Sysavan.Tests
{
    public class ConfigServiceTests
    {
        private static string[] ConfigLines() => File.ReadAllLines(ConfigService.GetConfigFilePath());

        [Fact]
        public void FirstRunWritesDefaults()
        {
            // Deleting the file makes EnsureDefaultConfig act as on a first run. It writes the
            // default lines and also creates efectos.json and lan.xml in the same folder.
            File.Delete(ConfigService.GetConfigFilePath());
            ConfigService.EnsureDefaultConfig();

            string[] lines = ConfigLines();
            Assert.StartsWith(Path.Combine(TestEnvironment.Home, "Documents", "Sysavan Software"), ConfigService.GetConfigFilePath());
            Assert.Contains("FPS: 240", lines);
            Assert.Contains("Compresión de video: Más rápido, menos compresión", lines);
            Assert.Contains("WiFi Password: 12345678", lines);
            Assert.Equal(ConfigService.GetDefaultEditedDir(), ConfigService.ReadConfig("Carpeta Editados"));
            Assert.True(File.Exists(Path.Combine(ConfigService.GetConfigDir(), "efectos.json")));
            Assert.Contains("<name>Sysavan_HOTSPOT</name>", File.ReadAllText(Path.Combine(ConfigService.GetConfigDir(), "lan.xml")));
        }

        [Fact]
        public void KeysMatchWithoutAccentsOrCaseAndValuesKeepColons()
        {
            // The value holds two colons, and reading it back whole shows that only the first
            // colon on a line separates key from value.
            ConfigService.UpdateConfig("Carpeta Drive Local", @"C:\Drive:Videos");
            Assert.Equal(@"C:\Drive:Videos", ConfigService.ReadConfig("CARPETA DRIVE LOCAL"));

            ConfigService.UpdateConfig("Duracion", "12");
            Assert.Equal("12", ConfigService.ReadConfig("DURACIÓN"));
            // Writing under Duracion must replace the existing Duración line rather than add one,
            // because keys match without accents.
            Assert.Single(ConfigLines(), l => l.StartsWith("Duracion:") || l.StartsWith("Duración:"));
            ConfigService.UpdateConfig("Duración", "10");
            ConfigService.UpdateConfig("Carpeta Drive Local", "");
        }

        [Fact]
        public void StartForcesServicesOffAndDropsDuplicateKeys()
        {
            ConfigService.UpdateConfig("servidor local", "si");
            ConfigService.UpdateConfig("sincronizar drive", "si");
            // These lines add two more FPS keys in other case plus a blank line. After the start
            // clean-up, one fps line must remain and still read 240, not 60 or 30, and no blank
            // line may be left.
            File.AppendAllLines(ConfigService.GetConfigFilePath(), new[] { "fps: 60", "", "FPS: 30" });

            ConfigService.EnsureDefaultConfig();

            Assert.Equal("no", ConfigService.ReadConfig("servidor local"));
            Assert.Equal("no", ConfigService.ReadConfig("sincronizar drive"));
            string[] lines = ConfigLines();
            Assert.Single(lines, l => l.ToLowerInvariant().StartsWith("fps:"));
            Assert.Equal("240", ConfigService.ReadConfig("FPS"));
            Assert.DoesNotContain("", lines);
        }

        [Fact]
        public void EstimatedLengthFollowsSpeedsAndBoomerang()
        {
            string efectos = Path.Combine(ConfigService.GetConfigDir(), "efectos.json");
            string original = File.ReadAllText(efectos);
            try
            {
                // Ten tenths of the clip: the first two play at 0.50 and so last 2 s each of a 10
                // s take, and seven play at 1.00 for 1 s each, 11 s in all. The expected 12 s thus
                // leaves one second for the last line, whose speed is x.
                var lines = Enumerable.Range(0, 10).Select(i => $"0.{i} 0.{i + 1} " + (i < 2 ? "0.50" : "1.00")).ToArray();
                lines[9] = "0.9 1.0 x";
                File.WriteAllLines(efectos, lines);
                ConfigService.UpdateConfig("Duración", "10");
                ConfigService.UpdateConfig("Efecto boomerang", "0");
                Assert.Equal(12.0, ConfigService.GetDuracionFinalVideoEstimada());

                ConfigService.UpdateConfig("Efecto boomerang", "1");
                Assert.Equal(24.0, ConfigService.GetDuracionFinalVideoEstimada());

                // A negative duration and one written with a decimal comma are both expected to
                // give the same 24 s as 10 s.
                ConfigService.UpdateConfig("Duración", "-3");
                Assert.Equal(24.0, ConfigService.GetDuracionFinalVideoEstimada());

                ConfigService.UpdateConfig("Duración", "12,5");
                Assert.Equal(24.0, ConfigService.GetDuracionFinalVideoEstimada());
            }
            finally
            {
                File.WriteAllText(efectos, original);
                ConfigService.UpdateConfig("Duración", "10");
                ConfigService.UpdateConfig("Efecto boomerang", "0");
            }
        }
    }
}
