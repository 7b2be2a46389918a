using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Sysavan.Services
{
    /// <summary>
    /// Activación y comprobación de la licencia. El servidor recibe por POST un JSON con Serial,
    /// Email, MacAddress, Uuid y Hostname en &lt;url&gt;/activar o &lt;url&gt;/validar; si acepta,
    /// responde un LicenseState en JSON; si rechaza, un código de error con {"message": "..."}.
    /// </summary>
    public static class ValidationService
    {
        private static readonly string DefaultLicenseUrl = "https://licencias.example/api";
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        private static string LicenseUrl
        {
            get
            {
                string url = ConfigService.ReadConfig("url licencias");
                return string.IsNullOrWhiteSpace(url) ? DefaultLicenseUrl : url;
            }
        }

        private static string StateFilePath
        {
            get { return Path.Combine(ConfigService.GetSystemDir(), "licencia.json"); }
        }

        /// <summary>
        /// La licencia guardada, o null si no hay ninguna o no se puede leer.
        /// </summary>
        public static LicenseState LoadLocalState()
        {
            try
            {
                string path = StateFilePath;
                if (!File.Exists(path)) return null;
                return JsonConvert.DeserializeObject<LicenseState>(File.ReadAllText(path, Encoding.UTF8));
            }
            catch (Exception ex)
            {
                LogService.LogWarning("No se pudo leer la licencia guardada: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// True solo si la licencia guardada está "activada", no ha caducado (una Expiracion vacía
        /// es permanente) y pertenece a este equipo.
        /// </summary>
        public static bool IsLocallyValid()
        {
            var state = LoadLocalState();
            if (state == null || state.Estado != "activada") return false;

            // Se interpreta como lo hacen las vistas; una fecha que no se puede leer no pasa.
            if (!string.IsNullOrEmpty(state.Expiracion))
            {
                if (!DateTime.TryParse(state.Expiracion, out DateTime exp) || exp <= DateTime.Now) return false;
            }

            return state.Uuid == new LicenseService().GenerateHardwareId();
        }

        /// <summary>
        /// Activa la licencia en el servidor y guarda el estado aceptado. Un rechazo lanza una
        /// excepción "API_REJECT:" + mensaje del servidor.
        /// </summary>
        public static async Task<LicenseState> ActivateLicenseAsync(string serial, string email)
        {
            var result = await RequestAsync("activar", serial, email);
            if (result.Accepted == null)
            {
                throw new Exception("API_REJECT:" + (result.Refusal ?? "El servidor de licencias rechazó la activación."));
            }
            Console.WriteLine("[ValidationService] Licencia activada: " + result.Accepted.Estado);
            return result.Accepted;
        }

        /// <summary>
        /// Vuelve a validar la licencia guardada. Un rechazo cambia su Estado; sin conexión la deja
        /// como está. Nunca lanza excepciones.
        /// </summary>
        public static async Task SyncSilentAsync()
        {
            var local = LoadLocalState();
            if (local == null) return;

            try
            {
                var result = await RequestAsync("validar", local.Serial, local.Email);
                if (result.Accepted == null)
                {
                    local.Estado = result.Refusal ?? "desactivada";
                    SaveLocalState(local);
                    LogService.LogWarning("Licencia rechazada por el servidor: " + local.Estado);
                }
            }
            catch (Exception ex)
            {
                LogService.LogWarning("No se pudo sincronizar la licencia: " + ex.Message);
            }
        }

        /// <summary>
        /// Envía la solicitud. Si el servidor acepta, guarda y devuelve el estado con los datos de
        /// este equipo; si rechaza, devuelve su mensaje (null si no trae uno).
        /// </summary>
        private static async Task<(LicenseState Accepted, string Refusal)> RequestAsync(string action, string serial, string email)
        {
            string mac = GetMacAddress();
            string uuid = new LicenseService().GenerateHardwareId();
            string hostname = Environment.MachineName;
            string json = JsonConvert.SerializeObject(new { Serial = serial, Email = email, MacAddress = mac, Uuid = uuid, Hostname = hostname });

            HttpResponseMessage response;
            try
            {
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                response = await client.PostAsync(LicenseUrl.TrimEnd('/') + "/" + action, content);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                throw new Exception("No se pudo conectar con el servidor de licencias. Verifique su conexión a internet e intente de nuevo.", ex);
            }

            using (response)
            {
                string body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    string message = null;
                    try
                    {
                        message = (string)JObject.Parse(body)["message"];
                    }
                    catch (JsonException) { }
                    return (null, message);
                }

                var state = JsonConvert.DeserializeObject<LicenseState>(body);
                state.MacAddress = mac;
                state.Uuid = uuid;
                state.Hostname = hostname;
                state.UltimaValidacion = DateTime.Now.ToString("o");
                SaveLocalState(state);
                return (state, null);
            }
        }

        private static void SaveLocalState(LicenseState state)
        {
            File.WriteAllText(StateFilePath, JsonConvert.SerializeObject(state, Formatting.Indented), Encoding.UTF8);
        }

        private static string GetMacAddress()
        {
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            return nic?.GetPhysicalAddress().ToString() ?? "";
        }
    }
}
