/*
 * Builds a list of installed applications from three sources, in this order: the registry
 * uninstall keys, AppX packages read through a PowerShell query that returns JSON, and the table
 * printed by winget list. Entries are de-duplicated by display name, ignoring case, so the first
 * source to report a name wins and registry entries take priority. Registry entries are enriched
 * by optional collaborators: a usage analyzer gives last-run time and count, a game catalog
 * overrides location, size and drive, and a file system accessor measures folder size when the
 * registry gives none. Failures in the catalog, AppX and winget steps are swallowed, so a partial
 * list is still returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// Depends only on the injected accessors and the process runner, so every source can be replaced
/// in isolation.
/// </summary>
public sealed class AppDiscoveryEngine : IAppDiscoveryEngine
{
    private readonly IRegistryAccessor _registryAccessor;
    private readonly IProcessRunner _processRunner;
    /// <summary>
    /// These three collaborators are optional, and each enrichment step that needs one is skipped
    /// when it is null.
    /// </summary>
    private readonly IUserAssistAnalyzer? _userAssistAnalyzer;
    private readonly IGameCatalogProvider? _gameCatalogProvider;
    private readonly IFileSystemAccessor? _fileSystemAccessor;

    /// <summary>
    /// The registry accessor and process runner are required and throw ArgumentNullException when
    /// null; the rest may be omitted.
    /// </summary>
    public AppDiscoveryEngine(
        IRegistryAccessor registryAccessor,
        IProcessRunner processRunner,
        IUserAssistAnalyzer? userAssistAnalyzer = null,
        IGameCatalogProvider? gameCatalogProvider = null,
        IFileSystemAccessor? fileSystemAccessor = null)
    {
        _registryAccessor = registryAccessor ?? throw new ArgumentNullException(nameof(registryAccessor));
        _processRunner = processRunner ?? throw new ArgumentNullException(nameof(processRunner));
        _userAssistAnalyzer = userAssistAnalyzer;
        _gameCatalogProvider = gameCatalogProvider;
        _fileSystemAccessor = fileSystemAccessor;
    }

    /// <summary>
    /// Covers the native and WOW6432Node views of each hive, and both views of a hive share one
    /// source tag. Order matters because de-duplication keeps the first name seen, so HKLM native
    /// entries win over all others.
    /// </summary>
    private static readonly (string Path, AppSource Source)[] RegistryUninstallRoots =
    {
        (@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", AppSource.RegistryHKLM),
        (@"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", AppSource.RegistryHKLM),
        (@"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", AppSource.RegistryHKCU),
        (@"HKCU\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", AppSource.RegistryHKCU)
    };

    /// <summary>
    /// Scans all standard applications across registry, AppX packages, and Winget.
    /// </summary>
    public async Task<IReadOnlyList<InstalledApplication>> DiscoverApplicationsAsync(CancellationToken cancellationToken = default)
    {
        var discoveredApps = new List<InstalledApplication>();
        // Shared across all three sources: an app called "Foo" in HKLM and "FOO" from winget
        // yields only the HKLM entry.
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Fetch steam games manifest data
        IReadOnlyDictionary<string, GameManifestInfo>? gameCatalog = null;
        if (_gameCatalogProvider != null)
        {
            // Any exception from the catalog provider, cancellation included, leaves gameCatalog
            // null, and game matching is then skipped for every registry entry.
            try { gameCatalog = await _gameCatalogProvider.DiscoverGameManifestsAsync(cancellationToken); }
            catch { }
        }

        // 1. Scan Registry Uninstall Keys
        foreach (var rootInfo in RegistryUninstallRoots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A missing root that reports null subkeys is treated as empty rather than failing the
            // scan.
            var subKeys = _registryAccessor.GetSubKeyNames(rootInfo.Path) ?? Array.Empty<string>();

            foreach (var subKey in subKeys)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var fullPath = $"{rootInfo.Path}\\{subKey}";
                var app = ReadRegistryApp(fullPath, rootInfo.Source, gameCatalog);
                // A null result means the key had no display name; a repeated name is dropped
                // after its first occurrence.
                if (app != null && seenNames.Add(app.DisplayName))
                {
                    discoveredApps.Add(app);
                }
            }
        }

        // 2. Scan AppX packages (Modern Apps)
        try
        {
            // Entries are added only after the whole AppX query returns, so a JSON parse error or
            // process failure discards every AppX entry at once.
            var appxApps = await DiscoverAppxPackagesAsync(cancellationToken);
            foreach (var app in appxApps)
            {
                if (seenNames.Add(app.DisplayName))
                {
                    discoveredApps.Add(app);
                }
            }
        }
        catch
        {
            // If PowerShell is unavailable or sandboxed, ignore AppX fallback.
        }

        // 3. Scan Winget winget list
        try
        {
            // As with AppX, any exception here drops all winget entries but keeps those already
            // found.
            var wingetApps = await DiscoverWingetPackagesAsync(cancellationToken);
            foreach (var app in wingetApps)
            {
                if (seenNames.Add(app.DisplayName))
                {
                    discoveredApps.Add(app);
                }
            }
        }
        catch
        {
            // If Winget is unavailable, ignore it.
        }

        return discoveredApps;
    }

    /// <summary>
    /// Returns null when DisplayName is missing or blank; otherwise reads the standard uninstall
    /// values and derives location, drive and size, preferring game catalog data over registry
    /// data.
    /// </summary>
    private InstalledApplication? ReadRegistryApp(string keyPath, AppSource source, IReadOnlyDictionary<string, GameManifestInfo>? gameCatalog)
    {
        var displayName = _registryAccessor.GetValue(keyPath, "DisplayName")?.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return null;
        }

        var publisher = _registryAccessor.GetValue(keyPath, "Publisher")?.ToString();
        var displayVersion = _registryAccessor.GetValue(keyPath, "DisplayVersion")?.ToString();
        var installLocation = _registryAccessor.GetValue(keyPath, "InstallLocation")?.ToString();
        var uninstallString = _registryAccessor.GetValue(keyPath, "UninstallString")?.ToString();
        var quietUninstallString = _registryAccessor.GetValue(keyPath, "QuietUninstallString")?.ToString();

        if (!string.IsNullOrWhiteSpace(installLocation))
        {
            // Quotes and spaces are stripped so the value can be used as a directory path and its
            // drive letter read from the second character.
            installLocation = installLocation.Trim('"', '\'', ' ');
        }

        if (string.IsNullOrWhiteSpace(installLocation) && !string.IsNullOrWhiteSpace(uninstallString))
        {
            // Only used when InstallLocation is empty; the executable's folder taken from the
            // uninstall command stands in for it.
            installLocation = TryExtractDirectoryFromUninstallString(uninstallString);
        }

        var installDateString = _registryAccessor.GetValue(keyPath, "InstallDate")?.ToString();
        var sizeObj = _registryAccessor.GetValue(keyPath, "EstimatedSize");
        var systemComponentObj = _registryAccessor.GetValue(keyPath, "SystemComponent");

        var installDate = ParseInstallDate(installDateString);
        var estimatedSizeBytes = ParseEstimatedSize(sizeObj);
        var isSystemComponent = ParseSystemComponent(systemComponentObj);

        // Extract LastUsed / ExecutionCount from UserAssist
        DateTime? lastUsed = null;
        int? executionCount = null;
        if (_userAssistAnalyzer != null)
        {
            // The analyzer is queried by display name, so usage data depends on that name matching
            // its entries.
            var entry = _userAssistAnalyzer.FindEntry(displayName);
            if (entry != null)
            {
                lastUsed = entry.LastExecutionTime;
                executionCount = entry.ExecutionCount;
            }
        }

        string? installedDrive = null;

        // Cross-reference it to our local Steam Games manifest catalog
        GameManifestInfo? matchedGame = null;
        if (gameCatalog != null)
        {
            // GetFileName on the registry path gives the last segment, the subkey name, for
            // example "Steam App 730".
            var keyName = Path.GetFileName(keyPath);
            if (!MatchGameCatalog(keyName, gameCatalog, out matchedGame) && !string.IsNullOrWhiteSpace(uninstallString))
            {
                var match = Regex.Match(uninstallString, @"steam://uninstall/(\d+)");
                if (match.Success)
                {
                    gameCatalog.TryGetValue(match.Groups[1].Value, out matchedGame);
                }
            }

            // Also try matching by DisplayName
            if (matchedGame == null)
            {
                gameCatalog.TryGetValue(displayName, out matchedGame);
            }
        }

        if (matchedGame != null)
        {
            // A catalog match overrides location, size and drive even when the registry already
            // supplied them, and disk measuring is skipped.
            installLocation = matchedGame.InstallPath;
            estimatedSizeBytes = matchedGame.SizeOnDiskBytes;
            installedDrive = matchedGame.DriveLetter;
        }
        else
        {
            // Extract drive from install location or uninstall string
            if (!string.IsNullOrWhiteSpace(installLocation) && installLocation.Length >= 2 && installLocation[1] == ':')
            {
                // A location such as "d:\Games\X" gives the drive "D:".
                installedDrive = installLocation.Substring(0, 2).ToUpperInvariant();
            }
            else if (!string.IsNullOrWhiteSpace(uninstallString) && !uninstallString.Contains("steam.exe", StringComparison.OrdinalIgnoreCase))
            {
                var match = Regex.Match(uninstallString, @"([a-zA-Z]:)");
                if (match.Success)
                {
                    installedDrive = match.Value.ToUpperInvariant();
                }
            }

            // Calculate size off-disk if missing or 0
            if ((estimatedSizeBytes == null || estimatedSizeBytes <= 0) && !string.IsNullOrWhiteSpace(installLocation) && _fileSystemAccessor != null)
            {
                // Measures the folder only when the registry size is missing or non-positive; any
                // exception or a zero result leaves the size as it was.
                try
                {
                    if (_fileSystemAccessor.DirectoryExists(installLocation))
                    {
                        var size = _fileSystemAccessor.GetDirectorySize(installLocation);
                        if (size > 0) estimatedSizeBytes = size;
                    }
                }
                catch { }
            }
        }

        // Applied whenever no drive could be found, including entries that have no location at
        // all.
        installedDrive ??= "C:";
        return new InstalledApplication
        {
            DisplayName = displayName,
            Publisher = publisher,
            DisplayVersion = displayVersion,
            InstallLocation = installLocation,
            UninstallString = uninstallString,
            QuietUninstallString = quietUninstallString,
            InstallDate = installDate,
            EstimatedSizeBytes = estimatedSizeBytes,
            Source = source,
            RegistryKeyPath = keyPath,
            IsSystemComponent = isSystemComponent,
            InstalledDrive = installedDrive,
            LastUsed = lastUsed,
            ExecutionCount = executionCount
        };
    }

    /// <summary>
    /// Tries the raw subkey name as a catalog key, then the text after a "Steam App " prefix, so
    /// "Steam App 730" also tries "730". The out value is null whenever false is returned.
    /// </summary>
    private static bool MatchGameCatalog(string keyName, IReadOnlyDictionary<string, GameManifestInfo> catalog, out GameManifestInfo? match)
    {
        // Exact key match first (e.g. "Steam App 730" => appid 730)
        if (catalog.TryGetValue(keyName, out match))
        {
            return true;
        }

        // Strip "Steam App " prefix if present
        if (keyName.StartsWith("Steam App ", StringComparison.OrdinalIgnoreCase))
        {
            var appIdPart = keyName.Substring("Steam App ".Length).Trim();
            if (catalog.TryGetValue(appIdPart, out match))
            {
                return true;
            }
        }

        match = null;
        return false;
    }

    private async Task<List<InstalledApplication>> DiscoverAppxPackagesAsync(CancellationToken cancellationToken)
    {
        var apps = new List<InstalledApplication>();

        // Lists packages as JSON with four fields each, and the call is bounded by a 15-second
        // timeout.
        var result = await _processRunner.RunPowerShellAsync(
            "Get-AppxPackage | Select-Object Name, Publisher, Version, InstallLocation | ConvertTo-Json",
            TimeSpan.FromSeconds(15),
            false,
            cancellationToken
        );

        if (result.IsSuccess && !string.IsNullOrWhiteSpace(result.StandardOutput))
        {
            // A parse error is not caught here and reaches the try block in
            // DiscoverApplicationsAsync.
            using var doc = JsonDocument.Parse(result.StandardOutput);
            var root = doc.RootElement;

            // ConvertTo-Json emits a single object rather than an array when only one package is
            // returned, so both shapes are handled.
            if (root.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in root.EnumerateArray())
                {
                    ProcessAppxElement(el, ref apps);
                }
            }
            else if (root.ValueKind == JsonValueKind.Object)
            {
                ProcessAppxElement(root, ref apps);
            }
        }

        return apps;
    }

    /// <summary>
    /// Appends one entry per element that has a non-blank Name. GetString returns null for a JSON
    /// null but throws for a non-string value, which ends the whole AppX step in the caller.
    /// </summary>
    private void ProcessAppxElement(System.Text.Json.JsonElement el, ref List<InstalledApplication> apps)
    {
        var name = el.TryGetProperty("Name", out var n) ? n.GetString() : null;
        if (string.IsNullOrWhiteSpace(name)) return;

        var publisher = el.TryGetProperty("Publisher", out var p) ? p.GetString() : null;
        var version = el.TryGetProperty("Version", out var v) ? v.GetString() : null;
        var location = el.TryGetProperty("InstallLocation", out var loc) ? loc.GetString() : null;

        long? sizeBytes = null;
        string? drive = null;

        if (!string.IsNullOrWhiteSpace(location))
        {
            location = location.Trim('"', '\'', ' ');
            if (location.Length >= 2 && location[1] == ':')
            {
                // The drive comes from the trimmed location, for example "C:\Program
                // Files\WindowsApps\X" gives "C:"; otherwise it defaults to "C:" below.
                drive = location.Substring(0, 2).ToUpperInvariant();
            }

            // Attempt to calculate size off-disk
            if (_fileSystemAccessor != null)
            {
                try
                {
                    if (_fileSystemAccessor.DirectoryExists(location))
                    {
                        var size = _fileSystemAccessor.GetDirectorySize(location);
                        // Exceptions and zero sizes leave sizeBytes null, so the entry is still
                        // added without a size.
                        if (size > 0) sizeBytes = size;
                    }
                }
                catch { }
            }
        }

        // AppX entries carry no uninstall string or registry path, unlike registry entries.
        apps.Add(new InstalledApplication
        {
            DisplayName = name,
            Publisher = publisher,
            DisplayVersion = version,
            InstallLocation = location,
            EstimatedSizeBytes = sizeBytes,
            InstalledDrive = drive ?? "C:",
            Source = AppSource.AppX,
            IsSystemComponent = false
        });
    }

    private async Task<List<InstalledApplication>> DiscoverWingetPackagesAsync(CancellationToken cancellationToken)
    {
        var apps = new List<InstalledApplication>();

        // Reads the plain text table printed by winget; the call is bounded by a 15-second
        // timeout.
        var result = await _processRunner.RunAsync(
            "winget.exe",
            "list --accept-source-agreements",
            TimeSpan.FromSeconds(15),
            false,
            cancellationToken
        );

        if (result.IsSuccess && !string.IsNullOrWhiteSpace(result.StandardOutput))
        {
            // Splitting on both CR and LF with empty entries removed keeps CRLF output from
            // producing blank rows.
            var lines = result.StandardOutput.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Rows are aligned to the header's columns (Name | Id | Version | ...), and names may
            // hold spaces, so each value is cut at the column starts of the header line.
            int[]? columns = null;
            string? previous = null;

            foreach (var line in lines)
            {
                if (line.StartsWith("---"))
                {
                    // The line before the dashed separator is taken as the header; a separator on
                    // the first line, or a header with fewer than three words, leaves columns null
                    // and no rows are read.
                    columns = previous is null ? null : HeaderColumns(previous);
                    continue;
                }

                // Every line that is not a separator is remembered, so the line just before the
                // separator becomes the header.
                previous = line;

                // Rows are read only after a separator and only when they mention "winget", for
                // example in a Source column; earlier lines, the header included, are skipped
                // because columns is still null.
                if (columns != null && line.Contains("winget", StringComparison.OrdinalIgnoreCase))
                {
                    // Column 0 is the name and column 2 the version, following the Name, Id,
                    // Version header order.
                    var name = Column(line, columns, 0);
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        apps.Add(new InstalledApplication
                        {
                            DisplayName = name,
                            DisplayVersion = Column(line, columns, 2),
                            Source = AppSource.Winget,
                            IsSystemComponent = false
                        });
                    }
                }
            }
        }

        return apps;
    }

    /// <summary>
    /// Start index of each header word; null when the header has fewer than the three columns
    /// (name, id, version) that are read.
    /// </summary>
    private static int[]? HeaderColumns(string header)
    {
        // A header "Name     Id       Version" gives the starts [0, 9, 18].
        var starts = Regex.Matches(header, @"\S+").Select(m => m.Index).ToArray();
        return starts.Length >= 3 ? starts : null;
    }

    /// <summary>The trimmed text of column <paramref name="index"/>, or null when the row is shorter.</summary>
    private static string? Column(string row, int[] columns, int index)
    {
        // With starts [0, 9, 18], the row "Foo Bar  Foo.Bar  1.0" gives "Foo Bar" for column 0 and
        // "1.0" for column 2. The last column runs to the end of the row, and the end is clipped
        // to the row length.
        var start = columns[index];
        if (start >= row.Length) return null;
        var end = index + 1 < columns.Length ? Math.Min(columns[index + 1], row.Length) : row.Length;
        var value = row[start..end].Trim();
        return value.Length == 0 ? null : value;
    }

    /// <summary>
    /// Accepts an eight-digit value in year, month, day order first, then any format the invariant
    /// culture parses; blank or unparsable text gives null.
    /// </summary>
    private static DateTime? ParseInstallDate(string? dateString)
    {
        if (string.IsNullOrWhiteSpace(dateString)) return null;
        
        // Registry format is yyyyMMdd
        if (DateTime.TryParseExact(dateString, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed))
        {
            return parsed;
        }

        // Try ISO format fallback
        if (DateTime.TryParse(dateString, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed))
        {
            return parsed;
        }

        return null;
    }

    /// <summary>
    /// Accepts int, long or numeric text and converts kilobytes to bytes, so 2048 gives 2,097,152.
    /// Zero, negative or non-numeric values give null.
    /// </summary>
    private static long? ParseEstimatedSize(object? sizeObj)
    {
        if (sizeObj == null) return null;
        
        // EstimatedSize is always in Kilobytes (KB) in registry
        if (sizeObj is int intSize && intSize > 0)
        {
            return intSize * 1024L;
        }
        if (sizeObj is long longSize && longSize > 0)
        {
            return longSize * 1024L;
        }

        var str = sizeObj.ToString();
        if (long.TryParse(str, out var parsed) && parsed > 0)
        {
            return parsed * 1024L;
        }

        return null;
    }

    /// <summary>
    /// True only for an int equal to 1 or a value whose text is exactly "1"; null and anything else
    /// give false.
    /// </summary>
    private static bool ParseSystemComponent(object? componentObj)
    {
        if (componentObj == null) return false;
        if (componentObj is int intVal)
        {
            return intVal == 1;
        }
        return componentObj.ToString() == "1";
    }

    /// <summary>
    /// Returns the folder of the first drive-letter .exe path in the command, or null for msiexec,
    /// rundll32 and sdbinst commands, where the executable's folder says nothing about the app.
    /// </summary>
    private static string? TryExtractDirectoryFromUninstallString(string uninstallString)
    {
        if (string.IsNullOrWhiteSpace(uninstallString))
        {
            return null;
        }

        // Filter out system-wide launchers
        if (uninstallString.Contains("msiexec", StringComparison.OrdinalIgnoreCase) ||
            uninstallString.Contains("rundll32", StringComparison.OrdinalIgnoreCase) ||
            uninstallString.Contains("sdbinst", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Match absolute executable path
        // E.g. "C:\Program Files (x86)\Steam\steam.exe" -uninstall ...
        var match = Regex.Match(uninstallString, @"(?:^|\s)""?([a-zA-Z]:\\[^""\t\r\n]+\.exe)""?", RegexOptions.IgnoreCase);
        if (match.Success)
        {
            var exePath = match.Groups[1].Value.Trim('"', ' ');
            try
            {
                // Exceptions from path handling are ignored and fall through to a null result.
                var dir = Path.GetDirectoryName(exePath);
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    // Do not return generic Windows system folders
                    var normalized = dir.TrimEnd('\\').ToUpperInvariant();
                    // Shared system folders and drive roots such as "D:\" (three characters or
                    // fewer after trimming) are rejected, so they are never reported as one app's
                    // location.
                    if (normalized != "C:\\WINDOWS" && 
                        normalized != "C:\\WINDOWS\\SYSTEM32" && 
                        normalized != "C:\\PROGRAM FILES" && 
                        normalized != "C:\\PROGRAM FILES (X86)" &&
                        normalized.Length > 3)
                    {
                        return dir;
                    }
                }
            }
            catch { }
        }

        return null;
    }
}
