namespace JaldeZo.Core.Interfaces;

/// <summary>
/// Cryptographic file hashing (SHA-256).
/// </summary>
public interface IFileHasher
{
    /// <summary>
    /// Returns the SHA-256 digest of the file's contents as a string.
    /// </summary>
    Task<string> ComputeSha256Async(string filePath, CancellationToken cancellationToken = default);
}
