using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Sysavan.Services
{
    /// <summary>
    /// Controla la GoPro por su API HTTP de Wi-Fi (gpControl): órdenes en el puerto 80 y
    /// archivos en el puerto 8080 de la dirección guardada en "ip camara".
    /// </summary>
    public class CameraControlService
    {
        // Short, so a missing camera fails within seconds. The camera sits on its own Wi-Fi,
        // so no proxy is used.
        private static readonly HttpClient _commandClient = new HttpClient(new HttpClientHandler { UseProxy = false })
        {
            Timeout = TimeSpan.FromSeconds(5)
        };

        // No overall timeout: a long clip takes minutes to transfer.
        private static readonly HttpClient _downloadClient = new HttpClient(new HttpClientHandler { UseProxy = false })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        // Camera codes of the values CamaraView saves, by setting ID: 2 resolution, 3 frame
        // rate, 4 field of view.
        private static readonly Dictionary<string, string> ResolutionCodes = new Dictionary<string, string> { { "1080p", "9" }, { "720p", "12" } };
        private static readonly Dictionary<string, string> FpsCodes = new Dictionary<string, string> { { "240", "0" }, { "120", "1" }, { "60", "5" } };
        private static readonly Dictionary<string, string> FovCodes = new Dictionary<string, string> { { "Wide", "0" }, { "Linear", "4" }, { "Superview", "3" } };

        /// <summary>
        /// Pone la cámara en modo video, aplica la configuración guardada y pulsa el obturador.
        /// Devuelve false, sin lanzar, si la cámara no responde o rechaza el obturador.
        /// </summary>
        public async Task<bool> StartRecordingAsync()
        {
            try
            {
                await SendAsync("/gp/gpControl/command/mode?p=0");
                await ApplySettingAsync("2", ConfigService.ReadConfig("Resolución"), ResolutionCodes);
                await ApplySettingAsync("3", ConfigService.ReadConfig("FPS"), FpsCodes);
                await ApplySettingAsync("4", ConfigService.ReadConfig("FOV"), FovCodes);

                if (!await SendAsync("/gp/gpControl/command/shutter?p=1"))
                {
                    LogService.LogError("La cámara rechazó la orden de iniciar la grabación.");
                    return false;
                }
                Console.WriteLine("[CameraControlService] Grabación iniciada.");
                return true;
            }
            catch (Exception ex)
            {
                LogService.LogError("No se pudo iniciar la grabación en la cámara: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Suelta el obturador. Lanza si la cámara no responde o rechaza la orden.
        /// </summary>
        public async Task StopRecordingAsync()
        {
            if (!await SendAsync("/gp/gpControl/command/shutter?p=0"))
            {
                throw new Exception("La cámara rechazó la orden de detener la grabación.");
            }
            Console.WriteLine("[CameraControlService] Grabación detenida.");
        }

        /// <summary>
        /// Descarga el último .MP4 de la cámara a dir con su propio nombre, informando
        /// progress(bytesLeídos, bytesTotales), y devuelve la ruta guardada.
        /// </summary>
        public async Task<string> DownloadLastVideoAsync(string dir, Action<long, long> progress)
        {
            string mediaUrl = "http://" + GetCameraIp() + ":8080";
            JObject list;
            try
            {
                list = JObject.Parse(await _commandClient.GetStringAsync(mediaUrl + "/gp/gpMediaList"));
            }
            catch (Exception ex)
            {
                throw new Exception("No se pudo leer la lista de archivos de la cámara: " + ex.Message, ex);
            }

            // Folders and the files in them are listed oldest first, so the newest video is the
            // last .MP4.
            var last = (list["media"] ?? new JArray())
                .SelectMany(d => d["fs"].Select(f => new { Folder = (string)d["d"], Name = (string)f["n"] }))
                .LastOrDefault(f => f.Name.EndsWith(".MP4", StringComparison.OrdinalIgnoreCase));
            if (last == null)
            {
                throw new Exception("No hay ningún video en la cámara.");
            }

            string path = Path.Combine(dir, last.Name);
            try
            {
                using (var response = await _downloadClient.GetAsync(mediaUrl + "/videos/DCIM/" + last.Folder + "/" + last.Name, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    long total = response.Content.Headers.ContentLength ?? -1;
                    using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var output = new FileStream(path, FileMode.Create, FileAccess.Write))
                    {
                        var buffer = new byte[81920];
                        long read = 0;
                        int n;
                        while ((n = await input.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, n).ConfigureAwait(false);
                            read += n;
                            progress?.Invoke(read, total);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A half-written clip is removed so it is not taken for a recording.
                File.Delete(path);
                LogService.LogError("Falló la descarga de " + last.Name + ": " + ex.Message);
                throw new Exception("Falló la transferencia del video " + last.Name + ": " + ex.Message, ex);
            }

            Console.WriteLine("[CameraControlService] Video descargado en " + path);
            return path;
        }

        /// <summary>
        /// A value with no camera code (not offered by CamaraView) is left as the camera has it.
        /// A rejected setting is only logged, so the shutter still decides the result.
        /// </summary>
        private static async Task ApplySettingAsync(string id, string value, Dictionary<string, string> codes)
        {
            if (value == null || !codes.TryGetValue(value, out string code)) return;
            if (!await SendAsync("/gp/gpControl/setting/" + id + "/" + code))
            {
                LogService.LogWarning("La cámara rechazó el ajuste " + id + " = " + value + ".");
            }
        }

        private static async Task<bool> SendAsync(string command)
        {
            using (var response = await _commandClient.GetAsync("http://" + GetCameraIp() + command))
            {
                return response.IsSuccessStatusCode;
            }
        }

        private static string GetCameraIp()
        {
            string ip = ConfigService.ReadConfig("ip camara");
            return string.IsNullOrWhiteSpace(ip) ? "10.5.5.9" : ip;
        }
    }
}
