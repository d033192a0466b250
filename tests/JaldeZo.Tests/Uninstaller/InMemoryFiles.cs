using JaldeZo.Core.Interfaces;

namespace JaldeZo.Tests.Uninstaller;

/// <summary>Read-only in-memory files keyed by full path; patterns support one '*'.</summary>
public sealed class InMemoryFiles : IFileSystemAccessor
{
    public Dictionary<string, string> Files { get; } = new(StringComparer.OrdinalIgnoreCase);

    public bool FileExists(string path) => Files.ContainsKey(path);
    public bool DirectoryExists(string path) => Files.Keys.Any(f => Path.GetDirectoryName(f)!.StartsWith(path, StringComparison.OrdinalIgnoreCase));

    public IReadOnlyList<string> GetFiles(string directory, string searchPattern = "*", bool recursive = false)
    {
        var parts = searchPattern.Split('*');
        return Files.Keys.Where(f => string.Equals(Path.GetDirectoryName(f), directory, StringComparison.OrdinalIgnoreCase)
                                     && Path.GetFileName(f).StartsWith(parts[0], StringComparison.OrdinalIgnoreCase)
                                     && Path.GetFileName(f).EndsWith(parts[^1], StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken = default) => Task.FromResult(Files[path]);
    public IReadOnlyList<string> GetDirectories(string directory, string searchPattern = "*", bool recursive = false) => [];
    public long GetFileSize(string path) => Files[path].Length;
    public DateTime GetLastWriteTime(string path) => DateTime.MinValue;
    public long GetDirectorySize(string path) => 0;
    public Task WriteAllTextAsync(string path, string content, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public void DeleteFile(string path) => throw new NotSupportedException();
    public void DeleteDirectory(string path, bool recursive = false) => throw new NotSupportedException();
    public void CreateDirectory(string path) => throw new NotSupportedException();
    public void CopyFile(string sourceFileName, string destFileName, bool overwrite = false) => throw new NotSupportedException();
}
