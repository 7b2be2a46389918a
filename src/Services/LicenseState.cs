/*
 * Holds license and device details as nine plain string properties, including the expiry and
 * last-validation values, which are kept as text rather than typed as dates.
 */
using Newtonsoft.Json;

namespace Sysavan.Services
{
    public class LicenseState
    {
        public string Serial { get; set; }
        public string Email { get; set; }
        public string Estado { get; set; }
        public string TokenStatus { get; set; }
        public string Expiracion { get; set; }
        public string UltimaValidacion { get; set; }
        public string MacAddress { get; set; }
        public string Uuid { get; set; }
        public string Hostname { get; set; }
    }
}
