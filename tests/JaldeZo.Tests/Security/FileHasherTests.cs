/*
 * Checks that FileHasher returns the SHA-256 of a file's bytes as lowercase hex.
 */
using JaldeZo.Services.Security;

namespace JaldeZo.Tests.Security;

public sealed class FileHasherTests
{
    [Fact]
    public async Task HashesFileContentsAsLowercaseSha256()
    {
        string path = Path.GetTempFileName();
        try
        {
            await File.WriteAllTextAsync(path, "abc");

            string hash = await new FileHasher().ComputeSha256Async(path);

            // The expected value is the SHA-256 of the three UTF-8 bytes of "abc";
            // WriteAllTextAsync writes them without a byte order mark.
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", hash);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
