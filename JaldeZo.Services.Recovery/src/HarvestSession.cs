using System.IO;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Recovery;

/// <summary>
/// Mutable state of a single harvest run: the items discovered, the files copied, the errors
/// hit, and the running byte count. Lets the harvester's helper methods take one parameter
/// instead of an unwieldy list of collections and counters.
/// </summary>
internal sealed class HarvestSession
{
    private readonly IFileSystemAccessor _fileSystem;
    private readonly IShareTolerantFileCopier _copier;
    /// <summary>
    /// Summed across every copied file; a file that fails to copy adds nothing.
    /// </summary>
    private long _bytes;

    private readonly List<string> _discovered = new();
    private readonly List<string> _copied = new();
    private readonly List<string> _errors = new();

    public HarvestSession(IFileSystemAccessor fileSystem, IShareTolerantFileCopier copier)
    {
        _fileSystem = fileSystem;
        _copier = copier;
    }

    public void AddDiscovered(string item) => _discovered.Add(item);

    public void AddError(string error) => _errors.Add(error);

    /// <summary>Copies <paramref name="source"/> to <paramref name="destination"/>, creating the
    /// destination directory and recording the result. I/O errors are captured, not thrown, so a
    /// single locked file never aborts the whole harvest.</summary>
    public void CopyFile(string source, string destination)
    {
        try
        {
            var destDir = Path.GetDirectoryName(destination);
            // The directory is created on the first file for that folder, so empty source folders
            // leave no trace in the destination.
            if (!string.IsNullOrEmpty(destDir) && !_fileSystem.DirectoryExists(destDir))
            {
                _fileSystem.CreateDirectory(destDir);
            }

            // Read a still-open game save without exclusive access.
            _bytes += _copier.Copy(source, destination);
            // Recorded only after the copy returns, so CopiedFiles lists just the destinations
            // that were fully written.
            _copied.Add(destination);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The error joins the list that Build counts, so any failed file makes the whole run
            // report Success false while the other files still get copied.
            _errors.Add($"Failed to copy '{source}' to '{destination}': {ex.Message}");
        }
    }

    /// <summary>Copies every file under <paramref name="sourceDir"/> into <paramref name="destDir"/>
    /// through <see cref="CopyFile"/>; a folder that cannot be listed is recorded as an error.</summary>
    public void CopyDirectoryFiles(string sourceDir, string destDir, CancellationToken cancellationToken)
    {
        try
        {
            foreach (var file in _fileSystem.GetFiles(sourceDir, "*", true))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The relative path keeps the source's tree layout under the destination, e.g.
                // "Game\Profiles\1.sav" lands at destDir\Profiles\1.sav.
                var relativePath = Path.GetRelativePath(sourceDir, file);
                CopyFile(file, Path.Combine(destDir, relativePath));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AddError($"Failed to harvest files from '{sourceDir}': {ex.Message}");
        }
    }

    /// <summary>
    /// Success means no errors at all; a run that found nothing to copy still succeeds.
    /// </summary>
    public UserDataBackupResult Build(BackupCategory category, string target, TimeSpan duration) => new()
    {
        Category = category,
        Success = _errors.Count == 0,
        DestinationPath = target,
        FilesCopied = _copied.Count,
        BytesTransferred = _bytes,
        DiscoveredItems = _discovered.ToArray(),
        CopiedFiles = _copied.ToArray(),
        Errors = _errors.ToArray(),
        Duration = duration
    };

    /// <summary>A run that refused to start (no consent, or a disallowed destination): nothing was
    /// discovered or copied, so the result carries only the rejection reason.</summary>
    public static UserDataBackupResult Rejected(BackupCategory category, string target, string reason) => new()
    {
        Category = category,
        Success = false,
        DestinationPath = target,
        Errors = new[] { reason },
    };
}
