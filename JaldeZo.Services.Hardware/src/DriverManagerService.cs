/*
 * Lists, purges, exports and updates driver-store packages by running pnputil and PowerShell
 * through the injected process runner. EnumDriversAsync joins pnputil's listing with a PowerShell
 * query that reports which oemNN.inf packages devices use and their sizes on disk, and it stores
 * those sizes in _lastSizes. DeleteObsoleteDriversAsync totals freed space from that field, so its
 * byte count is only filled after an enumeration on the same instance. Checking for and installing
 * updates run PowerShell scripts that drive the Windows Update COM objects and print compact JSON,
 * which is parsed here.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using static JaldeZo.Services.Hardware.PowerShellJson;

namespace JaldeZo.Services.Hardware;

/// <summary>
/// Controladores del DriverStore con <c>pnputil</c>: listado (<c>/enum-drivers</c>), purga de
/// paquetes antiguos (<c>/delete-driver</c>) y copia (<c>/export-driver</c>). Qué paquetes usa
/// algún dispositivo y cuánto ocupan sale de CIM y de la base de datos de controladores por
/// PowerShell; las actualizaciones, del buscador COM de Windows Update.
/// </summary>
public sealed partial class DriverManagerService : IDriverManagerService
{
    private const string PnpUtil = "pnputil.exe";
    /// <summary>
    /// Enumeration, the usage query and deletion use the two-minute limit; update search, update
    /// install and export use the thirty-minute one.
    /// </summary>
    private static readonly TimeSpan ScanTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan UpdateTimeout = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Errors are silenced so that partial data still yields JSON. InUse holds the oem*.inf names
    /// referenced by signed-driver CIM entries. Sizes maps each oem*.inf in the driver database to
    /// the summed file length of its FileRepository folder, which is named by the first value of
    /// the key's default entry.
    /// </summary>
    private const string UsageScript = """
        $ErrorActionPreference = 'SilentlyContinue'
        $used = @(Get-CimInstance Win32_PnPSignedDriver | Where-Object { $_.InfName -like 'oem*.inf' } | Select-Object -ExpandProperty InfName -Unique)
        $root = Join-Path $env:SystemRoot 'System32\DriverStore\FileRepository'
        $sizes = @{}
        Get-ChildItem 'HKLM:\SYSTEM\DriverDatabase\DriverInfFiles' | Where-Object { $_.PSChildName -like 'oem*.inf' } | ForEach-Object {
            $pkg = @((Get-ItemProperty $_.PSPath).'(default)')[0]
            if ($pkg) { $sizes[$_.PSChildName] = [long](Get-ChildItem (Join-Path $root $pkg) -Recurse -File | Measure-Object Length -Sum).Sum }
        }
        [pscustomobject]@{ InUse = $used; Sizes = $sizes } | ConvertTo-Json -Depth 3 -Compress
        """;

    /// <summary>
    /// Wrapping the output in @() with -InputObject keeps it a JSON array even for zero or one
    /// update. Version carries the driver date as yyyy-MM-dd, not a version number.
    /// </summary>
    private const string SearchScript = """
        $ErrorActionPreference = 'Stop'
        $session = New-Object -ComObject Microsoft.Update.Session
        $result = $session.CreateUpdateSearcher().Search("IsInstalled=0 and Type='Driver'")
        ConvertTo-Json -Compress -InputObject @($result.Updates | ForEach-Object {
            [pscustomobject]@{ Title = $_.Title; DeviceName = $_.DriverModel; Version = $(if ($_.DriverVerDate) { $_.DriverVerDate.ToString('yyyy-MM-dd') }); Url = $_.SupportUrl } })
        """;

    /// <summary>
    /// Downloads and installs all pending driver updates in one batch. With none pending it prints
    /// a fixed empty result. Result codes 2 and 3 add the update's title to Installed, and any
    /// other code increments Failed.
    /// </summary>
    private const string InstallScript = """
        $ErrorActionPreference = 'Stop'
        $session = New-Object -ComObject Microsoft.Update.Session
        $result = $session.CreateUpdateSearcher().Search("IsInstalled=0 and Type='Driver'")
        $updates = New-Object -ComObject Microsoft.Update.UpdateColl
        foreach ($u in $result.Updates) { [void]$updates.Add($u) }
        if ($updates.Count -eq 0) { '{"Installed":[],"Failed":0,"Reboot":false}'; exit 0 }
        $downloader = $session.CreateUpdateDownloader(); $downloader.Updates = $updates; [void]$downloader.Download()
        $installer = $session.CreateUpdateInstaller(); $installer.Updates = $updates; $outcome = $installer.Install()
        $ok = @(); $failed = 0
        for ($i = 0; $i -lt $updates.Count; $i++) {
            $code = $outcome.GetUpdateResult($i).ResultCode
            if ($code -eq 2 -or $code -eq 3) { $ok += $updates.Item($i).Title } else { $failed++ } }
        ConvertTo-Json -Compress -InputObject ([pscustomobject]@{ Installed = $ok; Failed = $failed; Reboot = $outcome.RebootRequired })
        """;

    private readonly IProcessRunner _processRunner;
    /// <summary>
    /// Sizes from the latest enumeration, keyed by published name and compared ignoring case. The
    /// dictionary is empty until the first enumeration and is replaced whole each time.
    /// </summary>
    private IReadOnlyDictionary<string, long> _lastSizes = new Dictionary<string, long>();

    public DriverManagerService(IProcessRunner processRunner)
    {
        _processRunner = processRunner ?? throw new ArgumentNullException(nameof(processRunner));
    }

    public async Task<IReadOnlyList<DriverPackageInfo>> EnumDriversAsync(CancellationToken ct = default)
    {
        var list = await _processRunner.RunAsync(PnpUtil, "/enum-drivers", ScanTimeout, false, ct).ConfigureAwait(false);
        if (!list.IsSuccess)
            throw new InvalidOperationException("pnputil /enum-drivers falló: " + LastLine(list));
        var usage = await _processRunner.RunPowerShellAsync(UsageScript, ScanTimeout, false, ct).ConfigureAwait(false);
        // If the usage script fails, no package counts as in use and all sizes are 0.
        // ParseEnumDrivers then marks every superseded package obsolete.
        var (inUse, sizes) = ParseUsage(usage.IsSuccess ? usage.StandardOutput : string.Empty);
        _lastSizes = sizes;
        return ParseEnumDrivers(list.StandardOutput, inUse, sizes);
    }

    public async Task<IReadOnlyList<DriverPackageInfo>> IdentifyObsoleteDriversAsync(CancellationToken ct = default) =>
        (await EnumDriversAsync(ct).ConfigureAwait(false)).Where(d => d.IsObsolete).ToList();

    public Task<DriverCleanResult> DeleteObsoleteDriversAsync(IEnumerable<string> driverIds, CancellationToken ct = default) =>
        DeleteObsoleteDriversAsync(driverIds, false, ct);

    /// <summary>
    /// Ids are processed in order, and a failure does not stop the loop. Each rejected or failed id
    /// adds one error. An empty sequence therefore returns Success with zero removed.
    /// </summary>
    public async Task<DriverCleanResult> DeleteObsoleteDriversAsync(IEnumerable<string> driverIds, bool force, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(driverIds);
        var removed = 0;
        long freed = 0;
        var errors = new List<string>();
        foreach (var id in driverIds)
        {
            // Only published names (oemNN.inf) reach the command line.
            if (!PublishedName().IsMatch(id))
            {
                errors.Add($"{id}: no es un paquete publicado (oemNN.inf).");
                continue;
            }

            var result = await _processRunner.RunAsync(PnpUtil, $"/delete-driver {id}" + (force ? " /force" : string.Empty), ScanTimeout, true, ct).ConfigureAwait(false);
            if (result.IsSuccess)
            {
                removed++;
                // Freed bytes come from the last enumeration. Deleting oem12.inf recorded at
                // 5,000,000 bytes adds 5,000,000, and an id without a recorded size adds 0.
                freed += _lastSizes.GetValueOrDefault(id);
            }
            else
            {
                errors.Add($"{id}: {LastLine(result)}");
            }
        }

        return new DriverCleanResult { RemovedCount = removed, FreedSizeBytes = freed, Success = errors.Count == 0, Errors = errors };
    }

    public async Task<IReadOnlyList<DriverUpdateInfo>> CheckDriverUpdatesAsync(CancellationToken ct = default)
    {
        var result = await _processRunner.RunPowerShellAsync(SearchScript, UpdateTimeout, false, ct).ConfigureAwait(false);
        if (!result.IsSuccess)
            throw new InvalidOperationException("No se pudo consultar Windows Update: " + LastLine(result));
        using var document = JsonDocument.Parse(Or(result.StandardOutput, "[]"));
        // DeviceName falls back to the title when the update has no driver model, and an empty
        // support URL becomes null.
        return Items(document.RootElement).Select(u => new DriverUpdateInfo
        {
            DeviceName = Or(Text(u, "DeviceName"), Text(u, "Title")),
            UpdateSource = "Windows Update",
            AvailableVersion = Text(u, "Version"),
            Title = Text(u, "Title"),
            SourceUrl = Text(u, "Url") is { Length: > 0 } url ? url : null,
        }).ToList();
    }

    public async Task<DriverInstallSummary> InstallDriverUpdatesAsync(CancellationToken ct = default)
    {
        // A search failure throws, but an install failure is returned as a summary that carries
        // only the reason in Message.
        var result = await _processRunner.RunPowerShellAsync(InstallScript, UpdateTimeout, true, ct).ConfigureAwait(false);
        if (!result.IsSuccess)
            return new DriverInstallSummary { Message = "Windows Update no pudo instalar los controladores: " + LastLine(result) };
        using var document = JsonDocument.Parse(result.StandardOutput);
        var root = document.RootElement;
        var installed = Items(Child(root, "Installed")).Select(t => t.GetString() ?? string.Empty).ToList();
        // Failed defaults to 0 when it is missing or not a number. RequiresReboot is true only for
        // a JSON true.
        var failed = Child(root, "Failed").ValueKind == JsonValueKind.Number ? Child(root, "Failed").GetInt32() : 0;
        return new DriverInstallSummary
        {
            InstalledCount = installed.Count,
            FailedCount = failed,
            RequiresReboot = Child(root, "Reboot").ValueKind == JsonValueKind.True,
            InstalledTitles = installed,
            Message = $"{installed.Count} instalados, {failed} con error.",
        };
    }

    public async Task<bool> BackupDriversAsync(string destinationFolder, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationFolder);
        // Trailing backslashes are trimmed so that C:\Backup\ becomes C:\Backup and the closing
        // quote does not follow a backslash.
        var result = await _processRunner.RunAsync(PnpUtil, $"/export-driver * \"{destinationFolder.TrimEnd('\\')}\"", UpdateTimeout, false, ct).ConfigureAwait(false);
        return result.IsSuccess;
    }

    /// <summary>
    /// Parses <c>pnputil /enum-drivers</c>. Its labels are translated with Windows, so fields are
    /// found by the shape of their value: the published name (oemNN.inf), the original .inf after
    /// it, the provider right after that, the class name right before the class GUID, and the
    /// "date version" line. A package is obsolete when a newer version of the same original
    /// name and provider is present and no device uses it.
    /// </summary>
    internal static IReadOnlyList<DriverPackageInfo> ParseEnumDrivers(string output, ISet<string> inUse, IReadOnlyDictionary<string, long> sizes)
    {
        // Each package keeps its parsed Version for the obsolescence pass. Version text that does
        // not parse becomes 0.0.
        var packages = new List<(DriverPackageInfo Info, Version Version)>();
        // Blocks are split on blank lines. A block with no published name, such as the header, is
        // skipped.
        foreach (var block in Regex.Split(output ?? string.Empty, @"\r?\n\s*\r?\n"))
        {
            // Only the trimmed text after each line's first colon is kept, and lines without a
            // colon are dropped. Indexes below therefore count values, not lines.
            var values = block.Split('\n')
                .Select(line => line.IndexOf(':') is var colon and >= 0 ? line[(colon + 1)..].Trim() : null)
                .Where(v => v is not null).Select(v => v!).ToList();
            var published = values.FindIndex(v => PublishedName().IsMatch(v));
            if (published < 0) continue;
            // Both searches start after the published name, so the oemNN.inf value cannot be taken
            // as the original .inf.
            var original = values.FindIndex(published + 1, v => v.EndsWith(".inf", StringComparison.OrdinalIgnoreCase));
            var guid = values.FindIndex(published + 1, v => ClassGuid().IsMatch(v));
            // Matches the first value that holds only an MM/dd/yyyy date, whitespace and a version
            // with two to four numeric parts.
            var dateVersion = values.Select(v => DateVersion().Match(v)).FirstOrDefault(m => m.Success);
            var id = values[published];
            var versionText = dateVersion?.Groups["version"].Value ?? string.Empty;
            var info = new DriverPackageInfo
            {
                DriverId = id,
                OriginalName = original >= 0 ? values[original] : string.Empty,
                ProviderName = original >= 0 && original + 1 < values.Count ? values[original + 1] : string.Empty,
                ClassName = guid > 0 ? values[guid - 1] : string.Empty,
                DriverDate = DateTime.TryParseExact(dateVersion?.Groups["date"].Value, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null,
                Version = versionText,
                SizeBytes = sizes.GetValueOrDefault(id),
                IsActive = inUse.Contains(id),
            };
            packages.Add((info, Version.TryParse(versionText, out var version) ? version : new Version(0, 0)));
        }

        // An unused package is obsolete when another entry with the same original name and
        // provider (ignoring case) has a higher version, or the same version and a later date.
        // With unused oem5.inf at 1.2 and oem9.inf at 1.3, only oem5.inf is marked obsolete. When
        // either date is null, the later-date comparison is false, so equal versions without dates
        // are never obsolete.
        return packages.Select(p => p.Info with
        {
            IsObsolete = !p.Info.IsActive && packages.Any(other =>
                string.Equals(other.Info.OriginalName, p.Info.OriginalName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(other.Info.ProviderName, p.Info.ProviderName, StringComparison.OrdinalIgnoreCase)
                && (other.Version > p.Version || (other.Version == p.Version && other.Info.DriverDate > p.Info.DriverDate))),
        }).ToList();
    }

    private static (ISet<string> InUse, IReadOnlyDictionary<string, long> Sizes) ParseUsage(string json)
    {
        var inUse = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Both collections ignore case, so lookups by published name match whatever casing pnputil
        // prints. A size that is missing or not an integer is stored as 0.
        var sizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var document = JsonDocument.Parse(Or(json, "{}"));
            foreach (var name in Items(Child(document.RootElement, "InUse")))
                inUse.Add(name.GetString() ?? string.Empty);
            if (Child(document.RootElement, "Sizes") is { ValueKind: JsonValueKind.Object } table)
            {
                foreach (var entry in table.EnumerateObject())
                    sizes[entry.Name] = entry.Value.TryGetInt64(out var bytes) ? bytes : 0;
            }
        }
        catch (JsonException)
        {
            // Sin datos de uso: ningún paquete cuenta como activo ni tiene tamaño.
        }
        return (inUse, sizes);
    }

    private static string Or(string value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;

    private static string LastLine(ProcessRunResult result)
    {
        // Uses stderr, or stdout when stderr is blank, and returns the last non-empty trimmed
        // line. With no text at all, it reports the exit code.
        var text = Or(result.StandardError, result.StandardOutput);
        return text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault()
            ?? $"código de salida {result.ExitCode}";
    }

    /// <summary>
    /// \z anchors at the true end, so unlike $ it rejects a value with a trailing newline.
    /// </summary>
    [GeneratedRegex(@"^oem\d+\.inf\z", RegexOptions.IgnoreCase)]
    private static partial Regex PublishedName();

    [GeneratedRegex(@"^\{[0-9a-f-]{36}\}$", RegexOptions.IgnoreCase)]
    private static partial Regex ClassGuid();

    /// <summary>
    /// The date and version must fill the whole value.
    /// </summary>
    [GeneratedRegex(@"^(?<date>\d{2}/\d{2}/\d{4})\s+(?<version>\d+(\.\d+){1,3})$")]
    private static partial Regex DateVersion();
}
