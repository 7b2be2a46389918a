using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Sysavan.Services
{
    /// <summary>
    /// Red Wi-Fi local (red hospedada de Windows) por la que los invitados descargan sus videos.
    /// </summary>
    public static class WifiHotspotService
    {
        /// <summary>
        /// Nombre de la red, el mismo que el perfil lan.xml de ConfigService.
        /// </summary>
        public static string DefaultSsid => "Sysavan_HOTSPOT";

        /// <summary>
        /// The "WiFi Password" setting, or ConfigService's default when it is empty.
        /// </summary>
        public static string DefaultPassword
        {
            get
            {
                string pass = ConfigService.ReadConfig("WiFi Password");
                return string.IsNullOrWhiteSpace(pass) ? "12345678" : pass;
            }
        }

        /// <summary>
        /// Configures the hosted network with ssid and password and starts it; true when both
        /// netsh commands succeed.
        /// </summary>
        public static bool StartHotspot(string ssid, string password)
        {
            if (WifiStatusService.RunNetsh($"wlan set hostednetwork mode=allow ssid=\"{ssid}\" key=\"{password}\"", out string output) != 0)
            {
                LogService.LogError($"No se pudo configurar la red hospedada: {output.Trim()}");
                return false;
            }
            if (WifiStatusService.RunNetsh("wlan start hostednetwork", out output) != 0)
            {
                LogService.LogError($"No se pudo iniciar la red hospedada: {output.Trim()}");
                return false;
            }
            Console.WriteLine($"[WifiHotspotService] Red hospedada iniciada: {ssid}");
            return true;
        }

        /// <summary>
        /// Stops the hosted network. Never throws, since the main window calls it while closing.
        /// </summary>
        public static void StopHotspot()
        {
            if (WifiStatusService.RunNetsh("wlan stop hostednetwork", out string output) != 0)
            {
                LogService.LogWarning($"No se pudo detener la red hospedada: {output.Trim()}");
            }
        }

        /// <summary>
        /// Whether "netsh wlan show hostednetwork" reports the network as started.
        /// </summary>
        public static bool IsRunning()
        {
            if (WifiStatusService.RunNetsh("wlan show hostednetwork", out string output) != 0) return false;

            foreach (var line in output.Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string label = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                // Whole-value match, so "Not started" / "No iniciado" are not read as started.
                if ((label.Equals("Status", StringComparison.OrdinalIgnoreCase) || label.Equals("Estado", StringComparison.OrdinalIgnoreCase)) &&
                    (value.Equals("Started", StringComparison.OrdinalIgnoreCase) || value.Equals("Iniciado", StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// IPv4 address of the hosted network's adapter when it is up, else the first IPv4
        /// address of any up, non-loopback interface, else the loopback address.
        /// </summary>
        public static string GetActiveHotspotIp()
        {
            string first = null;
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                    // Descripción en Windows inglés y español del adaptador virtual de la red hospedada.
                    bool hosted = ni.Description.IndexOf("Hosted Network", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                  ni.Description.IndexOf("red hospedada", StringComparison.OrdinalIgnoreCase) >= 0;
                    foreach (var addr in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        if (hosted) return addr.Address.ToString();
                        if (first == null) first = addr.Address.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.LogError("No se pudo leer la IP de la red local", ex);
            }
            return first ?? "127.0.0.1";
        }
    }
}
