/*
 * Tests LicenseInfo.LoadSettings on hand-built payloads. It covers flag, integer, date, Base64
 * text and key-list settings, the reset that certain limit settings cause, and the refusal of
 * badly formed values. Payload writes the layout that LoadSettings reads, with setting names taken
 * from LicenseChecker.DecodeString. The fixed three-byte signature is accepted, so these tests
 * reach the parsing without a real signature.
 */
using System;
using System.IO;
using System.Text;
using App.Licensing;
using Licensing;
using Xunit;

namespace App.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Base64 of the UTF-16LE bytes, the form that the URL and key-list settings carry; for
        /// example "a" becomes "YQA=".
        /// </summary>
        private static string Text(string text)
        {
            return Convert.ToBase64String(Encoding.Unicode.GetBytes(text));
        }

        /// <summary>
        /// A licence payload: an Int32 signature length, the signature, then UTF-16 name|value
        /// pairs, each name being setting number index's.
        /// </summary>
        private static byte[] Payload(params object[] settings)
        {
            // settings alternates a setting number and a value, and the pairs are joined by "|".
            // For example, setting 28 is written as DecodeString(4360 + 112), which is
            // DecodeString(4472), followed by "|30".
            string pairs = "";
            for (int i = 0; i < settings.Length; i += 2)
            {
                if (i > 0) pairs += "|";
                pairs += LicenseChecker.DecodeString(4360 + 4 * (int)settings[i]) + "|" + settings[i + 1];
            }
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            // BinaryWriter writes the Int32 3 as four little-endian bytes, giving the length of
            // the three signature bytes that follow.
            writer.Write(3);
            writer.Write(new byte[] { 9, 9, 9 });
            writer.Write(Encoding.Unicode.GetBytes(pairs));
            return stream.ToArray();
        }

        [Fact]
        public void LoadSettingsSetsEachKindOfSetting()
        {
            HardwareIdentifier.LicenseInfo license = new HardwareIdentifier.LicenseInfo();
            string flag = LicenseChecker.DecodeString(2780);
            // Dates are written as yyyyMMdd, so 20270115 reads as 15 January 2027. Setting 71
            // holds Base64 name|value pairs that fill KeyCache.
            Assert.True(license.LoadSettings(Payload(0, flag, 1, "no", 28, "30", 30, "20270115", 2, Text("https://licence.example/"), 71, Text("a|1|b|2"), 39, flag)));

            Assert.True(license.CheckDisk);
            Assert.False(license.CheckNetwork);
            Assert.Equal(30, license.MaxDaysOffline);
            Assert.Equal(new DateTime(2027, 1, 15), license.DateSetting30);
            Assert.Equal("https://licence.example/", license.SupportUrl);
            Assert.Equal("1", license.KeyCache["a"]);
            Assert.Equal("2", license.KeyCache["b"]);
            Assert.True(license.AllowTransfer);
        }

        [Fact]
        public void LoadSettingsClearsTheKeyListAndTurnsTransferOffUnderALimit()
        {
            HardwareIdentifier.LicenseInfo license = new HardwareIdentifier.LicenseInfo();
            string flag = LicenseChecker.DecodeString(2780);
            Assert.True(license.LoadSettings(Payload(71, Text("a|1"))));
            // Each of these odd setting numbers, when set to the flag, empties KeyCache and turns
            // AllowTransfer off. This happens even though setting 39 in the same payload turns
            // transfer on.
            foreach (int limit in new[] { 27, 29, 31, 33, 35, 37 })
            {
                Assert.True(license.LoadSettings(Payload(39, flag, limit, flag)));
                Assert.Empty(license.KeyCache);
                Assert.False(license.AllowTransfer);
            }
        }

        [Fact]
        public void LoadSettingsRefusesAMalformedPayload()
        {
            HardwareIdentifier.LicenseInfo license = new HardwareIdentifier.LicenseInfo();
            Assert.False(license.LoadSettings(Payload(28, "thirty")));
            Assert.False(license.LoadSettings(Payload(30, "2027")));
            Assert.False(license.LoadSettings(Payload(2, "not base64!")));
            // A repeated key in the list makes the whole load fail rather than overwriting the
            // first value.
            Assert.False(license.LoadSettings(Payload(71, Text("a|1|a|2"))));
            // Two bytes are too few to hold the Int32 length prefix.
            Assert.False(license.LoadSettings(new byte[] { 1, 0 }));
        }
    }
}
