/*
 * Backs up game saves from three source trees into a target folder: the profile's Saved Games
 * folder, the My Games folder under Documents, and chosen top-level folders of local application
 * data. HarvestAsync refuses without the consent flag or when HarvestTargetValidator rejects the
 * target, then runs the copy on a pool thread. Every discovery, copy, byte count and error goes
 * into one HarvestSession, whose Build turns it into the result. Scan failures and cancellation
 * become error entries, which makes Success false while keeping what was already copied.
 */
using System.Diagnostics;
using System.IO;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Recovery;

/// <summary>
/// Harvests PC game saves and configuration files from standard Windows locations.
/// </summary>
public sealed class GameSaveHarvester : IGameSaveHarvester
{
    private readonly IFileSystemAccessor _fileSystem;
    private readonly IShareTolerantFileCopier _copier;
    private readonly string _userProfilePath;
    private readonly string _documentsPath;
    private readonly string _localAppDataPath;
    private readonly IReadOnlyList<string> _publicRoots;

    /// <summary>
    /// Only the file-system accessor is required; each other argument, when null, falls back to the
    /// current user's special folders, a new ShareTolerantFileCopier or the validator's default
    /// public roots, so every path can also be supplied explicitly.
    /// </summary>
    public GameSaveHarvester(
        IFileSystemAccessor fileSystem,
        string? userProfilePath = null,
        string? documentsPath = null,
        string? localAppDataPath = null,
        IShareTolerantFileCopier? copier = null,
        IReadOnlyList<string>? publicRoots = null)
    {
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _userProfilePath = userProfilePath ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        _documentsPath = documentsPath ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        _localAppDataPath = localAppDataPath ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _copier = copier ?? new ShareTolerantFileCopier();
        _publicRoots = publicRoots ?? HarvestTargetValidator.DefaultPublicRoots();
    }

    private string SavedGamesRoot => Path.Combine(_userProfilePath, "Saved Games");

    /// <summary>
    /// Prefers Documents\My Games; the profile's Documents\My Games is used only when the first is
    /// missing and the second exists. If neither exists, the Documents path is returned and
    /// HarvestFolder simply skips it.
    /// </summary>
    private string MyGamesRoot
    {
        get
        {
            var documentsMyGames = Path.Combine(_documentsPath, "My Games");
            var fallbackMyGames = Path.Combine(_userProfilePath, "Documents", "My Games");
            return _fileSystem.DirectoryExists(documentsMyGames) || !_fileSystem.DirectoryExists(fallbackMyGames)
                ? documentsMyGames
                : fallbackMyGames;
        }
    }

    /// <summary>
    /// Passes false for consent, so this overload always returns the consent rejection without
    /// touching any file.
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

        if (!acknowledgeSensitiveData)
        {
            return HarvestSession.Rejected(
                BackupCategory.GameSaves,
                targetDirectory,
                HarvestTargetValidator.ConsentMessage);
        }

        // All three source roots are checked so the target never lies inside a tree the harvest
        // reads, where its own copies would be scanned again.
        var sourceRoots = new[] { SavedGamesRoot, MyGamesRoot, _localAppDataPath };
        var rejection = HarvestTargetValidator.Validate(targetDirectory, sourceRoots, _publicRoots);
        if (rejection is not null)
        {
            return HarvestSession.Rejected(BackupCategory.GameSaves, targetDirectory, rejection);
        }

        // CancellationToken.None keeps Task.Run from handing back a canceled task when the token
        // is already set; Run checks the token itself and turns cancellation into an error entry
        // in the result.
        return await Task.Run(() => Run(targetDirectory, cancellationToken), CancellationToken.None).ConfigureAwait(false);
    }

    private UserDataBackupResult Run(string target, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var session = new HarvestSession(_fileSystem, _copier);

        try
        {
            _fileSystem.CreateDirectory(target);
            // This order is the order of DiscoveredItems and CopiedFiles in the result: Saved
            // Games, then My Games, then local application data.
            HarvestFolder(SavedGamesRoot, "Saved Games", target, session, cancellationToken);
            HarvestFolder(MyGamesRoot, "My Games", target, session, cancellationToken);
            HarvestLocalAppData(target, session, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation from any nested loop lands here; files copied so far stay on disk and
            // in the session, and this extra error makes Success false.
            session.AddError("Operación cancelada: el resultado es parcial.");
        }

        return session.Build(BackupCategory.GameSaves, target, stopwatch.Elapsed);
    }

    /// <summary>
    /// Matched against the whole folder name, ignoring case; a listed name qualifies even when no
    /// other test matches.
    /// </summary>
    private static readonly HashSet<string> KnownPublishers = new(StringComparer.OrdinalIgnoreCase)
    {
        "Rockstar Games", "CD Projekt Red", "Ubisoft", "Ubisoft Game Launcher",
        "Electronic Arts", "EA Games", "Capcom", "FromSoftware", "2K Games",
        "Bethesda Softworks", "Larian Studios", "Square Enix", "Bandai Namco",
        "Activision", "Blizzard", "SEGA", "WB Games", "Remedy", "Paradox Interactive",
        "BioWare", "EpicGamesLauncher",
    };

    /// <summary>
    /// Checked before every other test, so a folder named Temp or Packages is skipped even if it
    /// holds a Saves subfolder.
    /// </summary>
    private static readonly string[] ExcludedLocalDirs = { "Temp", "Microsoft", "Google", "Packages" };
    private static readonly string[] SaveSubfolders = { "Saved", "SaveGames", "SavedGames", "Saves" };

    /// <summary>
    /// Unlike HarvestFolder, only qualifying top-level directories are copied and loose files in
    /// the root are left out; each goes to GameSaves/LocalAppData/&lt;name&gt; under the target.
    /// </summary>
    private void HarvestLocalAppData(string target, HarvestSession session, CancellationToken cancellationToken)
    {
        if (!_fileSystem.DirectoryExists(_localAppDataPath))
        {
            return;
        }

        try
        {
            foreach (var dir in _fileSystem.GetDirectories(_localAppDataPath, "*", false))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var dirName = Path.GetFileName(dir);

                if (IsGameSaveDirectory(dir, dirName))
                {
                    session.AddDiscovered($"LocalAppData/{dirName}");
                    session.CopyDirectoryFiles(dir, Path.Combine(target, "GameSaves", "LocalAppData", dirName), cancellationToken);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only listing errors reach here; OperationCanceledException is not caught and passes
            // up to Run.
            session.AddError($"Failed to scan '{_localAppDataPath}': {ex.Message}");
        }
    }

    private bool IsGameSaveDirectory(string dir, string dirName)
    {
        if (Array.Exists(ExcludedLocalDirs, e => e.Equals(dirName, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // Tests run cheapest first and stop at the first match: "MyGameStudio" matches the "Game"
        // substring without disk access, while "Foo" qualifies only when Foo\Saves or another
        // listed subfolder exists.
        return KnownPublishers.Contains(dirName) ||
               dirName.Contains("Game", StringComparison.OrdinalIgnoreCase) ||
               dirName.Contains("Saved", StringComparison.OrdinalIgnoreCase) ||
               Array.Exists(SaveSubfolders, s => _fileSystem.DirectoryExists(Path.Combine(dir, s)));
    }

    /// <summary>
    /// Copies every subdirectory without filtering, then the root's own files: Saved
    /// Games\Foo\a\slot1.sav goes to target\GameSaves\Saved Games\Foo\a\slot1.sav, and Saved
    /// Games\x.cfg to target\GameSaves\Saved Games\x.cfg.
    /// </summary>
    private void HarvestFolder(string rootDir, string subCategory, string target, HarvestSession session, CancellationToken cancellationToken)
    {
        if (!_fileSystem.DirectoryExists(rootDir))
        {
            return;
        }

        try
        {
            foreach (var subDir in _fileSystem.GetDirectories(rootDir, "*", false))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var dirName = Path.GetFileName(subDir);
                session.AddDiscovered($"{subCategory}/{dirName}");
                session.CopyDirectoryFiles(subDir, Path.Combine(target, "GameSaves", subCategory, dirName), cancellationToken);
            }

            foreach (var file in _fileSystem.GetFiles(rootDir, "*", false))
            {
                cancellationToken.ThrowIfCancellationRequested();
                session.CopyFile(file, Path.Combine(target, "GameSaves", subCategory, Path.GetFileName(file)));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A listing failure skips this root's remaining entries but keeps files already
            // copied, and the next root still runs.
            session.AddError($"Failed to scan '{rootDir}': {ex.Message}");
        }
    }
}
