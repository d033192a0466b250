namespace JaldeZo.Core.Interfaces;

/// <summary>
/// Read/write file system access abstraction.
/// </summary>
public interface IFileSystemAccessor
{
    bool FileExists(string path);
    bool DirectoryExists(string path);
    /// <summary>
    /// Defaults to the given directory only; pass recursive to include subfolders.
    /// </summary>
    IReadOnlyList<string> GetFiles(string directory, string searchPattern = "*", bool recursive = false);
    IReadOnlyList<string> GetDirectories(string directory, string searchPattern = "*", bool recursive = false);
    long GetFileSize(string path);
    DateTime GetLastWriteTime(string path);
    Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken = default);
    Task WriteAllTextAsync(string path, string content, CancellationToken cancellationToken = default);
    void DeleteFile(string path);
    /// <summary>
    /// Non-recursive by default, so a directory that still holds entries is not removed unless
    /// recursive is set.
    /// </summary>
    void DeleteDirectory(string path, bool recursive = false);
    /// <summary>
    /// Size in bytes of everything stored under the directory.
    /// </summary>
    long GetDirectorySize(string path);

    /// <summary>
    /// Creates the directory and any missing parents.
    /// </summary>
    void CreateDirectory(string path);

    /// <summary>
    /// Copies a file. Parameter order follows .NET <c>File.Copy(source, dest, overwrite)</c>
    /// convention.
    /// </summary>
    void CopyFile(string sourceFileName, string destFileName, bool overwrite = false);
}
