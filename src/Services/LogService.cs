/*
 * Appends timestamped, level-tagged entries to one app log file, kept in the system directory from
 * ConfigService or in the temp folder if that lookup throws. Writes and cleanup take the same
 * lock, so entries from different threads do not interleave. The public helpers format info,
 * warning, error and FFmpeg entries and pass them to WriteLog. Other methods clear an aged log,
 * return its last lines, or open it in Notepad. Failures are swallowed or printed rather than
 * thrown to callers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Sysavan.Services
{
    public static class LogService
    {
        private static readonly object _lock = new object();

        public static string GetLogFilePath()
        {
            try
            {
                return Path.Combine(ConfigService.GetSystemDir(), "app.log");
            }
            catch 
            {
                return Path.Combine(Path.GetTempPath(), "sysavan_app.log");
            }
        }

        /// <summary>
        /// Elimina y limpia el archivo de logs si tiene más de 7 días de antigüedad
        /// </summary>
        public static void CleanupOldLogs(int maxDays = 7)
        {
            lock (_lock)
            {
                try
                {
                    string logFile = GetLogFilePath();
                    if (!File.Exists(logFile)) return;

                    var info = new FileInfo(logFile);
                    // Either timestamp reaching maxDays triggers a reset. With the default of 7, a
                    // log created 8 days ago is cleared even if it was written to today.
                    if ((DateTime.Now - info.LastWriteTime).TotalDays >= maxDays || 
                        (DateTime.Now - info.CreationTime).TotalDays >= maxDays)
                    {
                        File.WriteAllText(logFile, string.Empty, Encoding.UTF8);
                        // Truncating keeps the original creation time, so it is reset here;
                        // otherwise the creation-time test would clear the log again on every
                        // call.
                        File.SetCreationTime(logFile, DateTime.Now);
                        // LogInfo takes _lock again on the same thread, which a C# lock allows, so
                        // this does not deadlock.
                        LogInfo($"Registro de logs limpiado automáticamente tras cumplirse el ciclo de {maxDays} días.");
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public static void LogInfo(string message)
        {
            WriteLog("INFO", message);
        }

        public static void LogWarning(string message)
        {
            WriteLog("WARN", message);
        }

        public static void LogError(string message, Exception ex = null)
        {
            string detail = message;
            if (ex != null)
            {
                // The exception details add line breaks, so one entry spans several lines and only
                // the first carries the timestamp.
                detail += $"\n[Excepción]: {ex.GetType().FullName}: {ex.Message}\n[Stack]: {ex.StackTrace}";
            }
            WriteLog("ERROR", detail);
        }

        public static void LogFFmpeg(string arguments, string output, int exitCode)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"[FFmpeg Executed] ExitCode: {exitCode}");
            sb.AppendLine($"Args: {arguments}");
            if (!string.IsNullOrWhiteSpace(output))
            {
                sb.AppendLine($"Output/Error:\n{output.Trim()}");
            }
            // The level depends on the exit code: 0 gives FFMPEG, and any other value gives
            // FFMPEG_ERROR.
            WriteLog(exitCode == 0 ? "FFMPEG" : "FFMPEG_ERROR", sb.ToString().TrimEnd());
        }

        private static void WriteLog(string level, string message)
        {
            lock (_lock)
            {
                try
                {
                    string logFile = GetLogFilePath();
                    string dir = Path.GetDirectoryName(logFile);
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                    string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    string fullMessage = $"[{timestamp}] [{level}] {message}";

                    // The file is opened in append mode and closed for each entry, so nothing
                    // stays buffered between calls.
                    using (StreamWriter sw = new StreamWriter(logFile, true, Encoding.UTF8))
                    {
                        sw.WriteLine(fullMessage);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public static void OpenLogFile()
        {
            try
            {
                string path = GetLogFilePath();
                if (!File.Exists(path))
                {
                    // Writing an entry creates the file, so Notepad opens an existing file.
                    LogInfo("Creando archivo de log inicial.");
                }

                // Intentar abrir con notepad del sistema
                Process.Start("notepad.exe", path);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error abriendo log: {ex.Message}");
            }
        }

        public static string ReadLastLogs(int lineCount = 50)
        {
            try
            {
                string path = GetLogFilePath();
                if (!File.Exists(path)) return "No hay registros disponibles aún.";

                var allLines = File.ReadAllLines(path, Encoding.UTF8);
                // Counts physical lines. With 120 lines and the default of 50, output starts at
                // index 70; shorter files are returned whole.
                int startIdx = Math.Max(0, allLines.Length - lineCount);

                var sb = new StringBuilder();
                for (int i = startIdx; i < allLines.Length; i++)
                {
                    sb.AppendLine(allLines[i]);
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                return $"Error leyendo logs: {ex.Message}";
            }
        }
    }
}
