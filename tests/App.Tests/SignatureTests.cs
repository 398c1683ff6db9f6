/*
 * Tests the RSA helpers on HardwareIdentifier against one 1024-bit key made by
 * RSACryptoServiceProvider. It covers MD5 signature checks, raw public-encrypt and private-decrypt
 * round trips with their bound at the modulus, and VerifyLicense refusing null, truncated and
 * foreign-signed licences. A KeyBlockSet is loaded either through ImportParameters or through
 * CreateRsaKey, using the XML that KeyXml builds.
 */
using System;
using System.Security.Cryptography;
using App.Licensing;
using Licensing;
using Xunit;

namespace App.Tests
{
    public class SignatureTests
    {
        /// <summary>
        /// Shared by all tests, so the signatures and the XML key come from one key pair. Its
        /// private part is exported for KeyXml.
        /// </summary>
        private static readonly RSACryptoServiceProvider Rsa = new RSACryptoServiceProvider(1024);
        private static readonly byte[] Data = { 1, 2, 3, 4, 5 };

        private static string KeyXml()
        {
            RSAParameters p = Rsa.ExportParameters(true);
            // Element names come from DecodeString by these numbers and are paired by index with
            // the parameter arrays below. Both arrays must keep the same order and length.
            int[] names = { 4656, 4660, 1236, 1036, 4664, 4668, 4672, 1024 };
            byte[][] values = { p.Modulus, p.Exponent, p.P, p.Q, p.DP, p.DQ, p.InverseQ, p.D };
            string xml = "<RSAKeyValue>";
            for (int i = 0; i < names.Length; i++)
            {
                string name = LicenseChecker.DecodeString(names[i]);
                xml += "<" + name + ">" + Convert.ToBase64String(values[i]) + "</" + name + ">";
            }
            return xml + "</RSAKeyValue>";
        }

        [Fact]
        public void KeyBlockSetAcceptsItsOwnMd5SignatureOnly()
        {
            HardwareIdentifier.KeyBlockSet imported = new HardwareIdentifier.KeyBlockSet(1024);
            imported.ImportParameters(Rsa.ExportParameters(false));
            HardwareIdentifier.KeyBlockSet fromXml = HardwareIdentifier.CreateRsaKey(KeyXml(), 1024);
            // SignData with MD5 gives a PKCS#1 v1.5 signature over the MD5 digest, the form
            // VerifySignature must accept.
            byte[] signature = Rsa.SignData(Data, new MD5CryptoServiceProvider());

            foreach (HardwareIdentifier.KeyBlockSet keys in new[] { imported, fromXml })
            {
                Assert.True(HardwareIdentifier.VerifySignature(keys, Data, signature));
                Assert.False(HardwareIdentifier.VerifySignature(keys, new byte[] { 1, 2, 3, 4, 6 }, signature));
                // A signature one byte shorter than the modulus must be refused.
                Assert.False(HardwareIdentifier.VerifySignature(keys, Data, new byte[signature.Length - 1]));
            }
            // The same key over SHA-1 carries another digest header.
            Assert.False(HardwareIdentifier.VerifySignature(imported, Data, Rsa.SignData(Data, new SHA1CryptoServiceProvider())));
        }

        [Fact]
        public void PublicEncryptAndPrivateDecryptRoundTripBelowTheModulus()
        {
            HardwareIdentifier.KeyBlockSet keys = HardwareIdentifier.CreateRsaKey(KeyXml(), 1024);
            // 128 bytes is the length of the 1024-bit modulus. message[0] stays 0, which keeps the
            // value below the modulus, whose top byte is non-zero.
            byte[] message = new byte[128];
            message[1] = 7;
            message[127] = 9;
            Assert.Equal(message, keys.PrivateDecrypt(keys.PublicEncrypt(message)));

            byte[] modulus = Rsa.ExportParameters(false).Modulus;
            // The modulus is not below itself, so both directions must reject it with
            // ArgumentException. A 127-byte input is refused as well, so inputs must be exactly
            // the modulus length.
            Assert.Throws<ArgumentException>(() => keys.PublicEncrypt(modulus));
            Assert.Throws<ArgumentException>(() => keys.PrivateDecrypt(modulus));
            Assert.Throws<ArgumentException>(() => keys.PublicEncrypt(new byte[127]));
        }

        [Fact]
        public void VerifyLicenseRefusesNullShortAndForgedLicences()
        {
            byte[] signature = Rsa.SignData(Data, new MD5CryptoServiceProvider());
            // Lays out a licence as length prefix, then signature, then data. The signature is
            // valid for Data under the test key, yet VerifyLicense must still refuse it.
            byte[] forged = new byte[4 + signature.Length + Data.Length];
            BitConverter.GetBytes(signature.Length).CopyTo(forged, 0);
            signature.CopyTo(forged, 4);
            Data.CopyTo(forged, 4 + signature.Length);

            Assert.False(HardwareIdentifier.LicenseInfo.VerifyLicense(null));
            Assert.False(HardwareIdentifier.LicenseInfo.VerifyLicense(new byte[] { 1, 0 }));
            Assert.False(HardwareIdentifier.LicenseInfo.VerifyLicense(forged));
        }
    }
}
