using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// Default file-system accessor, the one the container registers: defers every check and enumeration to the
/// disk at the moment it runs, so a planning/purge session never serves a
/// stale File.Exists (TOCTOU).
/// </summary>
public sealed class FileSystemAccessor : IFileSystemAccessor
{
    public bool FileExists(string path) => File.Exists(path);

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public IReadOnlyList<string> GetFiles(string directory, string searchPattern = "*", bool recursive = false)
        => Directory.EnumerateFiles(directory, searchPattern, Options(recursive)).ToList();

    public IReadOnlyList<string> GetDirectories(string directory, string searchPattern = "*", bool recursive = false)
        => Directory.EnumerateDirectories(directory, searchPattern, Options(recursive)).ToList();

    public long GetFileSize(string path) => new FileInfo(path).Length;

    /// <summary>
    /// Returns UTC, not local time, despite the interface name. A missing path gives
    /// DateTime.MinValue rather than the 1601 placeholder, so callers can tell it is unavailable.
    /// </summary>
    public DateTime GetLastWriteTime(string path)
    {
        var written = File.GetLastWriteTimeUtc(path);
        return written == DateTime.FromFileTimeUtc(0) ? DateTime.MinValue : written;
    }

    public Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken = default)
        => File.ReadAllTextAsync(path, cancellationToken);

    public Task WriteAllTextAsync(string path, string content, CancellationToken cancellationToken = default)
        => File.WriteAllTextAsync(path, content, cancellationToken);

    public void DeleteFile(string path) => File.Delete(path);

    public void DeleteDirectory(string path, bool recursive = false) => Directory.Delete(path, recursive);

    public long GetDirectorySize(string path)
        => new DirectoryInfo(path)
            .EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
            .Sum(f => f.Length);

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    public void CopyFile(string sourceFileName, string destFileName, bool overwrite = false)
        => File.Copy(sourceFileName, destFileName, overwrite);

    private static EnumerationOptions Options(bool recursive)
        => new() { RecurseSubdirectories = recursive, IgnoreInaccessible = true };
}
