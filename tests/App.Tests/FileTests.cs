/*
 * Tests the file helpers of HardwareIdentifier: byte reads and writes, alternate data streams, the
 * licence directory and the text hash.
 */
using System.IO;
using Licensing;
using Xunit;

namespace App.Tests
{
    public class FileTests
    {
        [Fact]
        public void WriteFileBytesReplacesAndReadFileBytesReadsItBack()
        {
            string path = Path.GetTempFileName();
            try
            {
                HardwareIdentifier.WriteFileBytes(path, new byte[] { 1, 2, 3, 4 });
                // The shorter second write must replace the file whole; if it only wrote over the
                // start, the leftover bytes 3 and 4 would show.
                HardwareIdentifier.WriteFileBytes(path, new byte[] { 5, 6 });
                Assert.Equal(new byte[] { 5, 6 }, HardwareIdentifier.ReadFileBytes(path));
                // No alternate data streams here: reading gives empty text, writing 0 bytes.
                Assert.Equal("", HardwareIdentifier.TryReadAlternateStream(path, "stream"));
                Assert.Equal(0u, HardwareIdentifier.TryWriteAlternateStream(path, "stream", "text"));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void TheLicenceDirectoryIsThisAssemblysFolder()
        {
            // A null context resolves to the folder that holds the assembly.
            Assert.Equal(Path.GetDirectoryName(typeof(HardwareIdentifier).Assembly.Location), HardwareIdentifier.ResolveLicenseDirectory(null));
        }

        [Fact]
        public void ComputeHashIsEmptyForNoTextAndStableOtherwise()
        {
            // Null and empty text both hash to the empty string rather than throwing.
            Assert.Equal("", HardwareIdentifier.ComputeHash(null));
            Assert.Equal("", HardwareIdentifier.ComputeHash(""));
            string hash = HardwareIdentifier.ComputeHash("text");
            Assert.NotEmpty(hash);
            Assert.Equal(hash, HardwareIdentifier.ComputeHash("text"));
            // One added character must change the hash.
            Assert.NotEqual(hash, HardwareIdentifier.ComputeHash("texts"));
        }
    }
}
