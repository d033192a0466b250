using System.Text.RegularExpressions;

namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// Reads and builds the <c>steam://uninstall/&lt;appid&gt;</c> URI that Steam writes as the
/// uninstall command of its games.
/// </summary>
public static class SteamUninstallUri
{
    private const string Prefix = "steam://uninstall/";

    private static readonly Regex UninstallUri = new(
        @"steam://uninstall/(?<id>\d+)",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// A steam.exe path at the start of the command, quoted or not.
    /// </summary>
    private static readonly Regex LeadingSteamExe = new(
        @"^\s*(?:""(?<exe>[^""]+?\\steam\.exe)""|(?<exe>\S.*?\\steam\.exe))(?=\s|$)",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// True when <paramref name="command"/> holds a Steam uninstall URI; <paramref name="appId"/>
    /// is then its app id.
    /// </summary>
    public static bool TryGetAppId(string? command, out int appId)
    {
        appId = 0;
        if (string.IsNullOrWhiteSpace(command)) return false;

        var match = UninstallUri.Match(command);
        return match.Success && int.TryParse(match.Groups["id"].Value, out appId);
    }

    /// <summary>Builds the Steam uninstall URI of <paramref name="appId"/>.</summary>
    public static string BuildUri(int appId) => Prefix + appId;

    /// <summary>
    /// The fully qualified steam.exe the command starts with, or <c>null</c> when the command
    /// does not start with one.
    /// </summary>
    public static string? TryGetSteamExe(string command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;

        var match = LeadingSteamExe.Match(command);
        var exe = match.Success ? match.Groups["exe"].Value.Trim() : null;
        return exe is not null && Path.IsPathFullyQualified(exe) ? exe : null;
    }
}
