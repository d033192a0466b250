using System.Diagnostics;
using System.Text.RegularExpressions;
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Uninstaller;

/// <summary>Finds scheduled tasks and services left behind by an app's own uninstallers.</summary>
public sealed class TaskServiceScanner
{
    /// <summary>
    /// Each line is the task folder path joined directly to the task name, e.g. "\Vendor\" +
    /// "Updater" gives "\Vendor\Updater", which is the shape IsValidTaskName expects.
    /// </summary>
    private const string TaskScript = "Get-ScheduledTask | ForEach-Object { " +
                                      "$_.TaskPath + $_.TaskName }";

    /// <summary>
    /// The '|' lets TryParseOwnService cut at the first bar: the name is left of it, and the image
    /// path with its arguments is right of it.
    /// </summary>
    private const string ServiceScript =
        "Get-CimInstance Win32_Service | ForEach-Object { $_.Name + '|' + $_.PathName }";

    /// <summary>
    /// This limit applies to each listing run, not to the whole scan.
    /// </summary>
    private static readonly TimeSpan ListingTimeout = TimeSpan.FromSeconds(30);

    private readonly IProcessRunner _processRunner;
    private readonly PathGuard _pathGuard;

    public TaskServiceScanner(IProcessRunner processRunner, PathGuard pathGuard)
    {
        _processRunner = processRunner ?? throw new ArgumentNullException(nameof(processRunner));
        _pathGuard = pathGuard ?? throw new ArgumentNullException(nameof(pathGuard));
    }

    /// <summary>
    /// Scheduled-task names are whitelist-validated (task paths may contain spaces).
    /// </summary>
    public static bool IsValidTaskName(string? name) =>
        !string.IsNullOrWhiteSpace(name) &&
        name.StartsWith('\\') &&
        SafeTaskName.IsMatch(name) &&
        !name.Contains("\\\\");

    /// <summary>
    /// Instead of denylisting separator characters, the service name is matched against an
    /// explicit ALLOWLIST of ordinary service-name characters. Real service names do contain
    /// spaces, so the class keeps them; <c>=</c>, <c>/</c> and every other parser
    /// metacharacter is simply not in it.
    /// </summary>
    public static bool IsValidServiceName(string? name) =>
        !string.IsNullOrWhiteSpace(name) &&
        name.Length <= 256 &&
        SafeServiceName.IsMatch(name) &&
        name[0] != '-' && name[0] != '/'; // never let a name masquerade as a switch

    public async Task<ScanOutcome> ScanTasksAsync(ResidualMatcher matcher, CancellationToken cancellationToken)
    {
        // A failed listing is returned as Failed rather than as an empty list, so the caller can
        // tell "nothing found" apart from "could not look".
        var (lines, error) = await RunListingAsync(TaskScript, "tareas programadas", cancellationToken);
        if (error is not null) return ScanOutcome.Failed(error);

        // Any one path segment that matches is enough. Distinct is case-insensitive because task
        // names compare that way.
        var matches = lines.Where(l => IsOwnTask(l, matcher)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return new ScanOutcome(matches, null);
    }

    /// <param name="installLocation">
    /// The application's own install directory (from its uninstall entry). A service only counts
    /// as residue when its image lives under this directory — vendor-SHARED infrastructure
    /// runs from a shared folder and must never be named.
    /// </param>
    public async Task<ScanOutcome> ScanServicesAsync(
        ResidualMatcher matcher, string? installLocation, CancellationToken cancellationToken)
    {
        // Do NOT fall back to matching by name when no install folder is known: an app whose
        // registry entry lacks InstallLocation would otherwise get every unrelated service
        // that happens to share a vendor token.
        var root = ResidualMatcher.NormalizePath(installLocation);
        // An unsafe or unknown install root reports success with nothing found, so no service is
        // named at all.
        if (root is null || !_pathGuard.IsSafeToDelete(root, out _))
            return new ScanOutcome([], null);

        var (lines, error) = await RunListingAsync(ServiceScript, "servicios", cancellationToken);
        if (error is not null) return ScanOutcome.Failed(error);

        // Lines that are not our own services come back as null, and OfType drops them.
        var matches = lines.Select(l => TryParseOwnService(l, root))
                           .OfType<string>()
                           .Distinct(StringComparer.OrdinalIgnoreCase)
                           .ToList();
        return new ScanOutcome(matches, null);
    }

    private async Task<(IReadOnlyList<string> Lines, string? Error)> RunListingAsync(
        string script, string what, CancellationToken ct)
    {
        try
        {
            // A non-zero exit code counts as a failed listing even if some output was written.
            var result = await _processRunner
                .RunPowerShellAsync(script, ListingTimeout, false, ct);
            if (result.IsSuccess)
            {
                // Splitting on both '\r' and '\n' with RemoveEmptyEntries handles CRLF output.
                // Trimming then drops lines that held only whitespace.
                return ((result.StandardOutput ?? string.Empty)
                    .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                    .Select(l => l.Trim())
                    .Where(l => l.Length > 0)
                    .ToList(), null);
            }
            // The message carries the exit code, so a failed listing can be told apart from an
            // exception.
            return ([], $"No se pudieron listar {what} (código {result.ExitCode}).");
        }
        catch (OperationCanceledException) { throw; } // the orchestrator decides what to keep
        catch (Exception ex)
        {
            Trace.TraceWarning($"Fallo al listar {what}: {ex.Message}");
            return ([], $"No se pudieron listar {what}: {ex.Message}");
        }
    }

    private static bool IsOwnTask(string fullName, ResidualMatcher matcher)
    {
        // Names that fail validation are never matched, so nothing unsafe can reach a later
        // removal command.
        if (!IsValidTaskName(fullName) || IsMicrosoftTask(fullName)) return false;
        return fullName.Split('\\', StringSplitOptions.RemoveEmptyEntries).Any(matcher.IsNameMatch);
    }

    // Tasks living under Microsoft (or Windows) folders are never ours to remove.
    private static bool IsMicrosoftTask(string fullName)
    {
        var segments = fullName.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // A name with no segments is treated as a Microsoft task, so it is never removed.
        return segments.Length == 0 ||
               segments[0].Equals("Microsoft", StringComparison.OrdinalIgnoreCase) ||
               segments[0].Equals("Windows", StringComparison.OrdinalIgnoreCase) ||
               segments[^1].StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the service name when its executable lives inside the app's own install
    /// directory — the vendor-agnostic test for "this service belongs to the application
    /// being removed". Services whose binary lives under the Windows folder are never matched.
    /// </summary>
    private static string? TryParseOwnService(string line, string installRoot)
    {
        // A separator at index 0 means an empty service name, so the line is rejected.
        var separator = line.IndexOf('|');
        if (separator <= 0) return null;

        var name = line[..separator].Trim();
        // Only the text after the first '|' is used, which keeps the whole image path even if it
        // contains a bar.
        var imagePath = ExtractImagePath(line[(separator + 1)..]);
        if (!IsValidServiceName(name) || imagePath is null) return null;

        var normalizedImage = ResidualMatcher.NormalizePath(imagePath);
        // When the Windows folder cannot be resolved, "" is a prefix of every path: without this
        // guard every service would pass as "under the Windows folder".
        var windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Only a normalized path is compared, so different spellings of the same folder cannot
        // slip past the Windows-folder test.
        if (normalizedImage is null || (windowsDir.Length > 0
            && PathGuard.IsSameOrUnder(normalizedImage, windowsDir))) return null;

        // Strictly UNDER the install root — never the root itself.
        if (!PathGuard.IsSameOrUnder(normalizedImage, installRoot) ||
            string.Equals(normalizedImage, installRoot, StringComparison.OrdinalIgnoreCase)) return null;

        // A service passes only when its image is strictly inside the install root and outside the
        // Windows folder.
        return name;
    }

    /// <summary>
    /// Extracts the executable path from a service PathName, which may be quoted, followed
    /// by arguments, and may contain directory spaces. Only a fully qualified path is returned.
    /// </summary>
    internal static string? ExtractImagePath(string pathName)
    {
        if (string.IsNullOrWhiteSpace(pathName)) return null;

        // The first alternative that matches wins. A leading quote picks group q, then an unquoted
        // ".exe" path wins over the first word.
        var match = ExePath.Match(pathName.Trim());
        if (!match.Success) return null;

        var raw = match.Groups["q"].Success ? match.Groups["q"].Value
            : match.Groups["u"].Success ? match.Groups["u"].Value
            : match.Groups["w"].Value;

        // Relative or bare images such as "svchost" return null, so they can never be matched
        // against the install root.
        return Path.IsPathFullyQualified(raw) ? raw : null;
    }

    //   • group "q" — a quoted path
    //   • group "u" — an unquoted path up to ".exe" (may contain spaces)
    //   • group "w" — otherwise the first whitespace-free word
    private static readonly Regex ExePath = new(
        @"^(?:""(?<q>[^""]+)""|(?<u>.*?\.exe)(?:\s|$)|(?<w>\S+))",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // ASCII task names plus non-ASCII letters/digits, separators and safe punctuation.
    // No command delimiters, wildcards, control characters or other shell
    // metacharacters. Spaces are preserved because Task Scheduler paths may contain them.
    private static readonly Regex SafeTaskName = new(
        @"^[\p{L}\p{N} _.\-\\{}()#@+,]+$",
        RegexOptions.CultureInvariant);
    // Service-name ALLOWLIST: letters, digits, spaces and a few ordinary punctuation marks.
    // No command delimiters, wildcards, control characters or parser separators.
    private static readonly Regex SafeServiceName = new(
        @"^[\p{L}\p{N} _.{}()#@+,\-]+$",
        RegexOptions.CultureInvariant);
}
