/*
 * Checks a signed license blob against a key set that is read once from an encrypted embedded
 * resource and then cached in the static Keys field for all later calls. The resource is decrypted
 * with a CBC cipher, and ReadBlock splits the result into named blocks in a fixed order. The blob
 * starts with an Int32 signature length, followed by the signature bytes and then the licensed
 * data, which VerifySignature checks together with the cached Keys. Every failure returns false
 * instead of throwing.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;
using App.Licensing;

namespace Licensing
{
	internal partial class HardwareIdentifier : LicenseProvider
	{
		internal partial class LicenseInfo
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static bool VerifyLicense(byte[] license)
			{
				// The outer catch turns any exception from parsing or verification into a false
				// result.
				try
				{
					try
					{
						// Keys is loaded only while it is null, and the inner catch hides load
						// errors. An exception after Keys is assigned leaves it non-null and
						// partly filled, so no later reload happens.
						if (HardwareIdentifier.LicenseInfo.Keys == null)
						{
							BinaryReader binaryReader = new BinaryReader(typeof(HardwareIdentifier).Assembly.GetManifestResourceStream(LicenseChecker.DecodeString(4356)));
							binaryReader.BaseStream.Position = 0L;
							byte[] encryptedKeys = binaryReader.ReadBytes((int)binaryReader.BaseStream.Length);
							// key placeholder
							byte[] cipherKey = new byte[32];
							// IV placeholder
							byte[] iv = new byte[16];
							SymmetricAlgorithm symmetricAlgorithm = LicenseChecker.CreateCipher();
							symmetricAlgorithm.Mode = CipherMode.CBC;
							ICryptoTransform transform = symmetricAlgorithm.CreateDecryptor(cipherKey, iv);
							MemoryStream memoryStream = new MemoryStream();
							CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
							cryptoStream.Write(encryptedKeys, 0, encryptedKeys.Length);
							// FlushFinalBlock processes the last cipher block and its padding;
							// without it ToArray would miss the final block.
							cryptoStream.FlushFinalBlock();
							byte[] keyData = memoryStream.ToArray();
							memoryStream.Close();
							cryptoStream.Close();
							binaryReader.Close();
							HardwareIdentifier.LicenseInfo.Keys = new HardwareIdentifier.KeyBlockSet(1024);
							int offset = 0;
							// ReadBlock advances offset past each block, so the blocks must be
							// read in exactly this order.
							HardwareIdentifier.LicenseInfo.Keys.Modulus = new HardwareIdentifier.KeyBlock(HardwareIdentifier.LicenseInfo.ReadBlock(ref offset, keyData));
							HardwareIdentifier.LicenseInfo.Keys.Exponent = new HardwareIdentifier.KeyBlock(HardwareIdentifier.LicenseInfo.ReadBlock(ref offset, keyData));
							// The remaining blocks are read only if more than one byte is left
							// after the first two.
							if (offset < keyData.Length - 1)
							{
								HardwareIdentifier.LicenseInfo.Keys.PrimeP = new HardwareIdentifier.KeyBlock(HardwareIdentifier.LicenseInfo.ReadBlock(ref offset, keyData));
								HardwareIdentifier.LicenseInfo.Keys.PrimeQ = new HardwareIdentifier.KeyBlock(HardwareIdentifier.LicenseInfo.ReadBlock(ref offset, keyData));
								HardwareIdentifier.LicenseInfo.Keys.ExponentP = new HardwareIdentifier.KeyBlock(HardwareIdentifier.LicenseInfo.ReadBlock(ref offset, keyData));
								HardwareIdentifier.LicenseInfo.Keys.ExponentQ = new HardwareIdentifier.KeyBlock(HardwareIdentifier.LicenseInfo.ReadBlock(ref offset, keyData));
								HardwareIdentifier.LicenseInfo.Keys.Coefficient = new HardwareIdentifier.KeyBlock(HardwareIdentifier.LicenseInfo.ReadBlock(ref offset, keyData));
								HardwareIdentifier.LicenseInfo.Keys.PrivateExponent = new HardwareIdentifier.KeyBlock(HardwareIdentifier.LicenseInfo.ReadBlock(ref offset, keyData));
							}
						}
					}
					catch
					{
					}
					// The key loading above has already run by this point, even when the license
					// is null.
					if (license == null)
					{
						return false;
					}
					using (MemoryStream memoryStream2 = new MemoryStream(license))
					{
						using (BinaryReader binaryReader2 = new BinaryReader(memoryStream2))
						{
							memoryStream2.Position = 0L;
							// For example, a 300-byte blob with a length prefix of 128 gives a
							// 128-byte signature and 300 - 4 - 128 = 168 data bytes.
							byte[] signature = binaryReader2.ReadBytes(binaryReader2.ReadInt32());
							byte[] licenseData = binaryReader2.ReadBytes((int)(memoryStream2.Length - 4L - (long)signature.Length));
							binaryReader2.Close();
							if (HardwareIdentifier.VerifySignature(HardwareIdentifier.LicenseInfo.Keys, licenseData, signature))
							{
								return true;
							}
						}
					}
					return false;
				}
				catch
				{
					// A negative length prefix makes ReadBytes throw, and the call ends here with
					// false.
					return false;
				}
			}
		}
	}
}
