/*
 * In-memory IFileSystemAccessor for tests. Files live in one dictionary keyed by path, ignoring
 * case. Directories exist only as prefixes of stored file paths. Read, size, time and delete
 * members look up that dictionary. The write, copy and directory-changing members throw
 * NotSupportedException.
 */
using System.IO.Enumeration;
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Tests.Fakes;

/// <summary>In-memory disk for tests: files keyed by full path (case-insensitive), each with its text, size and UTC write time.</summary>
public sealed class FakeFileSystem : IFileSystemAccessor
{
    /// <summary>
    /// Each stored entry holds a file's text, its reported size and its write time.
    /// </summary>
    private readonly Dictionary<string, (string Text, long Size, DateTime WrittenUtc)> _files = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The size is the text length in characters, and the write time is DateTime.MinValue.
    /// </summary>
    public void AddFile(string path, string text) => _files[path] = (text, text.Length, DateTime.MinValue);

    /// <summary>
    /// A file stored only for its size and time; reading it gives an empty string.
    /// </summary>
    public void AddFile(string path, long size, DateTime writtenUtc) => _files[path] = (string.Empty, size, writtenUtc);

    public bool FileExists(string path) => _files.ContainsKey(path);

    /// <summary>
    /// True only when a stored path continues past the given path with a separator. With C:\a\b.txt
    /// stored, C:\a exists but C:\ab.txt does not make C:\a exist.
    /// </summary>
    public bool DirectoryExists(string path) => _files.Keys.Any(f => f.Length > path.Length && f[path.Length] is '/' or '\\'
                                                                     && f.StartsWith(path, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Lists stored paths whose parent directory equals the given one, ignoring case. Names are
    /// matched with the simple wildcard rules, so "*.log" keeps x.log.
    /// </summary>
    public IReadOnlyList<string> GetFiles(string directory, string searchPattern = "*", bool recursive = false) =>
        _files.Keys.Where(f => string.Equals(Path.GetDirectoryName(f), directory, StringComparison.OrdinalIgnoreCase)
                               && FileSystemName.MatchesSimpleExpression(searchPattern, Path.GetFileName(f))).ToList();

    public IReadOnlyList<string> GetDirectories(string directory, string searchPattern = "*", bool recursive = false) => [];

    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException for a path never added. The same holds
    /// for the size and time lookups below.
    /// </summary>
    public Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken = default) => Task.FromResult(_files[path].Text);

    public long GetFileSize(string path) => _files[path].Size;

    public DateTime GetLastWriteTime(string path) => _files[path].WrittenUtc;

    /// <summary>
    /// Removing a path that is not stored does nothing and raises no error.
    /// </summary>
    public void DeleteFile(string path) => _files.Remove(path);

    /// <summary>
    /// The members from here on throw NotSupportedException, so a test that reaches them fails at
    /// once.
    /// </summary>
    public long GetDirectorySize(string path) => throw new NotSupportedException();

    public Task WriteAllTextAsync(string path, string content, CancellationToken cancellationToken = default) => throw new NotSupportedException();

    public void DeleteDirectory(string path, bool recursive = false) => throw new NotSupportedException();

    public void CreateDirectory(string path) => throw new NotSupportedException();

    public void CopyFile(string sourceFileName, string destFileName, bool overwrite = false) => throw new NotSupportedException();
}
