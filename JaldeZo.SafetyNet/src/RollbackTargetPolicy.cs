/*
 * Decides whether a rollback may touch a given registry value or file path. Registry paths are
 * first normalized to a short hive name with checked segments. They are then looked up in a fixed,
 * case-insensitive table of keys and their allowed value names, with a pattern fallback for
 * per-interface TCP/IP keys. An optional set of extra pairs can widen the value check. File paths
 * must be drive-absolute, are resolved with Path.GetFullPath, and must lie strictly inside one of
 * the supplied roots.
 */
using System.Text.RegularExpressions;
using JaldeZo.Core.Tweaks;

namespace JaldeZo.SafetyNet;

public static class RollbackTargetPolicy
{
    private const string TcpParameters = @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";
    private const string SystemProfile = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
    /// <summary>
    /// The pattern is anchored at both ends, so it matches only a direct Interfaces subkey named
    /// like a GUID and nothing deeper. Each brace is optional on its own, and letters match in
    /// either case.
    /// </summary>
    private static readonly Regex InterfaceKey = new(
        @"^HKLM\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\\{?[0-9A-F]{8}(-[0-9A-F]{4}){3}-[0-9A-F]{12}\}?$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// These value names are allowed under any key that matches InterfaceKey, since such keys are
    /// not listed one by one in AllowedValues.
    /// </summary>
    private static readonly HashSet<string> InterfaceValues = Names("TcpAckFrequency", "TcpDelAckTicks");

    /// <summary>
    /// Keys are stored in the form NormalizeKey produces (short hive, single backslashes) and
    /// compared ignoring case. So
    /// "HKEY_LOCAL_MACHINE\system\CurrentControlSet\Control\GraphicsDrivers" normalizes and finds
    /// its entry. Each value-name set also ignores case through Names.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> AllowedValues = new(StringComparer.OrdinalIgnoreCase)
    {
        [TcpParameters] = Names("DefaultTTL", "EnableDCA", "MaxUserPort", "TcpTimedWaitDelay"),
        [@"HKLM\SOFTWARE\Policies\Microsoft\Windows\Psched"] = Names("NonBestEffortLimit"),
        [SystemProfile] = Names("NetworkThrottlingIndex", "SystemResponsiveness"),
        [SystemProfile + @"\Tasks\Games"] = Names("GPU Priority", "Priority", "Scheduling Category"),
        [@"HKLM\SYSTEM\CurrentControlSet\Control\GraphicsDrivers"] = Names("HwSchMode"),
        [@"HKCU\System\GameConfigStore"] = Names("GameDVR_Enabled"),
        [@"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\GameDVR"] = Names("AppCaptureEnabled"),
        [@"HKLM\SOFTWARE\Policies\Microsoft\Windows\GameDVR"] = Names("AllowGameDVR"),
        [@"HKCU\Software\Microsoft\GameBar"] = Names("AllowAutoGameMode", "AutoGameModeEnabled"),
        [@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\DataCollection"] = Names("AllowTelemetry"),
        [@"HKCU\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager"] = Names("SubscribedContent-338388Enabled", "SystemPaneSuggestionsEnabled"),
        [@"HKLM\SOFTWARE\Policies\Microsoft\Windows\System"] = Names("EnableActivityFeed", "PublishUserActivities"),
        [@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location"] = Names("Value"),
        [@"HKLM\SOFTWARE\Policies\Microsoft\Windows\LocationAndSensors"] = Names("DisableLocation", "DisableLocationScripting"),
        [@"HKCU\Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo"] = Names("Enabled"),
        [@"HKLM\SOFTWARE\Policies\Microsoft\Windows\AdvertisingInfo"] = Names("DisabledByGroupPolicy"),
        [@"HKLM\SOFTWARE\Policies\Microsoft\Windows\DataCollection"] = Names("AllowTelemetry", "MaxTelemetryAllowed"),
        [@"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced"] = Names("ShowCopilotButton"),
        [@"HKCU\Software\Policies\Microsoft\Windows\WindowsCopilot"] = Names("TurnOffWindowsCopilot"),
        [@"HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsCopilot"] = Names("TurnOffWindowsCopilot", "DisableRecall"),
        [@"HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsAI"] = Names("DisableAIDataAnalysis"),
        [@"HKCU\Software\Policies\Microsoft\Windows\WindowsAI"] = Names("DisableAIDataAnalysis"),
        [@"HKCU\Software\Microsoft\Windows\CurrentVersion\Search"] = Names("BingSearchEnabled", "CortanaConsent"),
        [@"HKCU\Software\Policies\Microsoft\Windows\Explorer"] = Names("DisableSearchBoxSuggestions"),
        [@"HKLM\SOFTWARE\Policies\Microsoft\Windows\Windows Search"] = Names("AllowCortana", "ConnectedSearchUseWeb", "DisableWebSearch"),
        [@"HKCU\Control Panel\Desktop"] = Names("MenuShowDelay"),
        [@"HKCU\Control Panel\Desktop\WindowMetrics"] = Names("MinAnimate"),
        [@"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects"] = Names("VisualFXSetting")
    };

    /// <summary>
    /// A path that cannot be normalized (null, an empty or padded segment, "." or "..", or an
    /// unknown hive) gives null and is rejected.
    /// </summary>
    public static bool IsAllowedRegistryKey(string keyPath)
        => AllowedNamesFor(NormalizeKey(keyPath)) is not null;

    public static bool IsAllowedRegistryValue(
        string keyPath,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? valueName)
    {
        var allowed = AllowedNamesFor(NormalizeKey(keyPath));
        // A null or empty value name is rejected even under an allowed key, so a key's default
        // (unnamed) value is never allowed.
        return allowed is not null && !string.IsNullOrEmpty(valueName) && allowed.Contains(valueName);
    }

    // Además de la lista fija, se aceptan los pares clave/valor adicionales indicados.
    public static bool IsAllowedRegistryValue(
        string keyPath,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? valueName,
        RollbackExtraPairs? extra)
    {
        // The fixed table is checked first; the extra pairs are consulted only when it rejects the
        // pair.
        if (IsAllowedRegistryValue(keyPath, valueName)) return true;
        var normalized = NormalizeKey(keyPath);
        if (extra is null || normalized is null || string.IsNullOrEmpty(valueName)) return false;
        var slash = normalized.IndexOf('\\');
        // A bare hive such as "HKLM" has no subkey path to look up, so it is rejected.
        if (slash < 0) return false;
        // NormalizeKey only yields HKLM or HKCU roots, so anything not starting with HKLM is the
        // current-user hive. Example: "HKEY_CURRENT_USER\Software\X" becomes "HKCU\Software\X",
        // which is checked as CurrentUser with subpath "Software\X".
        var hive = normalized.StartsWith("HKLM", StringComparison.Ordinal)
            ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
        return extra.Contains(hive, normalized[(slash + 1)..], valueName);
    }

    /// <summary>
    /// The separator appended to each root requires the target to be strictly below it. The root
    /// itself is not accepted, and "C:\Data2" does not count as under "C:\Data". Roots that fail
    /// normalization are skipped rather than causing an error.
    /// </summary>
    public static bool IsUnderAllowedRoot(string path, IReadOnlyList<string> allowedRoots)
    {
        ArgumentNullException.ThrowIfNull(allowedRoots);
        var target = NormalizeLocalPath(path);
        return target is not null
            && allowedRoots.Select(NormalizeLocalPath).Any(root =>
                root is not null && target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }

    private static HashSet<string> Names(params string[] names)
        => new(names, StringComparer.OrdinalIgnoreCase);

    private static HashSet<string>? AllowedNamesFor(string? normalizedKey)
    {
        if (normalizedKey is null) return null;
        if (AllowedValues.TryGetValue(normalizedKey, out var names)) return names;
        return InterfaceKey.IsMatch(normalizedKey) ? InterfaceValues : null;
    }

    /// <summary>
    /// Splits on backslash only, so a path written with forward slashes has no recognized hive and
    /// gives null. Only the hive segment is rewritten; the other segments keep their original case.
    /// </summary>
    private static string? NormalizeKey(string? keyPath)
    {
        if (string.IsNullOrWhiteSpace(keyPath)) return null;
        var segments = keyPath.Split('\\');
        if (segments.Any(s => s.Length == 0 || s.Trim() != s || s == "." || s == "..")) return null;
        var root = segments[0].ToUpperInvariant() switch
        {
            "HKEY_LOCAL_MACHINE" or "HKLM" => "HKLM",
            "HKEY_CURRENT_USER" or "HKCU" => "HKCU",
            _ => null
        };
        return root is null ? null : string.Join('\\', segments.Skip(1).Prepend(root));
    }

    private static string? NormalizeLocalPath(string path)
    {
        // A null or whitespace path becomes empty, which fails the drive check below.
        var candidate = path?.Trim() ?? string.Empty;
        if (!IsPlainDriveAbsolutePath(candidate)) return null;
        try
        {
            // Trailing separators are trimmed so "C:\Data\" and "C:\Data" compare equal; a drive
            // root such as "C:\" becomes "C:".
            return Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts only "X:\..." or "X:/..." forms. UNC, relative and drive-relative paths such as
    /// "C:foo" are rejected. So is any path with a second colon, or with a ".." segment written
    /// with either separator.
    /// </summary>
    private static bool IsPlainDriveAbsolutePath(string path)
        => path.Length >= 3
           && char.IsAsciiLetter(path[0])
           && path[1] == ':'
           && IsSeparator(path[2])
           && path.IndexOf(':', 2) < 0
           && Path.IsPathFullyQualified(path)
           && !path.Split('\\', '/').Contains("..");

    private static bool IsSeparator(char c) => c is '\\' or '/';
}
