/*
 * Checks a license key by hashing this machine's processor ID with a fixed salt through SHA-256
 * and comparing the lowercase hex digest to the key. GenerateHardwareId returns the same ID the
 * check uses. Blank keys and any failure give false.
 */
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace Sysavan.Services
{
    public class LicenseService
    {
        private const string MagicSalt = "YOUR_LICENSE_SALT";

        public bool ValidateLicense(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey)) return false;
            
            try 
            {
                string hardwareId = GetHardwareId();
                string expectedHash = GenerateHash(hardwareId + MagicSalt);
                
                // The comparison is ordinal and case-sensitive, so a key written in uppercase hex
                // does not match.
                return licenseKey == expectedHash;
            }
            catch 
            { 
                return false; 
            }
        }

        public string GenerateHardwareId()
        {
            return GetHardwareId();
        }

        private string GetHardwareId()
        {
            try
            {
                // If the query returns no rows, the empty string is returned and hashed.
                string hardwareId = "";
                using (var searcher = new ManagementObjectSearcher("Select ProcessorId From Win32_processor"))
                {
                    foreach(ManagementObject wmi in searcher.Get())
                    {
                        hardwareId = wmi["ProcessorId"].ToString();
                        // Only the first processor row is used.
                        break; 
                    }
                }
                return hardwareId;
            }
            catch 
            { 
                return "UNKNOWN_HARDWARE_ID"; 
            }
        }

        private string GenerateHash(string input)
        {
            using (var sha256 = SHA256.Create())
            {
                var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
                var sb = new StringBuilder();
                foreach (var b in bytes)
                {
                    // Each byte becomes two lowercase hex digits, so the 32-byte digest becomes a
                    // 64-character string.
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }
}
