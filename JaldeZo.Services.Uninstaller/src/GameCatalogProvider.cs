/*
 * Builds a case-insensitive lookup of installed Steam and Epic games from each launcher's own
 * files and registry values. DiscoverGameManifestsAsync runs the Steam scan and then the Epic scan
 * over one shared dictionary, so an Epic entry replaces a Steam entry stored under the same key.
 * The Steam scan collects candidate roots and reads libraryfolders.vdf for more library paths. It
 * then reads each appmanifest_*.acf with regular expressions. The Epic scan parses each *.item
 * JSON manifest. Each game is stored under several keys that all point to one GameManifestInfo.
 */
using System.Text.RegularExpressions;
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// Proveedor que analiza y descubre juegos instalados localmente con Steam y Epic Games,
/// mapeando sus configuraciones nativas de instalación a IGameCatalogProvider.
/// </summary>
public sealed class GameCatalogProvider : IGameCatalogProvider
{
    private readonly IRegistryAccessor _registryAccessor;
    private readonly IFileSystemAccessor _fileSystemAccessor;

    public GameCatalogProvider(IRegistryAccessor registryAccessor, IFileSystemAccessor fileSystemAccessor)
    {
        _registryAccessor = registryAccessor ?? throw new ArgumentNullException(nameof(registryAccessor));
        _fileSystemAccessor = fileSystemAccessor ?? throw new ArgumentNullException(nameof(fileSystemAccessor));
    }

    public async Task<IReadOnlyDictionary<string, GameManifestInfo>> DiscoverGameManifestsAsync(CancellationToken cancellationToken = default)
    {
        var catalog = new Dictionary<string, GameManifestInfo>(StringComparer.OrdinalIgnoreCase);

        // Each scan is wrapped separately, so an exception in the Steam scan, including
        // cancellation, still lets the Epic scan run and the method return whatever entries were
        // added.
        try { await ScanSteamGamesAsync(catalog, cancellationToken); } catch { /* Fallo silencioso para no bloquear */ }
        try { await ScanEpicGamesAsync(catalog, cancellationToken); } catch { /* Fallo silencioso para no bloquear */ }

        return catalog;
    }

    /// <summary>Descubrimiento nativo por parseo de ficheros físicos y claves de registro de Steam.</summary>
    private async Task ScanSteamGamesAsync(Dictionary<string, GameManifestInfo> catalog, CancellationToken cancellationToken)
    {
        var steamRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Raíz del usuario
        var userSteamPath = _registryAccessor.GetValue(@"HKCU\Software\Valve\Steam", "SteamPath")?.ToString();
        if (!string.IsNullOrWhiteSpace(userSteamPath))
        {
            // Forward slashes are turned into backslashes so that a registry value written with
            // either separator matches the same root in the set.
            steamRoots.Add(userSteamPath.Replace('/', '\\'));
        }

        // Raíz del equipo
        var installPath = _registryAccessor.GetValue(@"HKLM\SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath")?.ToString();
        if (!string.IsNullOrWhiteSpace(installPath))
        {
            steamRoots.Add(installPath.Replace('/', '\\'));
        }

        // Defaults convencionales
        steamRoots.Add(@"C:\Program Files (x86)\Steam");
        // The defaults are always added, and the case-insensitive set drops them when a registry
        // value already gave the same path.
        steamRoots.Add(@"C:\Program Files\Steam");

        var libraryFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in steamRoots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var vdfPath = Path.Combine(root, "steamapps", "libraryfolders.vdf");
            if (!_fileSystemAccessor.FileExists(vdfPath))
            {
                continue;
            }

            // A root counts as a library only when its libraryfolders.vdf exists.
            libraryFolders.Add(root);
            var content = await _fileSystemAccessor.ReadAllTextAsync(vdfPath, cancellationToken);

            // Captures the quoted value after every "path" key; for example, "path"
            // "D:\\SteamLibrary" yields D:\\SteamLibrary.
            var matches = Regex.Matches(content, "\"path\"\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase);
            foreach (Match match in matches)
            {
                if (!match.Success) continue;
                // VDF doubles its backslashes, so D:\\SteamLibrary becomes D:\SteamLibrary before
                // it is added.
                var pathValue = match.Groups[1].Value.Replace("\\\\", "\\");
                if (!string.IsNullOrWhiteSpace(pathValue))
                {
                    libraryFolders.Add(pathValue);
                }
            }
        }

        // Parseo de appmanifest_*.acf
        foreach (var library in libraryFolders)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var steamAppsDir = Path.Combine(library, "steamapps");
            var commonDir = Path.Combine(steamAppsDir, "common");

            IReadOnlyList<string> acfFiles;
            try
            {
                // A library whose steamapps folder cannot be listed is skipped, and the other
                // libraries are still scanned.
                acfFiles = _fileSystemAccessor.GetFiles(steamAppsDir, "appmanifest_*.acf", recursive: false);
            }
            catch
            {
                continue;
            }

            foreach (var acf in acfFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var content = await _fileSystemAccessor.ReadAllTextAsync(acf, cancellationToken);

                    // Regex.Match takes only the first occurrence of each key in the manifest.
                    var appIdMatch = Regex.Match(content, "\"appid\"\\s+\"(\\d+)\"", RegexOptions.IgnoreCase);
                    var nameMatch = Regex.Match(content, "\"name\"\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase);
                    var dirMatch = Regex.Match(content, "\"installdir\"\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase);
                    var sizeMatch = Regex.Match(content, "\"SizeOnDisk\"\\s+\"(\\d+)\"", RegexOptions.IgnoreCase);

                    // Manifests lacking appid or name are ignored; when present, a missing
                    // installdir falls back to the name and a missing size falls back to 0.
                    if (appIdMatch.Success && nameMatch.Success)
                    {
                        var appId = appIdMatch.Groups[1].Value;
                        var name = nameMatch.Groups[1].Value;
                        var installDirName = dirMatch.Success ? dirMatch.Groups[1].Value : name;
                        
                        long size = 0;
                        // A SizeOnDisk too large for long fails TryParse and leaves the size at 0.
                        if (sizeMatch.Success && long.TryParse(sizeMatch.Groups[1].Value, out var parsedSize))
                        {
                            size = parsedSize;
                        }

                        var fullInstallDir = Path.Combine(commonDir, installDirName);
                        // For D:\SteamLibrary\steamapps\common\Foo, GetPathRoot gives "D:\" and
                        // the trim gives "D:"; "C:" is used only when GetPathRoot returns null.
                        var driveLetter = Path.GetPathRoot(fullInstallDir)?.TrimEnd('\\').ToUpperInvariant() ?? "C:";

                        var info = new GameManifestInfo
                        {
                            AppId = appId,
                            Name = name,
                            InstallPath = fullInstallDir,
                            DriveLetter = driveLetter,
                            SizeOnDiskBytes = size,
                            Launcher = "Steam"
                        };

                        // The indexer overwrites existing keys, so when the same appid appears in
                        // two libraries the manifest read last wins; appid 440 would be reachable
                        // as "440", "Steam App 440" and its name.
                        catalog[appId] = info;
                        catalog[$"Steam App {appId}"] = info;
                        catalog[name] = info; // Mapeo exacto por nombre comercial
                    }
                }
                catch { /* Omite archivos corruptos o manifiestos ilegibles de forma individual */ }
            }
        }
    }

    /// <summary>Descubrimiento nativo por deserialización JSON de manifiestos de Epic Games Launcher.</summary>
    private async Task ScanEpicGamesAsync(Dictionary<string, GameManifestInfo> catalog, CancellationToken cancellationToken)
    {
        // Epic manifests are searched for only in this fixed ProgramData location.
        var manifestsDir = @"C:\ProgramData\Epic\EpicGamesLauncher\Data\Manifests";
        if (!_fileSystemAccessor.DirectoryExists(manifestsDir))
        {
            return;
        }

        IReadOnlyList<string> itemFiles;
        try
        {
            // A listing failure ends the Epic scan quietly and leaves any Steam entries in place.
            itemFiles = _fileSystemAccessor.GetFiles(manifestsDir, "*.item", recursive: false);
        }
        catch { return; }

        foreach (var itemFile in itemFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var content = await _fileSystemAccessor.ReadAllTextAsync(itemFile, cancellationToken);
                // The JsonDocument is disposed at the end of each iteration; invalid JSON throws,
                // and the per-file catch skips that manifest.
                using var doc = System.Text.Json.JsonDocument.Parse(content);
                var root = doc.RootElement;

                // GetString throws when a property holds a non-string value, which also drops that
                // manifest through the catch.
                var displayName = root.TryGetProperty("DisplayName", out var displayNameElem) ? displayNameElem.GetString() : null;
                var installLocation = root.TryGetProperty("InstallLocation", out var installLocElem) ? installLocElem.GetString() : null;
                // InstallSize counts only when it is a JSON number that fits in Int64; anything
                // else gives 0.
                var installSize = root.TryGetProperty("InstallSize", out var installSizeElem) && installSizeElem.ValueKind == System.Text.Json.JsonValueKind.Number && installSizeElem.TryGetInt64(out var parsedSize) ? parsedSize : 0L;
                var appName = root.TryGetProperty("AppName", out var appNameElem) ? appNameElem.GetString() : null;

                // Both the display name and the install location are required, while AppName may
                // be missing.
                if (!string.IsNullOrWhiteSpace(displayName) && !string.IsNullOrWhiteSpace(installLocation))
                {
                    var driveLetter = Path.GetPathRoot(installLocation)?.TrimEnd('\\').ToUpperInvariant() ?? "C:";

                    // AppId falls back to the display name when AppName is absent.
                    var info = new GameManifestInfo
                    {
                        AppId = appName ?? displayName,
                        Name = displayName,
                        InstallPath = installLocation,
                        DriveLetter = driveLetter,
                        SizeOnDiskBytes = installSize,
                        Launcher = "Epic"
                    };

                    // The entry is stored under the display name and, when present, AppName;
                    // either key can overwrite an earlier Steam or Epic entry with the same name,
                    // ignoring case.
                    catalog[displayName] = info;
                    if (!string.IsNullOrWhiteSpace(appName))
                    {
                        catalog[appName] = info;
                    }
                }
            }
            catch { /* Omite archivos corruptos de forma individual */ }
        }
    }
}
