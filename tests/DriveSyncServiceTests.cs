/*
 * Fills an edited-videos folder with five files and runs one DriveSyncService pass with syncing
 * off, then one with it on, into a fresh Drive folder. With syncing off nothing is copied. With it
 * on only cp_final.mp4 arrives, leaving behind the original, the _temp and _boomerang variants,
 * and the 100-byte cp_vacio.mp4. The finally block turns syncing off and clears the Drive folder
 * setting even if the pass throws.
 */
using System.IO;
using Sysavan.Services;
using Xunit;

namespace Sysavan.Tests
{
    public class DriveSyncServiceTests
    {
        [Fact]
        public void CopiesOnlyFinalVideosWhileSyncIsOn()
        {
            string editados = TestEnvironment.NewDir("editados");
            string drive = TestEnvironment.NewDir("drive");
            foreach (var name in new[] { "cp_final.mp4", "original.mp4", "cp_final_temp.mp4", "cp_final_boomerang.mp4" })
            {
                File.WriteAllBytes(Path.Combine(editados, name), new byte[2048]);
            }
            File.WriteAllBytes(Path.Combine(editados, "cp_vacio.mp4"), new byte[100]);
            ConfigService.UpdateConfig("Carpeta Editados", editados);
            ConfigService.UpdateConfig("Carpeta Drive Local", drive);

            ConfigService.UpdateConfig("sincronizar drive", "no");
            DriveSyncService.SyncOnce();
            Assert.Empty(Directory.GetFiles(drive));

            ConfigService.UpdateConfig("sincronizar drive", "si");
            try
            {
                DriveSyncService.SyncOnce();
            }
            finally
            {
                ConfigService.UpdateConfig("sincronizar drive", "no");
                ConfigService.UpdateConfig("Carpeta Drive Local", "");
            }
            Assert.Equal(new[] { Path.Combine(drive, "cp_final.mp4") }, Directory.GetFiles(drive));
        }
    }
}
