using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Self-healing game discovery (<see cref="ISteamLibraryLocator"/>).
///
/// This locator (1) reads the Steam install path from the registry through the injected
/// <see cref="IRegistryAccessor"/> (mockable), falling back to the default install folders; (2) parses
/// <c>libraryfolders.vdf</c> with a tolerant regex, validated with <see cref="IFileSystemAccessor.DirectoryExists"/>;
/// and (3) scans the real fixed/removable drives for a <c>SteamLibrary</c> folder. Every accessor and the drive
/// enumeration are injectable so the whole thing is deterministic under test.
/// </summary>
public sealed class SteamLibraryLocator : ISteamLibraryLocator
{
    /// <summary>ACF <c>StateFlags</c> bit for a fully installed app.</summary>
    private const long FullyInstalledFlag = 4; // 0b100

    private readonly IRegistryAccessor _registryAccessor;
    private readonly IFileSystemAccessor _fileSystemAccessor;
    private readonly Func<IReadOnlyList<string>> _driveRoots;
    private readonly string? _epicManifestsDir;
    private readonly InstalledProgramsProbe _probe;

    /// <param name="registryAccessor">Registry abstraction (mockable).</param>
    /// <param name="fileSystemAccessor">File abstraction (mockable).</param>
    /// <param name="driveRoots">Optional drive enumeration override (deterministic tests). Defaults to real DriveInfo.</param>
    /// <param name="epicManifestsDir">Override of the real <c>%ProgramData%\Epic\EpicGamesLauncher\Data\Manifests</c> dir (tests).</param>
    /// <param name="programDataDir">Base directory for the installed-programs probe (tests; defaults to real).</param>
    public SteamLibraryLocator(
        IRegistryAccessor registryAccessor,
        IFileSystemAccessor fileSystemAccessor,
        Func<IReadOnlyList<string>>? driveRoots = null,
        string? epicManifestsDir = null,
        string? programDataDir = null)
    {
        _registryAccessor = registryAccessor ?? throw new ArgumentNullException(nameof(registryAccessor));
        _fileSystemAccessor = fileSystemAccessor ?? throw new ArgumentNullException(nameof(fileSystemAccessor));
        // Falls back to the real drive list when no override is given, so callers never need to
        // supply one; tests pass a fixed list to stay independent of the machine.
        _driveRoots = driveRoots ?? RealLocalDriveRoots;
        _epicManifestsDir = epicManifestsDir;
        // The probe shares the same registry and file accessors, so a mocked locator also mocks
        // installed-program lookups.
        _probe = new InstalledProgramsProbe(registryAccessor, fileSystemAccessor, programDataDir);
    }

    public string? GetSteamInstallPath()
    {
        // 1) Per-user registry hive first.
        var hkcu = _registryAccessor.GetValue(@"HKCU\Software\Valve\Steam", "SteamPath")?.ToString();
        if (!string.IsNullOrWhiteSpace(hkcu))
        {
            // Steam may store this path with forward slashes; normalising first keeps the
            // directory check and the HashSet in GetAllLibraryFolders from treating "C:/Steam" and
            // "C:\Steam" as different entries.
            var normalized = hkcu.Replace('/', '\\');
            // A stale registry value pointing at a removed folder is skipped, so the next source
            // is tried instead.
            if (_fileSystemAccessor.DirectoryExists(normalized))
            {
                return normalized;
            }
        }

        // 2) Machine-wide HKLM hive (32-bit registry view).
        var hklm = _registryAccessor.GetValue(@"HKLM\SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath")?.ToString();
        if (!string.IsNullOrWhiteSpace(hklm))
        {
            var normalized = hklm.Replace('/', '\\');
            if (_fileSystemAccessor.DirectoryExists(normalized))
            {
                return normalized;
            }
        }

        // 3) Last-resort default install folders.
        foreach (var root in new[] { @"C:\Program Files (x86)\Steam", @"C:\Program Files\Steam" })
        {
            if (_fileSystemAccessor.DirectoryExists(root))
            {
                return root;
            }
        }

        return null;
    }

    public IEnumerable<string> GetLibraryPaths() => GetAllLibraryFolders();

    public IReadOnlyList<string> GetAllLibraryFolders()
    {
        // Case-insensitive set because Windows paths are case-insensitive; the install folder, a
        // vdf entry and a drive-scan hit often name the same library.
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var steamPath = GetSteamInstallPath();
        if (!string.IsNullOrEmpty(steamPath))
        {
            // The install folder itself is always a library, even when libraryfolders.vdf is
            // missing or unreadable.
            found.Add(steamPath);
            foreach (var lib in ReadVdfLibraryPaths(steamPath))
            {
                found.Add(lib);
            }
        }

        // The drive scan runs even when Steam is not found, so a library on another drive is still
        // discovered after a broken or missing install.
        foreach (var root in _driveRoots())
        {
            var candidate = Path.Combine(root, "SteamLibrary");
            if (_fileSystemAccessor.DirectoryExists(candidate))
            {
                found.Add(candidate);
            }
        }

        // Order follows insertion into a HashSet, which is not guaranteed, so callers must not
        // rely on the install folder coming first.
        return found.ToList();
    }

    private IEnumerable<string> ReadVdfLibraryPaths(string steamInstallPath)
    {
        var vdfPath = Path.Combine(steamInstallPath, "steamapps", "libraryfolders.vdf");
        if (!_fileSystemAccessor.FileExists(vdfPath))
        {
            return Array.Empty<string>();
        }

        string content;
        try
        {
            // Blocks on the async read because this method is synchronous; a read or permission
            // failure yields no vdf libraries rather than an exception.
            content = _fileSystemAccessor.ReadAllTextAsync(vdfPath).GetAwaiter().GetResult();
        }
        catch (IOException) { return Array.Empty<string>(); }
        catch (UnauthorizedAccessException) { return Array.Empty<string>(); }

        // Tolerant matcher (case-insensitive, any whitespace run), validated against the real filesystem.
        var found = new List<string>();
        foreach (Match match in Regex.Matches(content, "\"path\"\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase))
        {
            // The vdf escapes backslashes, so "D:\\\\Games" becomes "D:\\Games"; the path is then
            // normalised the same way as the registry path.
            var raw = match.Groups[1].Value.Replace("\\\\", @"\").Replace('/', '\\').Trim();
            // Libraries listed in the vdf but no longer present, such as an unplugged drive, are
            // dropped here.
            if (!string.IsNullOrWhiteSpace(raw) && _fileSystemAccessor.DirectoryExists(raw))
            {
                found.Add(raw);
            }
        }

        return found;
    }

    public string? FindGameInstallPath(string gameSubdir)
    {
        // Returns the first library containing the folder; a game copied into two libraries
        // resolves to whichever the set yields first.
        foreach (var library in GetAllLibraryFolders())
        {
            var candidate = Path.Combine(library, "steamapps", "common", gameSubdir);
            if (_fileSystemAccessor.DirectoryExists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    public string? FindCs2UserDataConfig()
    {
        var steamPath = GetSteamInstallPath();
        if (string.IsNullOrEmpty(steamPath))
        {
            return null;
        }

        // CS2 app id 730 -> userdata\<steamid>\730\local\cfg\cs2_video.txt. Enumerate the Steam user
        // folders rather than hardcoding one.
        var userDataRoot = Path.Combine(steamPath, "userdata");
        if (!_fileSystemAccessor.DirectoryExists(userDataRoot))
        {
            return null;
        }

        try
        {
            // Only the direct children of userdata are taken, one folder per Steam account.
            var userDirs = _fileSystemAccessor.GetDirectories(userDataRoot, "*", recursive: false);
            string? fallbackPath = null;

            foreach (var userDir in userDirs)
            {
                var candidate = Path.Combine(userDir, "730", "local", "cfg", "cs2_video.txt");
                if (_fileSystemAccessor.FileExists(candidate))
                {
                    return candidate; // prefer the one that already exists
                }

                // The first account folder is kept so the caller still gets a writable target when
                // no account has the file yet.
                fallbackPath ??= candidate; // remember the first plausible user folder
            }

            // Null when userdata holds no account folders at all.
            return fallbackPath; // a user folder exists even if cs2_video.txt hasn't been written yet
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Only the app id is used; the subdirectory and executable arguments do not affect the result.
    /// </summary>
    public bool IsSteamAppInstalled(uint appId, string? gameSubdir = null, string? executableRelativePath = null) =>
        FindSteamAppInstallPath(appId) is not null;

    public string? FindSteamAppInstallPath(uint appId)
    {
        foreach (var library in GetAllLibraryFolders())
        {
            // Each library keeps its own manifests, so every library is checked until one resolves
            // to a real install.
            var manifest = Path.Combine(library, "steamapps", $"appmanifest_{appId}.acf");
            if (!_fileSystemAccessor.FileExists(manifest))
            {
                continue;
            }

            var installPath = TryResolveManifestInstall(library, manifest);
            if (installPath is not null)
            {
                return installPath;
            }
        }

        return null;
    }

    /// <summary>
    /// Resolves one appmanifest ACF to a REAL installed directory, or null if the app is not actually
    /// installed. Trusting the manifest alone false-positives an app whose manifest
    /// exists but is uninstalled. We require the app to be FULLY installed (<c>StateFlags &amp; 4</c>),
    /// derive the directory from the <c>installdir</c> name REJECTING any escaping/rooted path, and
    /// verify that directory exists on disk before returning it.
    /// </summary>
    private string? TryResolveManifestInstall(string library, string manifestPath)
    {
        string content;
        try
        {
            content = _fileSystemAccessor.ReadAllTextAsync(manifestPath).GetAwaiter().GetResult();
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }

        // Both fields are required; a manifest missing either one counts as not installed rather
        // than guessed.
        var stateMatch = Regex.Match(content, "\"StateFlags\"\\s+\"(\\d+)\"", RegexOptions.IgnoreCase);
        var installDirMatch = Regex.Match(content, "\"installdir\"\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase);

        if (!stateMatch.Success || !installDirMatch.Success)
        {
            return null;
        }

        // Fully installed = StateFlags has the FullyInstalled bit; otherwise the app is mid-install
        // or uninstalled.
        if (!long.TryParse(stateMatch.Groups[1].Value, out var stateFlags) ||
            (stateFlags & FullyInstalledFlag) == 0)
        {
            return null;
        }

        // Trimmed so that stray whitespace does not produce a folder name that never exists.
        var installDir = installDirMatch.Groups[1].Value.Trim();

        // Safety: reject any traversal / rooted value so a crafted manifest can never escape the
        // library's steamapps/common directory ("..\..\..", absolute roots, etc.).
        if (installDir.Length == 0 ||
            installDir.Contains("..", StringComparison.Ordinal) ||
            Path.IsPathRooted(installDir))
        {
            return null;
        }

        // And the resolved directory must actually exist on disk.
        var candidate = Path.Combine(library, "steamapps", "common", installDir);
        // The manifest can be fully installed while its folder was deleted by hand; only a folder
        // present on disk counts.
        return _fileSystemAccessor.DirectoryExists(candidate) ? candidate : null;
    }

    // ------------------------------------------------------------------ Epic Games Launcher

    public string? FindEpicInstallPath(params string[] appNamesOrTitles)
    {
        // Resolved on every call so the override, used in tests, always wins over the real
        // ProgramData location.
        var manifestsDir = _epicManifestsDir
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Epic", "EpicGamesLauncher", "Data", "Manifests");

        // With no names, nothing could match, so the manifest folder is not scanned at all.
        if (appNamesOrTitles is null || appNamesOrTitles.Length == 0 || !_fileSystemAccessor.DirectoryExists(manifestsDir))
        {
            return null;
        }

        foreach (var item in _fileSystemAccessor.GetFiles(manifestsDir, "*.item", recursive: false))
        {
            var installLocation = TryReadEpicItem(item, appNamesOrTitles);
            if (installLocation is not null)
            {
                return installLocation;
            }
        }

        return null;
    }

    private string? TryReadEpicItem(string itemPath, string[] names)
    {
        try
        {
            var content = _fileSystemAccessor.ReadAllTextAsync(itemPath).GetAwaiter().GetResult();
            // Each .item file is a JSON manifest; one malformed file is skipped by the
            // JsonException catch without stopping the scan of the others.
            using var doc = JsonDocument.Parse(content);
            var root = doc.RootElement;

            var appName = JsonString(root, "AppName");
            var title = JsonString(root, "DisplayName");
            var location = JsonString(root, "InstallLocation");
            // Only a literal JSON true marks the install as incomplete; a missing flag or any
            // other value counts as complete.
            var incomplete = root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("bIsIncompleteInstall", out var incProp)
                && incProp.ValueKind == JsonValueKind.True;

            // Matches on either the internal app name or the display title, ignoring case; blank
            // search names are skipped so they never match a manifest missing both fields.
            var matches = names.Any(n => !string.IsNullOrWhiteSpace(n) &&
                (string.Equals(n, appName, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(n, title, StringComparison.OrdinalIgnoreCase)));

            // Only the first matching, complete manifest whose folder exists is returned.
            return matches && !incomplete && !string.IsNullOrWhiteSpace(location) && _fileSystemAccessor.DirectoryExists(location)
                ? location
                : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (JsonException) { return null; }
    }

    private static string? JsonString(JsonElement root, string name)
    {
        // Non-object roots and non-string values give null, so a manifest with unexpected shapes
        // is rejected rather than throwing.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(name, out var prop) ||
            prop.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return prop.GetString();
    }

    // ------------------------------------------------------------------ installed programs

    public IReadOnlyList<InstalledGameHit> FindLauncherInstalls(GameInstallSpec spec) => _probe.Find(spec);

    public IReadOnlyList<string> GetDriveRoots() => _driveRoots();

    /// <summary>Real local fixed/removable, ready drives (e.g. <c>C:\</c>, <c>D:\</c>). Never a hardcoded letter list.</summary>
    private static IReadOnlyList<string> RealLocalDriveRoots()
    {
        try
        {
            // IsReady drops empty card readers and disc drives, whose RootDirectory access would
            // otherwise fail.
            return DriveInfo.GetDrives()
                .Where(d => (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable) && d.IsReady)
                .Select(d => d.RootDirectory.FullName)
                .ToList();
        }
        catch (IOException) { return Array.Empty<string>(); }
        catch (UnauthorizedAccessException) { return Array.Empty<string>(); }
    }
}
