using System.Diagnostics;
using System.IO;
using static System.Environment;

namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// Security filter applied to EVERY path before any operation. An unsafe path
/// is rejected and never reaches the filesystem.
/// </summary>
/// <remarks>
/// Threat model: a malformed or malicious install location must not convert
/// the cleaner into an arbitrary-delete tool. Three layers:
/// 1) lexical — absolute path, normalized, no '..', no drive root;
/// 2) protected locations — directories that must never be deleted (system,
///    profile roots, Program Files, and the ancestors of those directories);
/// 3) reparse points — reject junctions/symlinks in the full ancestry so a
///    tool under %AppData% never resolves out through a junction to e.g.
///    C:\Windows\System32.
/// </remarks>
public sealed class PathGuard
{
    private readonly Func<string, bool> _isReparsePoint;
    private readonly IReadOnlyList<string> _protectedRoots;
    private readonly IReadOnlyList<string> _forbiddenTrees;

    public PathGuard(
        Func<string, bool>? isReparsePoint = null,
        IEnumerable<string>? extraProtectedRoots = null)
    {
        _isReparsePoint = isReparsePoint ?? DefaultIsReparsePoint;
        // Extra roots go through the same normalization; any that fail to normalize are dropped
        // silently rather than rejecting construction.
        _protectedRoots = BuildProtectedRoots()
            .Concat(extraProtectedRoots ?? [])
            .Select(Normalize)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        _forbiddenTrees = BuildForbiddenTrees()
            .Select(Normalize)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns true when a path is absolute, normalized, NOT protected and
    /// has no reparse points in its ancestry. When it returns false,
    /// <paramref name="reason"/> says why.
    /// </summary>
    public bool IsSafeToDelete(string path, out string reason)
    {
        reason = string.Empty;

        if (string.IsNullOrWhiteSpace(path))
        {
            reason = "Ruta vacía.";
            return false;
        }

        var full = ToFullPath(path, out reason);
        if (full is null)
            return false;

        // Location is checked before reparse points, so lexically protected paths never touch the
        // filesystem; the first non-null reason wins.
        reason = CheckLocation(full) ?? CheckReparsePoints(full) ?? string.Empty;
        return reason.Length == 0;
    }

    /// <summary>
    /// Layer 1: absolute, no segments '..', normalized. Normalization strips
    /// trailing separators.
    /// </summary>
    private static string? ToFullPath(string path, out string reason)
    {
        reason = string.Empty;
        var candidate = path.Trim();

        // Rejecting UNC and device paths first keeps them out of GetFullPath, which would accept
        // them as fully qualified.
        if (IsUncOrDevicePath(candidate))
        {
            reason = $"Rutas UNC o con prefijo de dispositivo no permitidas: {candidate}";
            return null;
        }

        if (!Path.IsPathFullyQualified(candidate))
        {
            reason = $"La ruta no es absoluta: {candidate}";
            return null;
        }

        // Checked before normalizing because GetFullPath would silently resolve "..", e.g.
        // C:\Tools\..\Windows would become C:\Windows without failing here.
        if (candidate.Split(['\\', '/']).Contains(".."))
        {
            reason = $"La ruta contiene segmentos '..': {candidate}";
            return null;
        }

        var full = Normalize(candidate);
        if (full is null)
        {
            reason = $"Ruta inválida: {candidate}";
            return null;
        }

        return full;
    }

    /// <summary>
    /// Layer 2: protected locations. A protected path also blocks its
    /// ancestors: deleting C:\Users is as dangerous as deleting a profile
    /// folder under it.
    /// </summary>
    private string? CheckLocation(string full)
    {
        // The root is trimmed so "C:\" compares equal to the normalized "C:", which has its
        // separator stripped.
        var root = Path.GetPathRoot(full)?.TrimEnd('\\', '/');
        if (string.IsNullOrEmpty(root) ||
            string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
        {
            return $"Raíz de unidad no permitida: {full}";
        }

        // Forbidden trees block the path itself and everything below it.
        if (_forbiddenTrees.Any(t => IsSameOrUnder(full, t)))
            return $"Ruta dentro de un directorio protegido del sistema: {full}";

        // Arguments are reversed here: a protected root blocks the path when the root lies under
        // the path, so the path itself and all its ancestors are blocked, but children of e.g.
        // AppData are still allowed.
        if (_protectedRoots.Any(r => IsSameOrUnder(r, full)))
            return $"Ruta protegida (carpeta del sistema o ancestro de una): {full}";

        return null;
    }

    /// <summary>
    /// Layer 3: the path, and every ancestor up to the volume root, must not
    /// be a reparse point. Covers symlinks and junctions in any prefix.
    /// </summary>
    private string? CheckReparsePoints(string full)
    {
        var root = Path.GetPathRoot(full)?.TrimEnd('\\', '/') ?? string.Empty;
        var current = full;

        // The volume root is never probed; a null from GetDirectoryName also ends the walk.
        while (!string.IsNullOrEmpty(current) &&
               !string.Equals(current, root, StringComparison.OrdinalIgnoreCase))
        {
            if (_isReparsePoint(current))
                return $"La ruta es o cuelga de un reparse point (junction/symlink): {current}";

            current = Path.GetDirectoryName(current);
        }

        return null;
    }

    internal static bool IsSameOrUnder(string path, string root)
        => string.Equals(path, root, StringComparison.OrdinalIgnoreCase) ||
           path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both UNC shares and device prefixes such as \\?\ start with two separators, either slash.
    /// </summary>
    internal static bool IsUncOrDevicePath(string path) =>
        path.Replace('/', '\\').StartsWith(@"\\", StringComparison.Ordinal);

    /// <summary>
    /// Normalizes to full path without trailing separator, or null when the
    /// path is not parseable (ArgumentException / NotSupportedException /
    /// PathTooLongException).
    /// </summary>
    internal static string? Normalize(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            // Trailing separators are stripped so every comparison works on one form, e.g.
            // "C:\App\" and "C:\App" compare equal.
            return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            Trace.TraceWarning($"PathGuard: ruta no normalizable '{path}': {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Directories that can never be deleted as a whole nor be an ancestor of
    /// a file to delete.
    /// </summary>
    private static IEnumerable<string> BuildProtectedRoots()
    {
        SpecialFolder[] folders =
        [
            SpecialFolder.Windows, SpecialFolder.System, SpecialFolder.SystemX86,
            SpecialFolder.ProgramFiles, SpecialFolder.ProgramFilesX86,
            SpecialFolder.CommonProgramFiles, SpecialFolder.CommonProgramFilesX86,
            SpecialFolder.CommonApplicationData, SpecialFolder.ApplicationData,
            SpecialFolder.LocalApplicationData, SpecialFolder.UserProfile,
            SpecialFolder.Desktop, SpecialFolder.MyDocuments
        ];

        foreach (var folder in folders)
        {
            var path = Environment.GetFolderPath(folder);
            if (!string.IsNullOrWhiteSpace(path))
                yield return path;
        }

        // "Public", "Default" and system profiles live in the parent of the
        // user profile: protect the whole Users directory too.
        var profile = Environment.GetFolderPath(SpecialFolder.UserProfile);
        // Parent of the profile, e.g. C:\Users\name gives C:\Users.
        var usersDir = string.IsNullOrWhiteSpace(profile) ? null : Path.GetDirectoryName(profile);
        if (!string.IsNullOrWhiteSpace(usersDir))
            yield return usersDir;
    }

    /// <summary>
    /// Whole trees that are forbidden EVEN as a child target: nothing inside
    /// C:\Windows, Program Files\WindowsApps or ProgramData\Microsoft is ever
    /// deleted.
    /// </summary>
    private static IEnumerable<string> BuildForbiddenTrees()
    {
        var windows = Environment.GetFolderPath(SpecialFolder.Windows);
        var programFiles = Environment.GetFolderPath(SpecialFolder.ProgramFiles);
        var programData = Environment.GetFolderPath(SpecialFolder.CommonApplicationData);

        if (!string.IsNullOrWhiteSpace(windows))
            yield return windows;

        if (!string.IsNullOrWhiteSpace(programFiles))
            yield return Path.Combine(programFiles, "WindowsApps");

        if (!string.IsNullOrWhiteSpace(programData))
            yield return Path.Combine(programData, "Microsoft");
    }

    /// <summary>
    /// Fail-closed default reparse-point detector: if the path cannot be
    /// inspected (IOException/UnauthorizedAccessException), it is treated as
    /// unsafe. Injectable for tests.
    /// </summary>
    private static bool DefaultIsReparsePoint(string path)
    {
        try
        {
            // A path that does not exist cannot be a reparse point, so deleting missing paths is
            // not blocked here.
            if (!File.Exists(path) && !Directory.Exists(path))
                return false;

            return File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning($"PathGuard: no se pudo comprobar '{path}', se trata como inseguro: {ex.Message}");
            return true;
        }
    }
}
