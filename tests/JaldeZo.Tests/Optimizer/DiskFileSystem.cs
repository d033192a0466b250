using JaldeZo.Core.Interfaces;

namespace JaldeZo.Tests.Optimizer;

/// <summary>Plain System.IO file system for tests that work in a temp folder.</summary>
public sealed class DiskFileSystem : IFileSystemAccessor
{
    public bool FileExists(string path) => File.Exists(path);
    public bool DirectoryExists(string path) => Directory.Exists(path);
    public IReadOnlyList<string> GetFiles(string directory, string searchPattern = "*", bool recursive = false) =>
        Directory.GetFiles(directory, searchPattern, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
    public IReadOnlyList<string> GetDirectories(string directory, string searchPattern = "*", bool recursive = false) =>
        Directory.GetDirectories(directory, searchPattern, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
    public long GetFileSize(string path) => new FileInfo(path).Length;
    public DateTime GetLastWriteTime(string path) => File.GetLastWriteTime(path);
    public Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken = default) => File.ReadAllTextAsync(path, cancellationToken);
    public Task WriteAllTextAsync(string path, string content, CancellationToken cancellationToken = default) => File.WriteAllTextAsync(path, content, cancellationToken);
    public void DeleteFile(string path) => File.Delete(path);
    public void DeleteDirectory(string path, bool recursive = false) => Directory.Delete(path, recursive);
    public long GetDirectorySize(string path) => 0;
    public void CreateDirectory(string path) => Directory.CreateDirectory(path);
    public void CopyFile(string sourceFileName, string destFileName, bool overwrite = false) => File.Copy(sourceFileName, destFileName, overwrite);
}
