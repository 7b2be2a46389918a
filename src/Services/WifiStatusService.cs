using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Sysavan.Services
{
    /// <summary>
    /// Estado de la conexión Wi-Fi de un adaptador, tal como lo muestran las vistas.
    /// </summary>
    public class WifiStatus
    {
        public string Ssid { get; set; } = string.Empty;
        public string State { get; set; } = "Desconectado";
        public string Signal { get; set; } = "Sin señal";
        public bool IsCameraConnected { get; set; }
    }

    /// <summary>
    /// Lee los adaptadores inalámbricos y su conexión con "netsh wlan show interfaces".
    /// </summary>
    public static class WifiStatusService
    {
        /// <summary>
        /// Names of the wireless interfaces netsh lists; empty when there is none or netsh fails.
        /// </summary>
        public static List<string> DetectAdapters()
        {
            var adapters = new List<string>();
            foreach (var iface in ReadInterfaces())
            {
                adapters.Add(iface["name"]);
            }
            return adapters;
        }

        /// <summary>
        /// Status of the named interface, or of the first one when adapter is null. An unknown
        /// interface or a netsh failure gives a disconnected status.
        /// </summary>
        public static WifiStatus GetWifiStatus(string adapter = null)
        {
            var status = new WifiStatus();
            foreach (var iface in ReadInterfaces())
            {
                if (adapter != null && !string.Equals(iface["name"], adapter, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                iface.TryGetValue("state", out string state);
                // Exact match, so "disconnected" / "desconectado" do not count as connected.
                if (string.Equals(state, "connected", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(state, "conectado", StringComparison.OrdinalIgnoreCase))
                {
                    status.IsCameraConnected = true;
                    status.State = "Conectado";
                    if (iface.TryGetValue("ssid", out string ssid)) status.Ssid = ssid;
                    if (iface.TryGetValue("signal", out string signal) && signal.Length > 0) status.Signal = signal;
                }
                break;
            }
            return status;
        }

        /// <summary>
        /// One dictionary per interface block (each starts at its Name/Nombre line), with the keys
        /// name, state, ssid and signal as present. Labels are compared whole, so "BSSID" or
        /// "Estado de la red hospedada" are not taken for "SSID" or "Estado".
        /// </summary>
        private static List<Dictionary<string, string>> ReadInterfaces()
        {
            var result = new List<Dictionary<string, string>>();
            if (RunNetsh("wlan show interfaces", out string output) != 0) return result;

            Dictionary<string, string> current = null;
            foreach (var line in output.Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string label = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();

                string key;
                switch (label.ToLowerInvariant())
                {
                    case "name": case "nombre": key = "name"; break;
                    case "state": case "estado": key = "state"; break;
                    case "ssid": key = "ssid"; break;
                    case "signal": case "señal": key = "signal"; break;
                    default: continue;
                }

                if (key == "name")
                {
                    current = new Dictionary<string, string>();
                    result.Add(current);
                }
                if (current != null && !current.ContainsKey(key))
                {
                    current[key] = value;
                }
            }
            return result;
        }

        /// <summary>
        /// Runs netsh with the given arguments and returns its exit code, or -1 when it cannot be
        /// started; output receives what it printed, or the error. Never throws.
        /// </summary>
        internal static int RunNetsh(string arguments, out string output)
        {
            try
            {
                var psi = new ProcessStartInfo("netsh", arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    // Windows' netsh writes in the console (OEM) code page; the stand-in in UTF-8.
                    StandardOutputEncoding = Environment.OSVersion.Platform == PlatformID.Win32NT
                        ? Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage)
                        : Encoding.UTF8
                };
                using (var process = Process.Start(psi))
                {
                    output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                output = ex.Message;
                return -1;
            }
        }
    }
}
