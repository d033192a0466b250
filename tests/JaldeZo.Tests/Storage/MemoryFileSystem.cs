using System.IO.Enumeration;
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Tests.Storage;

/// <summary>In-memory fake of the disk: files with a size and a UTC write time, in folders.</summary>
internal sealed class MemoryFileSystem : IFileSystemAccessor
{
    private readonly Dictionary<string, (long Size, DateTime WrittenUtc)> _files = new(StringComparer.OrdinalIgnoreCase);

    public void AddFile(string path, long size, DateTime writtenUtc) => _files[path] = (size, writtenUtc);

    public bool FileExists(string path) => _files.ContainsKey(path);

    public bool DirectoryExists(string path) => _files.Keys.Any(f => f.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase));

    public IReadOnlyList<string> GetFiles(string directory, string searchPattern = "*", bool recursive = false)
        => _files.Keys.Where(f => Path.GetDirectoryName(f) == directory && FileSystemName.MatchesSimpleExpression(searchPattern, Path.GetFileName(f))).ToList();

    public IReadOnlyList<string> GetDirectories(string directory, string searchPattern = "*", bool recursive = false) => [];

    public long GetFileSize(string path) => _files[path].Size;

    public DateTime GetLastWriteTime(string path) => _files[path].WrittenUtc;

    public void DeleteFile(string path) => _files.Remove(path);

    public long GetDirectorySize(string path) => throw new NotSupportedException();

    public Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken = default) => throw new NotSupportedException();

    public Task WriteAllTextAsync(string path, string content, CancellationToken cancellationToken = default) => throw new NotSupportedException();

    public void DeleteDirectory(string path, bool recursive = false) => throw new NotSupportedException();

    public void CreateDirectory(string path) => throw new NotSupportedException();

    public void CopyFile(string sourceFileName, string destFileName, bool overwrite = false) => throw new NotSupportedException();
}
