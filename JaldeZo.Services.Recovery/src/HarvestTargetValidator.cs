using System.IO;

namespace JaldeZo.Services.Recovery;

/// <summary>
/// Validates that a game-save harvest target cannot disclose data to anyone else or
/// overwrite the harvest's own source tree.
/// </summary>
internal static class HarvestTargetValidator
{
    /// <summary>Prefix of an ordinary UNC path (<c>\\server\share</c>).</summary>
    private const string UncPrefix = "\\\\";

    /// <summary>Prefix of a UNC path written with forward slashes (<c>//server/share</c>).</summary>
    private const string ForwardSlashUncPrefix = "//";

    /// <summary>
    /// Consent text shown when the harvest includes data that may contain secrets.
    /// </summary>
    internal const string ConsentMessage =
        "La copia incluye datos sensibles (contraseñas, cookies, sesiones, partidas). " +
        "Debe reconocerse explícitamente antes de continuar.";

    /// <summary>
    /// The machine-wide folders whose existence identifies a harvest target as a public location.
    /// Empty entries are left out.
    /// </summary>
    public static IReadOnlyList<string> DefaultPublicRoots() =>
        new[]
        {
            Environment.GetEnvironmentVariable("PUBLIC") ?? string.Empty,
            // All Users profile and the machine-wide document share.
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),
        }
        .Where(p => !string.IsNullOrWhiteSpace(p))
        .ToArray();

    /// <summary>
    /// Returns <see langword="null"/> when <paramref name="targetDirectory"/> is a safe destination,
    /// otherwise a user-facing rejection reason.
    /// </summary>
    public static string? Validate(
        string targetDirectory,
        IEnumerable<string> sourceRoots,
        IEnumerable<string> publicRoots)
    {
        // This test runs on the raw string before normalisation, because GetFullPath keeps UNC
        // forms and could turn some inputs into them.
        if (IsNetworkOrDevicePath(targetDirectory))
        {
            return "El destino no puede ser una ruta de red (UNC) ni una ruta de dispositivo (\\\\?\\).";
        }

        string full;
        try
        {
            // Path.GetFullPath normalizes "." / ".." / drive-relative forms.
            full = Path.GetFullPath(targetDirectory);
        }
        // An ArgumentException here is a malformed path string (e.g. an embedded NUL), not a
        // statement about the path versus a source root — it must not degrade into "let it through".
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return $"Ruta de destino no válida: {ex.Message}";
        }

        // A source-tree match is reported before a public-root match, so a path inside both gets
        // the source message.
        if (sourceRoots.Any(root => IsSameOrChild(full, root)))
        {
            return "El destino no puede estar dentro de la carpeta de origen de los datos.";
        }

        if (publicRoots.Any(root => IsSameOrChild(full, root)))
        {
            return "El destino no puede ser una carpeta pública o compartida del equipo.";
        }

        return null;
    }

    /// <summary>
    /// Both prefixes also catch device paths such as \\?\ and \\.\, which start with two
    /// backslashes.
    /// </summary>
    private static bool IsNetworkOrDevicePath(string path)
    {
        var trimmed = path.Trim();
        return trimmed.StartsWith(UncPrefix, StringComparison.Ordinal)
            || trimmed.StartsWith(ForwardSlashUncPrefix, StringComparison.Ordinal);
    }

    private static bool IsSameOrChild(string fullPath, string root)
    {
        // A blank root is ignored; otherwise GetFullPath would resolve it to the current directory
        // and reject unrelated targets.
        if (string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        // Trailing separators are stripped from both sides so "C:\Games\" and "C:\Games" compare
        // equal.
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var normalized = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Appending a separator before the prefix test stops "C:\Games2" from counting as inside
        // "C:\Games".
        return normalized.Equals(normalizedRoot, StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith(normalizedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
