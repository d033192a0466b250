using System.Diagnostics;
using System.IO;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Recovery;

/// <summary>
/// Backs up the profile folders of the usual browsers (Chrome, Edge, Brave, Vivaldi, Firefox,
/// Opera) from the user's AppData.
/// </summary>
public sealed class BrowserBackupHarvester : IBrowserBackupHarvester
{
    private readonly IFileSystemAccessor _fileSystem;
    private readonly IShareTolerantFileCopier _copier;
    private readonly IReadOnlyList<(string Name, string Root)> _browsers;
    private readonly IReadOnlyList<string> _publicRoots;

    public BrowserBackupHarvester(
        IFileSystemAccessor fileSystem,
        string? localAppDataPath = null,
        string? roamingAppDataPath = null,
        IShareTolerantFileCopier? copier = null,
        IReadOnlyList<string>? publicRoots = null)
    {
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        var local = localAppDataPath ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = roamingAppDataPath ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _browsers =
        [
            ("Chrome", Path.Combine(local, "Google", "Chrome", "User Data")),
            ("Edge", Path.Combine(local, "Microsoft", "Edge", "User Data")),
            ("Brave", Path.Combine(local, "BraveSoftware", "Brave-Browser", "User Data")),
            ("Vivaldi", Path.Combine(local, "Vivaldi", "User Data")),
            ("Firefox", Path.Combine(roaming, "Mozilla", "Firefox", "Profiles")),
            ("Opera", Path.Combine(roaming, "Opera Software", "Opera Stable"))
        ];
        _copier = copier ?? new ShareTolerantFileCopier();
        _publicRoots = publicRoots ?? HarvestTargetValidator.DefaultPublicRoots();
    }

    /// <summary>
    /// This overload never carries consent, so it always comes back as a rejection with the consent
    /// message.
    /// </summary>
    public Task<UserDataBackupResult> HarvestAsync(string targetDirectory, CancellationToken cancellationToken = default)
        => HarvestAsync(targetDirectory, acknowledgeSensitiveData: false, cancellationToken);

    public async Task<UserDataBackupResult> HarvestAsync(
        string targetDirectory,
        bool acknowledgeSensitiveData,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(targetDirectory))
        {
            throw new ArgumentException("Target directory cannot be null or whitespace.", nameof(targetDirectory));
        }

        // Profiles hold cookies, sessions and saved passwords: consent comes before anything else.
        if (!acknowledgeSensitiveData)
        {
            return HarvestSession.Rejected(BackupCategory.Browsers, targetDirectory, HarvestTargetValidator.ConsentMessage);
        }

        var rejection = HarvestTargetValidator.Validate(targetDirectory, _browsers.Select(b => b.Root), _publicRoots);
        if (rejection is not null)
        {
            return HarvestSession.Rejected(BackupCategory.Browsers, targetDirectory, rejection);
        }

        return await Task.Run(() => Run(targetDirectory, cancellationToken), CancellationToken.None).ConfigureAwait(false);
    }

    private UserDataBackupResult Run(string target, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var session = new HarvestSession(_fileSystem, _copier);

        try
        {
            _fileSystem.CreateDirectory(target);
            foreach (var (name, root) in _browsers.Where(b => _fileSystem.DirectoryExists(b.Root)))
            {
                session.AddDiscovered(name);
                session.CopyDirectoryFiles(root, Path.Combine(target, "Browsers", name), cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            session.AddError("Operación cancelada: el resultado es parcial.");
        }

        return session.Build(BackupCategory.Browsers, target, stopwatch.Elapsed);
    }
}
