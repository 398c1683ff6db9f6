/*
 * Checks that HardwareIdentifier builds the same keys on repeated calls and that ProductName
 * changes them. ProductName is static state shared with other tests, so the test saves it first
 * and restores it in finally.
 */
using Licensing;
using Xunit;

namespace App.Tests
{
    public class MachineIdentityTests
    {
        [Fact]
        public void KeysAreStableAndFollowTheProductName()
        {
            string product = HardwareIdentifier.ProductName;
            try
            {
                HardwareIdentifier.ProductName = "one";
                string device = HardwareIdentifier.BuildDeviceKey();
                string stored = HardwareIdentifier.BuildLicenseKey(true);
                Assert.Equal(stored, HardwareIdentifier.LastLicenseKey);
                // Passing false must not overwrite LastLicenseKey, and it must give a different
                // key from the stored one.
                string unstored = HardwareIdentifier.BuildLicenseKey(false);
                Assert.Equal(stored, HardwareIdentifier.LastLicenseKey);
                Assert.NotEqual(stored, unstored);
                Assert.Equal(device, HardwareIdentifier.BuildDeviceKey());
                Assert.Equal(stored, HardwareIdentifier.BuildLicenseKey(true));
                Assert.Equal(HardwareIdentifier.EncryptString("text"), HardwareIdentifier.EncryptString("text"));

                HardwareIdentifier.ProductName = "two";
                Assert.NotEqual(device, HardwareIdentifier.BuildDeviceKey());
                Assert.NotEqual(stored, HardwareIdentifier.BuildLicenseKey(true));
                // The unstored key is the same under both product names, so ProductName affects
                // only the device key and the stored licence key.
                Assert.Equal(unstored, HardwareIdentifier.BuildLicenseKey(false));
            }
            finally
            {
                HardwareIdentifier.ProductName = product;
            }
        }
    }
}
