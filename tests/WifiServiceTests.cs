/*
 * Tests WifiStatusService and WifiHotspotService by putting the netsh under stubs/netsh first on
 * PATH and steering its output through NETSH_* environment variables. The constructor saves those
 * variables and finds the stubs folder by walking up from the test binary folder. It also points
 * NETSH_STATE at a fresh file where hosted-network settings end up, and Dispose puts every saved
 * value back. The status test runs once with English and once with Spanish output. Another test
 * empties PATH to show that both services give negative results without throwing.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Sysavan.Services;
using Xunit;

namespace Sysavan.Tests
{
    /// <summary>
    /// Runs the services against the stand-in netsh (stubs/netsh), put first on PATH for each
    /// test; PATH and the stand-in's variables are restored afterwards.
    /// </summary>
    public class WifiServiceTests : IDisposable
    {
        /// <summary>
        /// PATH must stay at index 0, since the constructor prepends to _saved[0].
        /// </summary>
        private static readonly string[] Vars = { "PATH", "NETSH_STATE", "NETSH_SSID", "NETSH_SIGNAL", "NETSH_LANG" };
        private readonly string[] _saved = new string[Vars.Length];
        private readonly string _state;

        public WifiServiceTests()
        {
            for (int i = 0; i < Vars.Length; i++) _saved[i] = Environment.GetEnvironmentVariable(Vars[i]);

            // The search walks up one parent folder at a time until a folder holding
            // stubs/netsh/netsh is found.
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "netsh", "netsh"))) dir = Path.GetDirectoryName(dir);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs", "netsh") + Path.PathSeparator + _saved[0]);

            _state = Path.Combine(TestEnvironment.NewDir("netsh"), "hostednetwork.state");
            Environment.SetEnvironmentVariable("NETSH_STATE", _state);
            // Clearing these starts each test with no SSID, signal or language set, whatever the
            // surrounding environment held.
            Environment.SetEnvironmentVariable("NETSH_SSID", null);
            Environment.SetEnvironmentVariable("NETSH_SIGNAL", null);
            Environment.SetEnvironmentVariable("NETSH_LANG", null);
        }

        public void Dispose()
        {
            for (int i = 0; i < Vars.Length; i++) Environment.SetEnvironmentVariable(Vars[i], _saved[i]);
        }

        [Theory]
        [InlineData("en")]
        [InlineData("es")]
        public void ReadsAdapterAndItsStatus(string lang)
        {
            Environment.SetEnvironmentVariable("NETSH_LANG", lang);

            // Exactly one adapter, Wi-Fi, is reported in either language.
            Assert.Equal(new[] { "Wi-Fi" }, WifiStatusService.DetectAdapters());

            // Disconnected: "disconnected"/"desconectado" is not connected, and the hosted network
            // line ("Estado de la red hospedada") does not replace the state.
            var status = WifiStatusService.GetWifiStatus();
            Assert.False(status.IsCameraConnected);
            Assert.Equal("Desconectado", status.State);
            Assert.Equal("Sin señal", status.Signal);
            Assert.Equal("", status.Ssid);

            // Connected: the SSID is not overwritten by the BSSID line that follows it.
            Environment.SetEnvironmentVariable("NETSH_SSID", "GP_CAMARA");
            Environment.SetEnvironmentVariable("NETSH_SIGNAL", "87%");
            // Naming the adapter reads the same Wi-Fi adapter explicitly.
            status = WifiStatusService.GetWifiStatus("Wi-Fi");
            Assert.True(status.IsCameraConnected);
            Assert.Equal("Conectado", status.State);
            Assert.Equal("GP_CAMARA", status.Ssid);
            Assert.Equal("87%", status.Signal);

            // An adapter netsh does not list reads as disconnected.
            Assert.False(WifiStatusService.GetWifiStatus("Otro").IsCameraConnected);
        }

        [Fact]
        public void WithoutNetshNothingIsFoundAndNothingThrows()
        {
            Environment.SetEnvironmentVariable("PATH", TestEnvironment.NewDir("empty-path"));
            Environment.SetEnvironmentVariable("NETSH_SSID", "GP_CAMARA");

            Assert.Empty(WifiStatusService.DetectAdapters());
            var status = WifiStatusService.GetWifiStatus();
            Assert.False(status.IsCameraConnected);
            Assert.Equal("Desconectado", status.State);
            Assert.Equal("Sin señal", status.Signal);

            // Without netsh the hotspot cannot start and reports as not running, and StopHotspot
            // returns without throwing.
            Assert.False(WifiHotspotService.StartHotspot(WifiHotspotService.DefaultSsid, WifiHotspotService.DefaultPassword));
            Assert.False(WifiHotspotService.IsRunning());
            WifiHotspotService.StopHotspot();
        }

        [Fact]
        public void HotspotStartsWithConfiguredPasswordAndStops()
        {
            string savedPass = ConfigService.ReadConfig("WiFi Password");
            try
            {
                // An empty WiFi Password setting still yields 12345678, while a non-empty one
                // replaces it, as the key in the state file shows.
                Assert.Equal("12345678", WifiHotspotService.DefaultPassword);
                ConfigService.UpdateConfig("WiFi Password", "");
                Assert.Equal("12345678", WifiHotspotService.DefaultPassword);
                ConfigService.UpdateConfig("WiFi Password", "clave prueba");

                Assert.False(WifiHotspotService.IsRunning());
                Assert.True(WifiHotspotService.StartHotspot(WifiHotspotService.DefaultSsid, WifiHotspotService.DefaultPassword));
                Assert.True(WifiHotspotService.IsRunning());
                string state = File.ReadAllText(_state);
                // The state file records the Sysavan_HOTSPOT SSID and the configured key, each on
                // a line ending in a newline.
                Assert.Contains("ssid=Sysavan_HOTSPOT\n", state);
                Assert.Contains("key=clave prueba\n", state);

                // The reported hotspot address must parse as IPv4.
                Assert.True(IPAddress.TryParse(WifiHotspotService.GetActiveHotspotIp(), out var ip));
                Assert.Equal(AddressFamily.InterNetwork, ip.AddressFamily);

                WifiHotspotService.StopHotspot();
                Assert.False(WifiHotspotService.IsRunning());

                // Spanish Windows reports the state as "Iniciado" / "No iniciado".
                Environment.SetEnvironmentVariable("NETSH_LANG", "es");
                // With Spanish output the stopped hotspot must still read as not running before it
                // is started again.
                Assert.False(WifiHotspotService.IsRunning());
                Assert.True(WifiHotspotService.StartHotspot(WifiHotspotService.DefaultSsid, WifiHotspotService.DefaultPassword));
                Assert.True(WifiHotspotService.IsRunning());
            }
            finally
            {
                // Restored in finally because this setting lives in the config file, not in the
                // variables Dispose restores.
                ConfigService.UpdateConfig("WiFi Password", savedPass);
            }
        }
    }
}
