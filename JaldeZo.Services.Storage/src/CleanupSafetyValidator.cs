/*
 * Decides whether a path may be deleted by checking, in order, its syntax, that it lies strictly
 * below one of the allowed cleanup roots, and that no folder from that root down to the path
 * itself is a reparse point. GetRejectionReason does the work and returns null when the path is
 * acceptable or a user-facing message otherwise. The IsSafeToDelete overloads reduce that result
 * to a boolean; the one-argument overload uses the roots ForFlags gives for AllSafe with no
 * overrides, and the file-system inspector, which reports inspection failures as reparse points
 * and so rejects them.
 */
using System.IO;

namespace JaldeZo.Services.Storage;

using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using JaldeZo.Core.Models;

/// <summary>
/// Validación pura de rutas para borrado: garantiza que una ruta
/// está estrictamente dentro de una raíz de limpieza conocida y que no atraviesa
/// ningún segmento intermedio que sea punto de reanálisis (vínculo simbólico o
/// junction). Así el borrado no puede escapar del alcance permitido.
/// </summary>
public static class CleanupSafetyValidator
{
    public static bool IsSafeToDelete(string path)
        => IsSafeToDelete(path, CleanupRoots.ForFlags(CleanupCategory.AllSafe, null), DefaultInspector.IsReparsePoint);

    public static bool IsSafeToDelete(
        string path,
        IReadOnlyList<string> allowedRoots,
        Func<string, bool> isReparsePoint)
        => GetRejectionReason(path, allowedRoots, isReparsePoint) is null;

    public static string? GetRejectionReason(
        string? path,
        IReadOnlyList<string> allowedRoots,
        Func<string, bool> isReparsePoint)
    {
        // Syntax is checked first so that GetFullPath below only sees a trimmed, drive-rooted path
        // without '..' segments or invalid characters.
        var syntaxError = CheckSyntax(path);
        if (syntaxError is not null)
        {
            return syntaxError;
        }

        var full = Normalize(Path.GetFullPath(path!.Trim()));
        // Unusable roots normalize to null and are passed over; the first root that strictly
        // contains the path is the one used.
        var root = allowedRoots
            .Select(SafeNormalize)
            .FirstOrDefault(r => r is not null && IsStrictChild(full, r));

        if (root is null)
        {
            return "La ruta no está dentro de ninguna carpeta de limpieza permitida.";
        }

        var reparsePoint = FindReparsePoint(full, root, isReparsePoint);
        return reparsePoint is null ? null : $"La ruta atraviesa un punto de reanálisis (junction/symlink): {reparsePoint}";
    }

    private static string? CheckSyntax(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "Ruta vacía.";
        }

        var value = path.Trim();
        // Rejects UNC and device prefixes such as \\?\ in either slash style before GetFullPath
        // can resolve them.
        if (value.StartsWith(@"\\", StringComparison.Ordinal) || value.StartsWith("//", StringComparison.Ordinal))
        {
            return @"No se permiten rutas UNC ni de dispositivo (\\, \\?\).";
        }

        // A colon is allowed only at index 1, after the drive letter, so searching from index 2
        // catches alternate stream names such as C:\x\a.txt:s.
        if (value.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || (value.Length > 2 && value.IndexOf(':', 2) >= 0))
        {
            return "La ruta contiene caracteres no válidos o un stream alternativo.";
        }

        if (value.Split('\\', '/').Any(segment => segment == ".."))
        {
            return "No se permiten segmentos '..' en la ruta.";
        }

        if (value.Length < 3 || !char.IsAsciiLetter(value[0]) || value[1] != ':' ||
            (value[2] != '\\' && value[2] != '/'))
        {
            return "La ruta debe ser absoluta con letra de unidad.";
        }

        return null;
    }

    private static string? FindReparsePoint(string full, string root, Func<string, bool> isReparsePoint)
    {
        // For root C:\Windows\Temp and path C:\Windows\Temp\a\b the segments are a and b, so
        // C:\Windows\Temp\a and then the full path are tested; the root itself is not.
        var segments = full[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        var current = root;
        foreach (var segment in segments)
        {
            current = current + Path.DirectorySeparatorChar + segment;
            if (isReparsePoint(current))
            {
                return current;
            }
        }

        return null;
    }

    /// <summary>
    /// The separator after the root stops C:\Temp2 from matching root C:\Temp, the length test
    /// excludes the root itself, and case is ignored.
    /// </summary>
    private static bool IsStrictChild(string fullPath, string root)
        => fullPath.Length > root.Length &&
           fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private static string? SafeNormalize(string? root)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            return null;
        }

        try
        {
            return Normalize(Path.GetFullPath(root));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Una raíz corrupta o de longitud imposible no rompe la comparación:
            // simplemente no coincidirá con ninguna ruta candidata.
            Trace.TraceWarning($"Raíz de limpieza no válida '{root}': {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Trailing separators are trimmed so that C:\Temp\ and C:\Temp compare equal, and root plus a
    /// single separator forms the child prefix.
    /// </summary>
    private static string Normalize(string path)
        => path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    private static readonly ICleanupFileInspector DefaultInspector = new CleanupFileInspector();
}
