/*
 * Finds leftover folders and loose files of a removed program under a set of base folders and
 * totals their size. A public entry point builds a ResidualQuery, and the scan runs on the thread
 * pool. Each existing base folder gets a one-level folder pass and a one-level file pass. Folder
 * and file names are tested against a ResidualMatcher built from the query, and a publisher-named
 * folder is opened one level further to look for program subfolders. Each candidate must pass the
 * protected-name or protected-extension list and then PathGuard before it is kept. Two
 * case-insensitive sets make sure each path, and its size, is counted once.
 */
using System.Diagnostics;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// Implementación del escáner de residuos en disco (IFileSystemResidualScanner).
/// Compara nombres de carpetas/archivos con el nombre del programa usando coincidencia heurística.
///
/// Seguridad: nunca devuelve carpetas con nombres protegidos del sistema (Windows, System32, ProgramData,
/// AppData, Local, Roaming, Program Files...) ni extensiones críticas de sistema
/// (.sys/.dll/.drv/.cpl/.ocx...), y toda ruta resultante supera PathGuard.IsSafeToDelete.
/// </summary>
public sealed class FileSystemResidualScanner : IFileSystemResidualScanner, IFileSystemResidualQueryScanner
{
    /// <summary>Nombres de carpeta que nunca se consideran residuos aunque coincidan.</summary>
    private static readonly HashSet<string> ProtectedDirectoryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows", "System32", "SysWOW64", "Program Files", "Program Files (x86)",
        "ProgramData", "AppData", "Local", "Roaming", "LocalLow", "Temp", "Users", "Common Files"
    };

    /// <summary>Extensiones de sistema que nunca se borran aunque tengan el nombre buscado.</summary>
    private static readonly HashSet<string> ProtectedFileExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".sys", ".dll", ".drv", ".cpl", ".ocx", ".mui", ".cat", ".inf"
    };

    /// <summary>
    /// Every existence check, listing and size lookup in the scan goes through this accessor.
    /// </summary>
    private readonly IFileSystemAccessor _fileSystemAccessor;
    /// <summary>
    /// This is the final check for each candidate path; when it rejects a path, the path is traced
    /// and skipped.
    /// </summary>
    private readonly PathGuard _pathGuard;

    /// <param name="pathGuard">Defensa previa al borrado; si es null se usa la configuración por defecto.</param>
    public FileSystemResidualScanner(IFileSystemAccessor fileSystemAccessor, PathGuard? pathGuard = null)
    {
        _fileSystemAccessor = fileSystemAccessor ?? throw new ArgumentNullException(nameof(fileSystemAccessor));
        // With no guard supplied, a PathGuard built from two null arguments is used, so IsUnsafe
        // always has a guard to call.
        _pathGuard = pathGuard ?? new PathGuard(null, null);
    }

    public Task<FileSystemResiduals> ScanResidualsAsync(
        string appName,
        string? vendor = null,
        IEnumerable<string>? customBasePaths = null,
        CancellationToken cancellationToken = default)
    {
        // Whitespace-only names are rejected here, before any query or background work is created.
        if (string.IsNullOrWhiteSpace(appName))
        {
            throw new ArgumentException("Application name cannot be empty.", nameof(appName));
        }

        // This entry point supplies only the name and vendor; the query gets no install location
        // and an empty GUID list.
        return ScanAsync(new ResidualQuery(appName, vendor, null, Array.Empty<string>()), customBasePaths, cancellationToken);
    }

    public Task<FileSystemResiduals> ScanAsync(
        ResidualQuery query,
        IEnumerable<string>? customBasePaths,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        // The synchronous disk work is moved to the thread pool; if the token is already
        // cancelled, the returned task is cancelled and Scan never runs.
        return Task.Run(() => Scan(query, customBasePaths, cancellationToken), cancellationToken);
    }

    private FileSystemResiduals Scan(
        ResidualQuery query,
        IEnumerable<string>? customBasePaths,
        CancellationToken cancellationToken)
    {
        // One matcher is built per scan and shared by every base folder.
        var matcher = new ResidualMatcher(query.AppName, query.Publisher, query.InstallLocation, query.Guids);
        // A path can be found twice, for example directly and under a publisher folder; these
        // case-insensitive sets make it count once in both the result and the size total.
        var foundDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var foundFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // A non-null customBasePaths replaces the defaults entirely, so an empty list scans
        // nothing.
        var basePaths = customBasePaths?.ToList() ?? GetDefaultBasePaths();
        long totalSizeBytes = 0;

        foreach (var basePath in basePaths.Where(b => !string.IsNullOrWhiteSpace(b)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A missing base folder is skipped rather than treated as an error.
            if (!_fileSystemAccessor.DirectoryExists(basePath))
            {
                continue;
            }

            // Folders and files of the same base folder are both scanned, and each pass adds only
            // the size of paths new to its set.
            totalSizeBytes += ScanDirectories(basePath, matcher, foundDirectories, cancellationToken);
            totalSizeBytes += ScanFiles(basePath, matcher, foundFiles, cancellationToken);
        }

        return new FileSystemResiduals
        {
            Directories = foundDirectories.ToList(),
            Files = foundFiles.ToList(),
            TotalSizeBytes = totalSizeBytes
        };
    }

    /// <summary>Recorre subcarpetas de <paramref name="basePath"/> buscando coincidencia de
    /// nombre con la aplicación o su editor/Publisher.</summary>
    private long ScanDirectories(string basePath, ResidualMatcher matcher,
        HashSet<string> found, CancellationToken ct)
    {
        long size = 0;
        // Only direct children are listed, and a null listing is treated as empty.
        foreach (var dir in _fileSystemAccessor.GetDirectories(basePath, "*", recursive: false)
                                ?? Array.Empty<string>())
        {
            ct.ThrowIfCancellationRequested();
            if (IsRejectedDirectory(dir, basePath))
            {
                continue;
            }

            // Trailing separators are trimmed first because Path.GetFileName of "C:\Data\Acme\" is
            // empty, while "C:\Data\Acme" gives "Acme".
            var dirName = Path.GetFileName(dir.TrimEnd('\\', '/'));
            // A direct match is checked before the publisher test, so a folder that passes both is
            // added whole and never opened further.
            if (matcher.IsInstallLocation(dir) || matcher.IsNameMatch(dirName))
            {
                size += AddDirectory(dir, found);
            }
            else if (matcher.IsPublisherFolder(dirName))
            {
                // The publisher folder itself is never added, only its matching children.
                size += ScanPublisherFolder(dir, matcher, found, ct);
            }
        }
        return size;
    }

    /// <summary>Dentro de una carpeta del editor, busca subcarpetas del programa.</summary>
    private long ScanPublisherFolder(string publisherDir, ResidualMatcher matcher,
        HashSet<string> found, CancellationToken ct)
    {
        long size = 0;
        foreach (var dir in _fileSystemAccessor.GetDirectories(publisherDir, "*", recursive: false)
                                ?? Array.Empty<string>())
        {
            ct.ThrowIfCancellationRequested();
            var dirName = Path.GetFileName(dir.TrimEnd('\\', '/'));
            // Children of a publisher folder get the same rejection checks, but only a name match
            // counts here; the install-location test is not applied.
            if (IsRejectedDirectory(dir, publisherDir) || !matcher.IsNameMatch(dirName))
            {
                continue;
            }
            size += AddDirectory(dir, found);
        }
        return size;
    }

    /// <summary>Recorre los archivos sueltos del directorio base buscando coincidencia de nombre.</summary>
    private long ScanFiles(string basePath, ResidualMatcher matcher,
        HashSet<string> found, CancellationToken ct)
    {
        long size = 0;
        foreach (var file in _fileSystemAccessor.GetFiles(basePath, "*", recursive: false)
                             ?? Array.Empty<string>())
        {
            ct.ThrowIfCancellationRequested();
            if (IsRejectedFile(file))
            {
                continue;
            }

            // The extension is dropped before matching, so "Acme.log" is compared as "Acme";
            // protected extensions were already filtered out.
            var fileName = Path.GetFileNameWithoutExtension(file);
            // found.Add runs only after a name match, and it returns false for a path already
            // seen, which keeps that file's size from being added twice.
            if (matcher.IsNameMatch(fileName) && found.Add(file))
            {
                size += _fileSystemAccessor.GetFileSize(file);
            }
        }
        return size;
    }

    private long AddDirectory(string dir, HashSet<string> found)
    {
        // A directory already in the set adds 0 bytes, which keeps TotalSizeBytes free of double
        // counting.
        if (!found.Add(dir))
        {
            return 0;
        }
        return _fileSystemAccessor.GetDirectorySize(dir);
    }

    private bool IsRejectedDirectory(string dirPath, string basePath)
    {
        if (string.IsNullOrWhiteSpace(dirPath))
        {
            return true;
        }

        // Both paths are trimmed so that "C:\ProgramData\" and "C:\ProgramData" compare equal.
        var normalized = dirPath.TrimEnd('\\', '/');
        var normalizedBase = basePath.TrimEnd('\\', '/');

        // La propia carpeta base y carpetas de sistema con nombres reservados nunca se tocan.
        if (string.Equals(normalized, normalizedBase, StringComparison.OrdinalIgnoreCase)
            || ProtectedDirectoryNames.Contains(Path.GetFileName(normalized)))
        {
            return true;
        }

        // The guard runs last, so a path turned away by the cheaper name checks produces no trace
        // message.
        return IsUnsafe(dirPath);
    }

    private bool IsRejectedFile(string filePath)
    {
        // Path.GetExtension includes the dot, matching the entries in ProtectedFileExtensions; a
        // name with no extension yields an empty string and is not blocked here.
        if (string.IsNullOrWhiteSpace(filePath) || ProtectedFileExtensions.Contains(Path.GetExtension(filePath)))
        {
            return true;
        }

        return IsUnsafe(filePath);
    }

    private bool IsUnsafe(string path)
    {
        if (_pathGuard.IsSafeToDelete(path, out var reason))
        {
            return false;
        }

        // Each guard rejection is logged with the guard's reason, and this log is the only record
        // of why a matching path was left out.
        Trace.TraceInformation("Residuo omitido '{0}': {1}", path, reason);
        return true;
    }

    /// <summary>Rutas base por defecto: Roaming, LocalAppData, ProgramData y Program Files (x64 y x86).</summary>
    private static List<string> GetDefaultBasePaths()
    {
        // Special folders that cannot be resolved come back null or empty and are dropped;
        // Distinct then removes folders that resolve to the same path, ignoring case.
        return new[]
            {
                Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolder.CommonApplicationData,
                Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86
            }
            .Select(TryGetFolder)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Resuelve una carpeta especial o devuelve null si no se puede resolver.</summary>
    private static string? TryGetFolder(Environment.SpecialFolder folder)
    {
        try
        {
            return Environment.GetFolderPath(folder);
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or InvalidOperationException)
        {
            // Only these two exception types are absorbed, and the folder is then left out of the
            // defaults.
            Trace.TraceWarning("No se pudo resolver la carpeta especial {0}: {1}", folder, ex.Message);
            return null;
        }
    }
}
