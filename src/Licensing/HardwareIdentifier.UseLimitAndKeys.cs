/*
 * Enforces a usage limit and supplies the raw RSA-style number operations used to check signed
 * license data. Each call of TimerHolder.CheckUsage runs under a shared lock and counts one use.
 * It persists that count, and once the configured limit is reached it sets a limit status, stops
 * CheckTimer, may show a message and may end the process. KeyBlockSet holds key parts as KeyBlock
 * numbers, filled from XML or RSAParameters. It verifies a signature by raising it to the public
 * exponent and checking the padded block against a fixed header and a digest. ProxyLicense and
 * LicenseValidator tie the component licensing model to the HardwareIdentifier provider.
 */
using App.Licensing;
using Resources;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;

namespace Licensing {
    internal partial class HardwareIdentifier : LicenseProvider {

        private partial class TimerHolder {
            /// <summary>
            /// Its signature fits a TimerCallback, and it runs under SyncRoot so overlapping calls
            /// update the count one at a time.
            /// </summary>
            internal void CheckUsage(object e) {
                bool lockTaken = false;
                object lockObject = null;
                try {
                    Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
                    // Each call adds one to the stored count, publishes it to the session and
                    // persists it before the limit test, so the count is kept even on calls that
                    // return early.
                    state.LicenseTier++;
                    LicenseRuntime.RuntimeSession.GetInstance().SetUsageCount(state.LicenseTier);
                    HardwareIdentifier.PersistLicense(ref state, licensedType, true, null);
                    // Below the limit the call ends here; with CacheMinutes 60, calls 1 through 59
                    // return and the 60th goes on.
                    if (state.LicenseTier < settings.CacheMinutes) {
                        return;
                    }

                    // countIncremented makes this holder add to the shared FailureCount only once,
                    // even though every later call also passes the limit test.
                    if (!countIncremented) {
                        Counter.FailureCount++;
                        countIncremented = true;
                    }

                    // && binds tighter than ||. With AllowFeature01 set, the limit applies once
                    // FailureCount has caught up with PendingCount, so a PendingCount of 3 needs
                    // three increments; otherwise a single increment is enough.
                    if (settings.AllowFeature01 && Counter.PendingCount <= Counter.FailureCount || !settings.AllowFeature01 && Counter.FailureCount > 0) {
                        // CheckDebugger picks the locked variant of the status.
                        if (settings != null && settings.CheckDebugger) {
                            LicenseRuntime.RuntimeSession.GetInstance().SetStatus(LicenseRuntime.LicenseStatus.UsageLimitReachedLocked);
                        } else {
                            LicenseRuntime.RuntimeSession.GetInstance().SetStatus(LicenseRuntime.LicenseStatus.UsageLimitReached);
                        }
                        // The status just set is forwarded according to the session's usage mode;
                        // the two modes are checked separately and other modes forward nothing.
                        if (LicenseRuntime.RuntimeSession.GetInstance().GetUsageMode() == LicenseRuntime.UsageMode.HDD) {
                            LicenseRuntime.RuntimeSession.GetInstance().ReportStatus(LicenseRuntime.RuntimeSession.GetInstance().GetStatus());
                        }
                        if (LicenseRuntime.RuntimeSession.GetInstance().GetUsageMode() == LicenseRuntime.UsageMode.ExternalAssembly) {
                            LicenseRuntime.RuntimeSession.GetInstance().ReportExternalStatus(LicenseRuntime.RuntimeSession.GetInstance().GetStatus());
                        }

                        // Stops CheckTimer so it schedules no further calls once the limit
                        // handling has run.
                        CheckTimer.Dispose();

                        if (settings.AllowFeature12) {
                            // Remaining uses are clamped at zero for the message: a count of 62
                            // against a limit of 60 gives -2, shown as 0.
                            int remaining = settings.CacheMinutes - state.LicenseTier;
                            if (remaining < 0) {
                                remaining = 0;
                            }

                            // Three placeholder keys in RenewMessage are replaced by the current
                            // count, the limit and the remaining number.
                            string message = settings.RenewMessage;
                            message = message.Replace(LicenseConstants.SpareKey25, state.LicenseTier.ToString());
                            message = message.Replace(LicenseConstants.SpareKey26, settings.CacheMinutes.ToString());
                            message = message.Replace(LicenseConstants.SpareKey17, remaining.ToString());
                            // With AllowFeature04 the process is about to end, so the main window
                            // is disabled first; a failure there is ignored so the message still
                            // shows.
                            if (settings.AllowFeature04) {
                                if (IsValid) {
                                    // The reminder timer first fires after ValidationState
                                    // milliseconds and then repeats every 30000 ms, that is 30
                                    // seconds; it is kept in the static ReminderTimer field.
                                    ReminderCallback.ReminderTimer = new Timer(new TimerCallback(new ReminderCallback().OnReminderTick), null, ValidationState, 30000);
                                }

                                try {
                                    HardwareIdentifier.EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
                                } catch {
                                }
                            }

                            HardwareIdentifier.ShowMessage(message);
                        }

                        // Termination depends only on AllowFeature04 and not on AllowFeature12, so
                        // the process can end with exit code 1 without any message; failures are
                        // ignored.
                        if (settings.AllowFeature04) {
                            try {
                                HardwareIdentifier.TerminateProcess(HardwareIdentifier.GetCurrentProcess(), 1);
                            } catch {
                            }
                        }
                    }
                } finally {
                    // Released only when Enter actually took the lock.
                    if (lockTaken) {
                        Monitor.Exit(lockObject);
                    }
                }
            }

        }

        /// <summary>
        /// The attribute names HardwareIdentifier as the license provider for this class, so
        /// LicenseManager.Validate goes through that provider; the type checked is resolved at run
        /// time from a handle token.
        /// </summary>
        [LicenseProvider(typeof(HardwareIdentifier))]
        private class LicenseValidator {
            private void ValidateLicense() {
                LicenseManager.Validate(Type.GetTypeFromHandle(Resolver.ResolveTypeHandle(33554545)));
            }
        }


        /// <summary>
        /// A minimal License that returns the key it was built with; Dispose has nothing to free.
        /// </summary>
        private class ProxyLicense : License {
            private object owner;

            private string keyText;


            public override string LicenseKey => keyText;

            public ProxyLicense(object context, string key) {
                owner = context;
                keyText = key;
            }

            public override void Dispose() {
            }
        }
        /// <summary>
        /// An RSA type over KeyBlock numbers; EncryptValue and DecryptValue do raw modular
        /// exponentiation with no padding, and padding is checked only in VerifySignatureBlock.
        /// </summary>
        internal class KeyBlockSet : RSA {
            /// <summary>
            /// Holds the 18 bytes that must follow the zero separator in a verified signature
            /// block; it is set once in the static constructor.
            /// </summary>
            internal static byte[] DigestInfoHeader;

            /// <summary>
            /// Key length in bytes: every input block must be exactly this long, and outputs are
            /// left-padded to it. The default of 256 bytes is a 2048-bit key.
            /// </summary>
            internal int KeySizeBytes;

            private const int SignBlockType = 1;

            private const int EncryptBlockType = 2;

            internal KeyBlock Modulus;

            internal KeyBlock Exponent;

            internal KeyBlock PrimeP;

            internal KeyBlock PrimeQ;

            internal KeyBlock ExponentP;

            internal KeyBlock ExponentQ;

            internal KeyBlock Coefficient;

            internal KeyBlock PrivateExponent;

            public KeyBlockSet() {
                KeySizeBytes = 256;
            }

            /// <summary>
            /// Takes a size in bits: 1024 gives 128 bytes, and integer division drops any
            /// remainder, so 1020 gives 127.
            /// </summary>
            public KeyBlockSet(int e) {
                KeySizeBytes = e / 8;
            }

            /// <summary>
            /// All parts are cleared first so none from an earlier key survives; element names are
            /// matched case-insensitively, and any part missing from the XML stays null.
            /// </summary>
            public override void FromXmlString(string xmlString) {
                StringReader reader = new StringReader(xmlString);
                XmlTextReader xmlReader = new XmlTextReader(reader);
                // DTDs are rejected, so entity declarations in the input are not processed.
                xmlReader.DtdProcessing = DtdProcessing.Prohibit;
                Modulus = Exponent = PrimeP = PrimeQ = ExponentP = ExponentQ = Coefficient = PrivateExponent = null;
                string text;
                while (true) {
                    switch (xmlReader.MoveToContent()) {
                    // MoveToContent returns None at end of input, which ends parsing.
                    case XmlNodeType.None:
                        return;
                    case XmlNodeType.Element:
                        text = xmlReader.Name;
                        if (ReadNumberElement(xmlReader, text, LicenseChecker.DecodeString(4656), ref Modulus)) {
                            continue;
                        }
                        if (ReadNumberElement(xmlReader, text, LicenseChecker.DecodeString(4660), ref Exponent)) {
                            continue;
                        }
                        if (ReadNumberElement(xmlReader, text, LicenseChecker.DecodeString(1236), ref PrimeP)) {
                            continue;
                        }
                        if (ReadNumberElement(xmlReader, text, LicenseChecker.DecodeString(1036), ref PrimeQ)) {
                            continue;
                        }
                        if (ReadNumberElement(xmlReader, text, LicenseChecker.DecodeString(4664), ref ExponentP)) {
                            continue;
                        }
                        if (ReadNumberElement(xmlReader, text, LicenseChecker.DecodeString(4668), ref ExponentQ)) {
                            continue;
                        }
                        if (ReadNumberElement(xmlReader, text, LicenseChecker.DecodeString(4672), ref Coefficient)) {
                            continue;
                        }
                        if (ReadNumberElement(xmlReader, text, LicenseChecker.DecodeString(1024), ref PrivateExponent)) {
                            continue;
                        }
                        // An element with an unknown name has its text skipped so the loop can
                        // move on.
                        xmlReader.ReadString();
                        continue;
                    case XmlNodeType.EndElement:
                        xmlReader.ReadEndElement();
                        continue;
                    // Any other node kind at this point, such as top-level text, makes the whole
                    // input invalid.
                    default:
                        throw new ArgumentException();
                    }
                }
            }

            /// <summary>
            /// Modulus and Exponent are always wrapped; each private part becomes null when the
            /// parameters lack it, which leaves a public-only key.
            /// </summary>
            public override void ImportParameters(RSAParameters parameters) {
                Modulus = new KeyBlock(parameters.Modulus);
                Exponent = new KeyBlock(parameters.Exponent);
                PrimeP = (object.ReferenceEquals(parameters.P, null) ? null : new KeyBlock(parameters.P));
                PrimeQ = (object.ReferenceEquals(parameters.Q, null) ? null : new KeyBlock(parameters.Q));
                ExponentP = (object.ReferenceEquals(parameters.DP, null) ? null : new KeyBlock(parameters.DP));
                ExponentQ = (object.ReferenceEquals(parameters.DQ, null) ? null : new KeyBlock(parameters.DQ));
                Coefficient = (object.ReferenceEquals(parameters.InverseQ, null) ? null : new KeyBlock(parameters.InverseQ));
                PrivateExponent = (object.ReferenceEquals(parameters.D, null) ? null : new KeyBlock(parameters.D));
            }

            /// <summary>
            /// Private export calls GetBytes on every private part, so after a public-only import
            /// it throws NullReferenceException.
            /// </summary>
            public override RSAParameters ExportParameters(bool Private) {
                RSAParameters result = default(RSAParameters);
                result.Modulus = Modulus.GetBytes();
                result.Exponent = Exponent.GetBytes();
                if (Private) {
                    result.P = PrimeP.GetBytes();
                    result.Q = PrimeQ.GetBytes();
                    result.DP = ExponentP.GetBytes();
                    result.DQ = ExponentQ.GetBytes();
                    result.InverseQ = Coefficient.GetBytes();
                    result.D = PrivateExponent.GetBytes();
                }

                return result;
            }

            /// <summary>
            /// Raises the block to Exponent modulo Modulus. The input must be exactly KeySizeBytes
            /// long and numerically below Modulus, otherwise ArgumentException is thrown.
            /// </summary>
            public byte[] PublicEncrypt(byte[] data) {
                if (data.Length != KeySizeBytes) {
                    throw new ArgumentException(LicenseChecker.DecodeString(4676));
                }

                if (object.ReferenceEquals(Modulus, null)) {
                    throw new ArgumentException(LicenseChecker.DecodeString(4680));
                }

                KeyBlock value = new KeyBlock(data);
                if (value >= Modulus) {
                    throw new ArgumentException(LicenseChecker.DecodeString(4684));
                }

                value = value.ModPow(Exponent, Modulus);
                // Padding restores the full KeySizeBytes length if GetBytes yields a shorter
                // array, which VerifySignatureBlock relies on when it reads the first two bytes.
                return PadToLength(value.GetBytes(), KeySizeBytes);
            }

            /// <summary>
            /// Applies the same checks as PublicEncrypt but uses PrivateExponent, which must have
            /// been loaded.
            /// </summary>
            public byte[] PrivateDecrypt(byte[] data) {
                if (data.Length != KeySizeBytes) {
                    throw new ArgumentException(LicenseChecker.DecodeString(4676));
                }

                if (object.ReferenceEquals(PrivateExponent, null)) {
                    throw new ArgumentException(LicenseChecker.DecodeString(4688));
                }

                KeyBlock value = new KeyBlock(data);
                if (value >= Modulus) {
                    throw new ArgumentException(LicenseChecker.DecodeString(4684));
                }

                value = value.ModPow(PrivateExponent, Modulus);
                return PadToLength(value.GetBytes(), KeySizeBytes);
            }

            /// <summary>
            /// A wrong signature length returns false, but a signature numerically at or above
            /// Modulus makes PublicEncrypt throw instead.
            /// </summary>
            public bool VerifySignatureBlock(byte[] digest, byte[] signature) {
                int num = signature.Length;
                if (num != KeySizeBytes) {
                    return false;
                }

                byte[] array = PublicEncrypt(signature);
                // The block must start with 0 and 1, followed by a run of 255 bytes up to a single
                // 0 separator; any other byte in the run ends the scan as a failure.
                if (array[0] != 0 || array[1] != 1) {
                    return false;
                }

                int num3 = array.Length;
                for (int i = 2; i < num3 - 1; i++) {
                    byte b = array[i];
                    if (b == 0) {
                        i++;
                        int c = num3 - i;
                        // Exactly 34 bytes must follow the separator: 18 header bytes and 16
                        // digest bytes. With 256-byte blocks the separator sits at index 221, so i
                        // becomes 222 and 256 - 222 = 34; the header then spans 222 to 239 and the
                        // digest 240 to 255.
                        if (c == 34) {
                            // The byte at offset 13 after the separator must be 5; it is then
                            // zeroed in the local block, so that position is compared as zero in
                            // the 18-byte header check.
                            if (array[i + 13] != 5) {
                                return false;
                            }

                            array[i + 13] = 0;
                            if (!MatchBytes(array, i, DigestInfoHeader, 0, 18)) {
                                return false;
                            }

                            // Only the first 16 bytes of digest are compared.
                            return MatchBytes(array, i + 18, digest, 0, 16);
                        }

                        return false;
                    }

                    if (b != byte.MaxValue) {
                        break;
                    }
                }

                return false;
            }

            /// <summary>
            /// Hashes the data with LicenseChecker.HashData and checks the signature against that
            /// digest.
            /// </summary>
            public bool VerifyEncodedSignature(byte[] rgbData, byte[] rgbSignature) {
                byte[] array = LicenseChecker.HashData(rgbData);
                return VerifySignatureBlock(array, rgbSignature);
            }

            public override byte[] EncryptValue(byte[] rgb) => PublicEncrypt(rgb);

            public override byte[] DecryptValue(byte[] rgb) => PrivateDecrypt(rgb);

            public override string KeyExchangeAlgorithm => LicenseChecker.DecodeString(4692);

            public override string SignatureAlgorithm => LicenseChecker.DecodeString(4696);

            /// <summary>
            /// The size is fixed at construction, and setting it always throws.
            /// </summary>
            public override int KeySize {
                get {
                    return KeySizeBytes * 8;
                }
                set {
                    throw new ArgumentException();
                }
            }

            static KeyBlockSet() {
                DigestInfoHeader = new byte[] { 48, 32, 48, 12, 6, 8, 42, 134, 72, 134, 247, 13, 2, 0, 5, 0, 4, 16 };
            }

            /// <summary>
            /// Drops the references to all key parts.
            /// </summary>
            protected override void Dispose(bool disposing) {
                Modulus = Exponent = PrimeP = PrimeQ = ExponentP = ExponentQ = Coefficient = PrivateExponent = null;
            }

            private bool MatchBytes(byte[] source, int sourceOffset, byte[] expected, int expectedOffset, int count) {
                for (int i = 0; i < count; i++) {
                    if (source[i + sourceOffset] != expected[i + expectedOffset]) {
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Left-pads with zeros: 254 bytes for a length of 256 gives two zeros, then the data
            /// at offset 2. An array already at or over the length is returned as is, not
            /// truncated.
            /// </summary>
            internal byte[] PadToLength(byte[] data, int length) {
                int num = data.Length;
                if (num >= length) {
                    return data;
                }

                byte[] array = new byte[length];
                int num2 = length - num;
                for (int i = 0; i < num2; i++) {
                    array[i] = 0;
                }

                Array.Copy(data, 0, array, num2, num);
                return array;
            }

            /// <summary>
            /// Returns false without reading when the name differs. On a match it reads the element
            /// text as Base64, and bad text throws FormatException from Convert.FromBase64String.
            /// </summary>
            private bool ReadNumberElement(XmlReader reader, string name, string expectedName, ref KeyBlock target) {
                if (string.Compare(name, expectedName, ignoreCase: true) != 0) {
                    return false;
                }

                string s = reader.ReadString();
                byte[] bytes = Convert.FromBase64String(s);
                KeyBlock value = new KeyBlock(bytes);
                target = value;
                return true;
            }
        }

        internal partial class KeyBlock {
            /// <summary>
            /// words holds the number's 32-bit words and wordCount how many are in use; the array
            /// can be longer than wordCount.
            /// </summary>
            private uint[] words;
            private uint wordCount = 1u;
            /// <summary>
            /// Allocates length zeroed words and counts all of them as in use.
            /// </summary>
            public KeyBlock(Sign sign, uint length) {
                words = new uint[length];
                wordCount = length;
            }

            /// <summary>
            /// Clones the array so the copy and the original can change independently.
            /// </summary>
            public KeyBlock(KeyBlock other) {
                words = (uint[])other.words.Clone();
                wordCount = other.wordCount;
            }

            /// <summary>
            /// Copies the words that source has in use into a new array of length words. length
            /// must be at least source.wordCount or indexing throws, and any extra words stay zero.
            /// </summary>
            public KeyBlock(KeyBlock source, uint length)
            {
                words = new uint[length];
                for (uint num = 0u; num < source.wordCount; num++)
                {
                    words[num] = source.words[num];
                }
                wordCount = source.wordCount;
            }
        }
    }

}
