/*
 * Checks that LicenseService.ValidateLicense rejects an empty key, a whitespace-only key and a key
 * it does not accept.
 */
using Sysavan.Services;
using Xunit;

namespace Sysavan.Tests
{
    public class LicenseServiceTests
    {
        [Fact]
        public void EmptyOrWrongKeyIsRefused()
        {
            var service = new LicenseService();
            Assert.False(service.ValidateLicense(""));
            Assert.False(service.ValidateLicense("   "));
            Assert.False(service.ValidateLicense("0000-1111-2222"));
        }
    }
}
