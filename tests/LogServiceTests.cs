/*
 * Writes an error and an ffmpeg entry through LogService and reads them back. It then checks that
 * CleanupOldLogs empties the log only when the file's last write time is older than the given
 * number of days.
 */
using System;
using System.IO;
using Sysavan.Services;
using Xunit;

namespace Sysavan.Tests
{
    public class LogServiceTests
    {
        [Fact]
        public void LinesReadBackAndOldLogEmptied()
        {
            LogService.LogError("Fallo de prueba", new InvalidOperationException("detalle"));
            LogService.LogFFmpeg("-i entrada.mp4", "salida de error", 1);
            string logs = LogService.ReadLastLogs(10);
            Assert.Contains("[ERROR] Fallo de prueba", logs);
            Assert.Contains("System.InvalidOperationException: detalle", logs);
            Assert.Contains("[FFMPEG_ERROR] [FFmpeg Executed] ExitCode: 1", logs);

            string path = LogService.GetLogFilePath();
            LogService.CleanupOldLogs(7);
            Assert.Contains("Fallo de prueba", File.ReadAllText(path));

            // Backdating by 8 days crosses the 7-day limit; afterwards the old entries are gone
            // and a line containing "limpiado" is read instead.
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-8));
            LogService.CleanupOldLogs(7);
            Assert.DoesNotContain("Fallo de prueba", File.ReadAllText(path));
            Assert.Contains("limpiado", LogService.ReadLastLogs());
        }
    }
}
