/*
 * Answers yes or no for an integer offset by reading two byte arrays that are built once from the
 * running assembly. The first call decrypts a named manifest resource with AES in CBC mode and
 * caches the plaintext in azl. It also caches the UTF-8 bytes of the assembly's name text in azk.
 * Every call then reads an int from azl at the offset and checks the azk byte at that position.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace App.Licensing
{
    internal partial class LicenseChecker
    {
        private static readonly byte[] DecryptionKey = new byte[32];

        private static readonly byte[] DecryptionIv = new byte[16];

        /// <summary>
        /// A length of zero marks the array as not yet loaded, so it is filled on the first
        /// ValidateLicense call.
        /// </summary>
        private static byte[] azl = new byte[0];

        private static byte[] azk = new byte[0];

        internal static SymmetricAlgorithm CreateCipher()
        {
            return Aes.Create();
        }

        internal static byte[] HashData(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash(data);
            }
        }

        private static object bam(Assembly assembly)
        {
            return assembly.GetName();
        }

        private static byte[] bar(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ValidateLicense(int e)
        {
            Assembly assembly = typeof(LicenseChecker).Assembly;

            if (azl.Length == 0)
            {
                BinaryReader x = new BinaryReader(assembly.GetManifestResourceStream("674f8134-8453-4ac6-9669-735f71866f60"));
                x.BaseStream.Position = 0L;
                int count = (int)x.BaseStream.Length;
                byte[] y = x.ReadBytes(count);

                // The clone keeps the shared static IV unchanged while the token is mixed in.
                byte[] iv = (byte[])DecryptionIv.Clone();
                byte[] token = assembly.GetName().GetPublicKeyToken();
                if (token != null && token.Length > 0)
                {
                    // An 8-byte token fills the odd positions 1, 3 up to 15, and the even
                    // positions keep the static IV bytes; without a token the static IV is used as
                    // it stands.
                    for (int i = 0; i < 8; i++)
                    {
                        iv[i * 2 + 1] = token[i];
                    }
                }

                SymmetricAlgorithm algorithm = CreateCipher();
                algorithm.Mode = CipherMode.CBC;
                ICryptoTransform decryptor = algorithm.CreateDecryptor(DecryptionKey, iv);
                MemoryStream output = new MemoryStream();
                CryptoStream cryptoStream = new CryptoStream(output, decryptor, CryptoStreamMode.Write);
                cryptoStream.Write(y, 0, y.Length);
                cryptoStream.FlushFinalBlock();
                azl = output.ToArray();
                output.Close();
                cryptoStream.Close();
                x.Close();
            }

            if (azk.Length == 0)
            {
                object obj = bam(assembly);
                string str = obj.ToString();
                azk = bar(str);
            }

            int index = 0;
            try
            {
                byte[] bytes = new byte[4];
                bytes[0] = azl[e];
                bytes[1] = azl[e + 1];
                bytes[2] = azl[e + 2];
                bytes[3] = azl[e + 3];
                // BitConverter uses machine byte order, so on little-endian hardware the bytes 01
                // 00 00 00 give 1. An offset that runs past azl leaves index at 0.
                index = BitConverter.ToInt32(bytes, 0);
            }
            catch
            {
            }

            try
            {
                // An out-of-range index is caught and ends in false, so true comes only from a
                // byte equal to 128.
                if (azk[index] == 128)
                {
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }
    }
}
