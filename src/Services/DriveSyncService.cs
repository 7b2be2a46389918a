/*
 * Copies finished .mp4 videos from the edited-videos folder into a local Drive folder named in the
 * settings. Start launches a background loop that calls SyncOnce every 20 seconds until Stop
 * cancels its token. TriggerSyncNow runs one extra pass on the thread pool, and that pass can
 * overlap a pass from the loop. Each pass reads its settings again, so turning the sync setting on
 * or off takes effect on the next pass without a restart.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sysavan.Services
{
    /// <summary>
    /// Sincroniza automáticamente los videos de salida finales (.mp4) hacia la carpeta de Drive configurada.
    /// </summary>
    public static class DriveSyncService
    {
        /// <summary>
        /// Guards _isRunning and _cts so that Start and Stop cannot interleave and launch two loops
        /// from the same state.
        /// </summary>
        private static readonly object _lock = new object();
        private static bool _isRunning = false;
        private static CancellationTokenSource _cts;

        public static bool IsRunning
        {
            get
            {
                lock (_lock)
                {
                    return _isRunning;
                }
            }
        }

        public static void Start()
        {
            lock (_lock)
            {
                if (_isRunning) return;
                _cts = new CancellationTokenSource();
                _isRunning = true;
                var token = _cts.Token;
                // The token is captured before the lambda, so the loop keeps the source it was
                // started with even after Stop sets _cts to null.
                Task.Run(() => SyncLoopAsync(token));
                Console.WriteLine("[DriveSync] Servicio de sincronización iniciado.");
            }
        }

        public static void Stop()
        {
            lock (_lock)
            {
                if (!_isRunning) return;
                // Cancelling wakes the loop from Task.Delay, which ends it. A SyncOnce call
                // already in progress still runs to completion.
                _cts?.Cancel();
                _isRunning = false;
                _cts = null;
                Console.WriteLine("[DriveSync] Servicio de sincronización detenido.");
            }
        }

        public static void TriggerSyncNow()
        {
            // Does not check IsRunning or the lock. The pass still returns early unless sync is
            // enabled in the settings.
            Task.Run(() => SyncOnce());
        }

        private static async Task SyncLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    SyncOnce();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[DriveSync] Error en ciclo de sincronización: {ex.Message}");
                }

                // Esperar 20 segundos antes del siguiente escaneo
                try
                {
                    // With a cancelled token, Task.Delay throws TaskCanceledException, which is
                    // how the loop exits without waiting out the rest of the 20 seconds.
                    await Task.Delay(20000, token);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
        }

        public static void SyncOnce()
        {
            try
            {
                string syncEnabled = ConfigService.ReadConfig("sincronizar drive");
                // Only the value "si", in any case, enables copying. ConfigService forces this
                // setting to "no" at every startup, so sync stays off until something calls
                // UpdateConfig.
                if (!string.Equals(syncEnabled, "si", StringComparison.OrdinalIgnoreCase))
                {
                    return; // Deshabilitado en configuración
                }

                // This key is not among the defaults ConfigService writes, so it reads as null and
                // every pass returns here until it is set.
                string driveDir = ConfigService.ReadConfig("Carpeta Drive Local");
                if (string.IsNullOrWhiteSpace(driveDir) || !Directory.Exists(driveDir))
                {
                    return; // Carpeta de Drive inválida o no configurada
                }

                string editedDir = ConfigService.ReadConfig("Carpeta Editados");
                if (string.IsNullOrWhiteSpace(editedDir) || !Directory.Exists(editedDir))
                {
                    // Fallback a directorio predeterminado local
                    string personalDocs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    // This path is built by hand instead of calling
                    // ConfigService.GetDefaultEditedDir, so it is never created here. If neither
                    // candidate folder exists, the pass ends.
                    string newEdited = Path.Combine(personalDocs, "Sysavan Software", "output", "Editado");
                    if (Directory.Exists(newEdited))
                    {
                        editedDir = newEdited;
                    }
                    else
                    {
                        string oldEdited = Path.Combine(personalDocs, "Evo 360 Software", "output", "Editado");
                        if (Directory.Exists(oldEdited))
                        {
                            editedDir = oldEdited;
                        }
                        else
                        {
                            return;
                        }
                    }
                }

                var videoFiles = Directory.GetFiles(editedDir, "*.mp4")
                    .Select(f => new FileInfo(f))
                    .Where(f =>
                    {
                        try
                        {
                            // Files under 1024 bytes are skipped as incomplete output. A file that
                            // disappears while being checked is also treated as not eligible.
                            if (!f.Exists || f.Length < 1024) return false;
                            string name = f.Name.ToLowerInvariant();
                            // Solo sincronizar archivos finales de salida que comienzan con "cp_" y no son temporales
                            return name.StartsWith("cp_") &&
                                   !name.Contains("_temp") &&
                                   !name.Contains("_boomerang") &&
                                   !name.Contains("nucleo") &&
                                   !name.Contains("_preview") &&
                                   !name.Contains("thumb");
                        }
                        catch { return false; }
                    })
                    .ToList();

                foreach (var file in videoFiles)
                {
                    string destPath = Path.Combine(driveDir, file.Name);
                    // Copiar si no existe o si el tamaño de archivo cambió
                    var destInfo = new FileInfo(destPath);
                    // Change detection uses size only. A file rewritten at the same size is not
                    // copied again.
                    if (!destInfo.Exists || destInfo.Length != file.Length)
                    {
                        try
                        {
                            // Validar que el archivo de origen ya terminó de escribirse y no está bloqueado
                            using (var testStream = file.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                            }

                            // Overwrites the destination, so an earlier partial copy at a
                            // different size gets replaced.
                            File.Copy(file.FullName, destPath, true);
                            Console.WriteLine($"[DriveSync] Video final copiado a Drive: {file.Name}");
                        }
                        catch (IOException)
                        {
                            // Archivo siendo escrito o bloqueado por encoder de video
                        }
                        catch (Exception ex)
                        {
                            // Errors are handled one file at a time, so one failed copy does not
                            // stop the rest. An IOException is skipped silently, and that file is
                            // tried again on the next pass.
                            Console.WriteLine($"[DriveSync] Error copiando {file.Name}: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DriveSync] Error general de sincronización: {ex.Message}");
            }
        }
    }
}
