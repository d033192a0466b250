namespace JaldeZo.Core.Interfaces;

/// <summary>
/// ACL-hardening seam for security-sensitive state directories and files.
/// </summary>
public interface IProtectedStateStore
{
    /// <summary>
    /// Ensures the directory carries a restrictive ACL. Does NOT create the directory —
    /// callers create first via <see cref="IFileSystemAccessor.CreateDirectory"/>.
    /// </summary>
    /// <returns>True when the directory is (now) protected; false when it is missing.</returns>
    bool EnsureDirectorySecure(string directoryPath);

    /// <summary>
    /// Ensures an existing file carries a restrictive ACL. Does NOT create the file.
    /// </summary>
    /// <returns>True when the file is (now) protected; false when it is missing.</returns>
    bool EnsureFileSecure(string filePath);
}
