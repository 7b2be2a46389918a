/*
 * Exercises ValidationService's licence activation, silent sync and local validity check, which
 * use the licence file in the system folder and the url licencias setting. Each test starts with
 * no licence file, and Dispose restores the file and URL that were there before; xUnit builds a
 * fresh instance per test. LicenseServerStandIn answers requests where a server is needed, and its
 * LastPath and LastBody show what the service sent. A free port with nothing listening acts as an
 * unreachable server. States are written directly as JSON through Store, and the LicenseService
 * hardware id ties a state to this machine.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sysavan.Services;
using Sysavan.Stubs;
using Xunit;

namespace Sysavan.Tests
{
    /// <summary>
    /// Every state written here fails the licence check for a reason of its own (expired,
    /// desactivada or another machine's Uuid).
    /// </summary>
    public class ValidationServiceTests : IDisposable
    {
        // Where ValidationService keeps the licence.
        private static readonly string StatePath = Path.Combine(ConfigService.GetSystemDir(), "licencia.json");

        private readonly string _savedState;
        private readonly string _savedUrl;

        public ValidationServiceTests()
        {
            // A null here records that no licence file existed, so Dispose deletes the file
            // instead of restoring it.
            _savedState = File.Exists(StatePath) ? File.ReadAllText(StatePath) : null;
            _savedUrl = ConfigService.ReadConfig("url licencias");
            // File.Delete does not throw for a missing file, so every test can start from no
            // licence this way.
            File.Delete(StatePath);
        }

        public void Dispose()
        {
            if (_savedState != null) File.WriteAllText(StatePath, _savedState);
            else File.Delete(StatePath);
            ConfigService.UpdateConfig("url licencias", _savedUrl ?? "");
        }

        private static string MachineId => new LicenseService().GenerateHardwareId();

        /// <summary>
        /// The state is activated and bound to this machine but expired, so the expiry alone makes
        /// it fail. Tests copy it and change fields so that it fails for another reason.
        /// </summary>
        private static LicenseState ExpiredState() => new LicenseState
        {
            Serial = "ABCD-1234-EFGH",
            Email = "cliente@example.com",
            Estado = "activada",
            Expiracion = "2020-01-01T00:00:00",
            Uuid = MachineId
        };

        private static void Store(LicenseState state) => File.WriteAllText(StatePath, JsonConvert.SerializeObject(state));

        [Fact]
        public async Task ActivationIsRefusedByTheStandInAndStoresNothing()
        {
            using (var server = new LicenseServerStandIn())
            {
                ConfigService.UpdateConfig("url licencias", server.Url);

                // The refusal surfaces as a plain Exception whose message is "API_REJECT:" plus
                // the server's message, and nothing is stored locally.
                var ex = await Assert.ThrowsAsync<Exception>(() => ValidationService.ActivateLicenseAsync("ABCD-1234-EFGH", "cliente@example.com"));

                Assert.Equal("API_REJECT:" + LicenseServerStandIn.RefusalMessage, ex.Message);
                Assert.Null(ValidationService.LoadLocalState());
                Assert.False(File.Exists(StatePath));
                // The request went to /api/activar carrying the serial, email, this machine's
                // Uuid, host name and a MacAddress field.
                Assert.Equal("/api/activar", server.LastPath);
                var sent = JObject.Parse(server.LastBody);
                Assert.Equal("ABCD-1234-EFGH", (string)sent["Serial"]);
                Assert.Equal("cliente@example.com", (string)sent["Email"]);
                Assert.Equal(MachineId, (string)sent["Uuid"]);
                Assert.Equal(Environment.MachineName, (string)sent["Hostname"]);
                Assert.NotNull((string)sent["MacAddress"]);
            }
        }

        [Fact]
        public async Task UnreachableServerGivesSpanishMessageAndSyncKeepsTheState()
        {
            // A port with nothing listening makes the connection fail.
            ConfigService.UpdateConfig("url licencias", "http://127.0.0.1:" + TestEnvironment.FreePort() + "/api");

            var ex = await Assert.ThrowsAsync<Exception>(() => ValidationService.ActivateLicenseAsync("ABCD-1234-EFGH", "cliente@example.com"));
            Assert.StartsWith("No se pudo conectar con el servidor de licencias", ex.Message);
            Assert.Null(ValidationService.LoadLocalState());

            Store(ExpiredState());
            string before = File.ReadAllText(StatePath);
            // A sync against an unreachable server leaves the stored licence unchanged byte for
            // byte.
            await ValidationService.SyncSilentAsync();
            Assert.Equal(before, File.ReadAllText(StatePath));
        }

        [Fact]
        public void IsLocallyValidRejectsMissingExpiredDeactivatedForeignAndUnreadableStates()
        {
            // With no file at all, the licence is invalid.
            Assert.False(ValidationService.IsLocallyValid());

            Store(ExpiredState());
            Assert.False(ValidationService.IsLocallyValid());

            var deactivated = ExpiredState();
            // Clearing the expiry leaves the desactivada status as the only reason to fail; the
            // foreign Uuid case below does the same.
            deactivated.Expiracion = "";
            deactivated.Estado = "desactivada";
            Store(deactivated);
            Assert.False(ValidationService.IsLocallyValid());

            var foreign = ExpiredState();
            foreign.Expiracion = "";
            foreign.Uuid = "OTRA-MAQUINA-" + MachineId;
            Store(foreign);
            Assert.False(ValidationService.IsLocallyValid());

            // Unparsable content loads as null rather than throwing, and counts as invalid.
            File.WriteAllText(StatePath, "esto no es json");
            Assert.Null(ValidationService.LoadLocalState());
            Assert.False(ValidationService.IsLocallyValid());
        }

        [Fact]
        public async Task SyncAgainstTheStandInTurnsEstadoToTheRefusal()
        {
            using (var server = new LicenseServerStandIn())
            {
                ConfigService.UpdateConfig("url licencias", server.Url);

                // With no stored licence, sync sends nothing: LastPath stays null and no file
                // appears.
                await ValidationService.SyncSilentAsync();
                Assert.Null(server.LastPath);
                Assert.False(File.Exists(StatePath));

                Store(ExpiredState());
                await ValidationService.SyncSilentAsync();

                Assert.Equal("/api/validar", server.LastPath);
                Assert.Equal("ABCD-1234-EFGH", (string)JObject.Parse(server.LastBody)["Serial"]);
                var state = ValidationService.LoadLocalState();
                // A refusal from validar replaces Estado with the server's message while serial
                // and email are kept, which leaves the licence invalid.
                Assert.Equal(LicenseServerStandIn.RefusalMessage, state.Estado);
                Assert.Equal("ABCD-1234-EFGH", state.Serial);
                Assert.Equal("cliente@example.com", state.Email);
                Assert.False(ValidationService.IsLocallyValid());
            }
        }
    }
}
