using System.Text.RegularExpressions;

namespace JaldeZo.Core.Models;

/// <summary>
/// Immutable identity for a HID source and its USB addressing.
/// </summary>
/// <param name="Vid">USB vendor identifier as four hexadecimal characters, or <see langword="null"/> when unknown.</param>
/// <param name="Pid">USB product identifier as four hexadecimal characters, or <see langword="null"/> when unknown.</param>
/// <param name="IsXusb">Whether the source identifies an XInput/Xbox 360 device.</param>
public sealed record DeviceIdentity(string? Vid, string? Pid, bool IsXusb)
{
    /// <summary>Gets an identity with no known VID or Pid and no XInput identity.</summary>
    public static DeviceIdentity Unknown { get; } = new(null, null, false);

    /// <summary>Gets the HID interface number taken from the device path, such as "MI_01".</summary>
    public string? Interface { get; init; }
    /// <summary>
    /// Placeholder "-" keeps table columns filled when no interface or collection was parsed.
    /// </summary>
    public string InterfaceText => Interface ?? "-";

    public const string XInputWarning =
        "En modo XInput/Xbox 360 el protocolo USB limita a ~1000 Hz; para aprovechar 8 kHz el mando " +
        "debe estar en modo HID/DInput/Switch (según el fabricante).";

    public const string XInputShortNote =
        "Modo XInput/Xbox 360: el protocolo limita a ~1000 Hz. Para 8 kHz usa el modo HID/DInput/Switch del mando.";

    public string VidPidCompact => HasVidPid ? $"{Vid}:{Pid}" : "-";

    private const string Xbox360Name = "XBOX 360 For Windows";

    /// <summary>Gets whether this source has a complete VID/Pid pair.</summary>
    public bool HasVidPid => Vid is not null && Pid is not null;

    /// <summary>Gets a human-readable raw-format VID/Pid label.</summary>
    public string VidPidText => HasVidPid ? $"VID {Vid} / PID {Pid}" : "VID/PID desconocidos";
    /// <summary>
    /// Captures exactly four hex digits each; a path like "vid_045e&amp;pid_028e" yields groups
    /// "045e" and "028e", upper-cased later.
    /// </summary>
    private static readonly Regex VidPidPattern =
        new("vid_([0-9a-f]{4})&pid_([0-9a-f]{4})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex InterfacePattern =
        new("&mi_([0-9a-f]{2})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex CollectionPattern =
        new("&col([0-9a-f]{2})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// An "IG_" token after '&amp;' or '#' marks an XInput interface even when the friendly name is
    /// absent.
    /// </summary>
    private static readonly Regex XusbTokenPattern =
        new("[&#]ig_[0-9a-f]{2}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Parses a HID device path and the friendly name reported by the device manager.
    /// </summary>
    /// <param name="devicePath">Device path returned by Raw Input.</param>
    /// <param name="name">Friendly name reported by the device manager, if available.</param>
    /// <returns>An immutable identity for the supplied source.</returns>
    /// <remarks>
    /// Parsing accepts raw lower-case Windows paths and does not require short-format or uppercase input.
    /// </remarks>
    public static DeviceIdentity Parse(string? devicePath, string? name)
    {
        var path = devicePath ?? string.Empty;
        var iface = ParseInterface(path);
        var match = VidPidPattern.Match(path);
        // XInput detection runs independently of VID/PID, so a path without VID/PID can still
        // report XInput.
        var isXusb = XusbTokenPattern.IsMatch(path)
            || (name is not null && name.Contains(Xbox360Name, StringComparison.OrdinalIgnoreCase));
        if (match.Success)
        {
            return new DeviceIdentity(
                match.Groups[1].Value.ToUpperInvariant(),
                match.Groups[2].Value.ToUpperInvariant(),
                isXusb)
            { Interface = iface };
        }

        // Without VID/PID, only an XInput source keeps its interface text; otherwise the shared
        // Unknown instance is returned and any interface is dropped.
        return isXusb ? new DeviceIdentity(null, null, true) { Interface = iface } : Unknown;
    }

    private static string? ParseInterface(string path)
    {
        // Only the second '#' segment, the hardware id, is searched, so MI_/COL tokens elsewhere
        // in the path are ignored.
        var segments = path.Split('#');
        if (segments.Length < 2) return null;

        var hardwareId = segments[1];
        var interfaceMatch = InterfacePattern.Match(hardwareId);
        var collectionMatch = CollectionPattern.Match(hardwareId);
        if (!interfaceMatch.Success && !collectionMatch.Success) return null;

        var interfaceText = interfaceMatch.Success ? $"MI_{interfaceMatch.Groups[1].Value.ToUpperInvariant()}" : string.Empty;
        var collectionText = collectionMatch.Success ? $"COL{collectionMatch.Groups[1].Value.ToUpperInvariant()}" : string.Empty;
        // Both tokens present gives "MI_01&COL02"; one alone gives just that token.
        return interfaceMatch.Success && collectionMatch.Success
            ? $"{interfaceText}&{collectionText}"
            : interfaceText + collectionText;
    }
}
