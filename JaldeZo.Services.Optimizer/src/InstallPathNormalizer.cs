using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Normaliza una ruta de instalación reportada por un launcher o registro:
/// entrecomillados, barras mixtas, variables de entorno, y un fichero .exe pasa a su carpeta.
/// </summary>
internal static class InstallPathNormalizer
{
    public static string? Normalize(object? raw)
    {
        // Whitespace is trimmed both before and after stripping the quotes, so a value like "
        // "C:\Game" " still reduces to a bare path.
        string? value = raw?.ToString()?.Trim().Trim('"', '\'').Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        try
        {
            // Forward slashes are turned into backslashes so mixed separators from launcher files
            // compare equal in the dedup.
            string expanded = Environment.ExpandEnvironmentVariables(value).Replace('/', '\\');
            string full = Path.GetFullPath(expanded);
            // UNC paths (starting with \\) and unrooted results are rejected, so only paths on a
            // local drive letter are searched.
            if (!Path.IsPathRooted(full) || full.StartsWith("\\\\", StringComparison.Ordinal))
            {
                return null;
            }

            // A path to an .exe becomes its folder, e.g. C:\Games\X\x.exe becomes C:\Games\X.
            if (full.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                full = Path.GetDirectoryName(full) ?? full;
            }

            return TrimSeparator(full);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>
    /// Paths of three characters or fewer keep their trailing separator, so a drive root stays
    /// "C:\" and is not cut to "C:".
    /// </summary>
    private static string TrimSeparator(string path) => path.Length > 3 ? path.TrimEnd('\\') : path;
}
