/*
 * Measures disk usage by walking directory trees recursively, through an injected file-system
 * accessor, to total folder sizes and rank the largest folders and files. Each public entry point
 * normalizes the exclusion list once and passes the resulting set down its recursive walk,
 * together with a depth counter capped at MaxDepth and the cancellation token. MeasureDirectory
 * only totals a tree. CollectFolderUsages also records every visited folder into a shared list,
 * and CollectFilesRecursive records every readable file. AnalyzeDriveAsync runs the three public
 * scans one after another, so the same tree is walked three separate times.
 */
using System.Diagnostics;
using System.IO;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Storage;

/// <summary>
/// Analizador de espacio en disco con escaneo recursivo bajo demanda.
/// Incluye políticas de exclusión de paths para permitencomportamientos seguros en producción.
/// </summary>
public sealed class DiskSpaceAnalyzer : IDiskSpaceAnalyzerService
{
    /// <summary>
    /// Every directory listing and every file size and date read goes through this accessor; only
    /// the reparse-point check reads attributes straight from System.IO.File.
    /// </summary>
    private readonly IFileSystemAccessor _fileSystem;

    /// <summary>
    /// Profundidad máxima de recursión.
    /// </summary>
    public const int MaxDepth = 128;

    /// <summary>
    /// Constructor de DiskSpaceAnalyzer.
    /// </summary>
    /// <param name="fileSystem">Abstracción de acceso a sistema de archivos (inyección de dependencia).</param>
    public DiskSpaceAnalyzer(IFileSystemAccessor fileSystem)
    {
        // Fails at construction, so the scan methods never have to check the accessor for null.
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
    }

    /// <inheritdoc />
    public async Task<DiskFolderUsage> CalculateFolderUsageAsync(
        string folderPath,
        IReadOnlyList<string>? excludePaths = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // A blank or missing path gives a zero-valued result instead of an exception, and a null
        // path is reported as an empty string.
        if (string.IsNullOrWhiteSpace(folderPath) || !_fileSystem.DirectoryExists(folderPath))
        {
            return new DiskFolderUsage
            {
                Path = folderPath ?? string.Empty,
                SizeBytes = 0,
                FileCount = 0,
                SubDirectoryCount = 0,
                IsDirectory = true
            };
        }

        var normalizedExcludes = NormalizeExcludePaths(excludePaths);
        // The walk starts at depth 0, so directories down to depth 127 are measured and any deeper
        // ones contribute zero.
        var (totalSize, fileCount, subDirCount, lastMod) = MeasureDirectory(folderPath, normalizedExcludes, cancellationToken, depth: 0);

        return new DiskFolderUsage
        {
            Path = folderPath,
            SizeBytes = totalSize,
            FileCount = fileCount,
            SubDirectoryCount = subDirCount,
            IsDirectory = true,
            LastModified = lastMod
        };
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DiskFolderUsage>> GetTopFoldersAsync(
        string rootPath,
        int topCount = 20,
        long minSizeBytes = 0,
        IReadOnlyList<string>? excludePaths = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // A blank or missing root yields an empty list, not an exception.
        if (string.IsNullOrWhiteSpace(rootPath) || !_fileSystem.DirectoryExists(rootPath))
            return Array.Empty<DiskFolderUsage>();

        var normalizedExcludes = NormalizeExcludePaths(excludePaths);
        var folderResults = new List<DiskFolderUsage>();

        // The root folder itself is never added to the results; only its descendants are, starting
        // at depth 1, so they reach one level less deep than in CalculateFolderUsageAsync.
        var directories = TryGetDirectories(rootPath);
        foreach (var subDir in directories)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsExcluded(subDir, normalizedExcludes))
                continue;

            // Every nested folder that is at least minSizeBytes is appended, so a parent and its
            // own child can both appear in the ranked list.
            CollectFolderUsages(subDir, folderResults, normalizedExcludes, minSizeBytes, cancellationToken, depth: 1);
        }

        // Ordenar de mayor a menor por tamaño y tomar los top N
        return folderResults
            .Where(f => f.SizeBytes >= minSizeBytes)
            .OrderByDescending(f => f.SizeBytes)
            .Take(topCount)
            .ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DiskFolderUsage>> GetTopFilesAsync(
        string rootPath,
        int topCount = 20,
        IReadOnlyList<string>? excludePaths = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(rootPath) || !_fileSystem.DirectoryExists(rootPath))
            return Array.Empty<DiskFolderUsage>();

        var normalizedExcludes = NormalizeExcludePaths(excludePaths);
        var fileResults = new List<DiskFolderUsage>();

        // Each readable file becomes one entry, so this list grows with the total number of files
        // under the root before it is sorted and cut to topCount.
        CollectFilesRecursive(rootPath, fileResults, normalizedExcludes, cancellationToken, depth: 0);

        return fileResults
            .OrderByDescending(f => f.SizeBytes)
            .Take(topCount)
            .ToList();
    }

    /// <inheritdoc />
    public async Task<DiskDriveAnalysisResult> AnalyzeDriveAsync(
        string drivePath,
        int topCount = 20,
        long minSizeBytes = 0,
        IReadOnlyList<string>? excludePaths = null,
        CancellationToken cancellationToken = default)
    {
        // The measured Duration covers all three scans together, including the time spent waiting
        // on the shared cancellation token checks.
        var sw = Stopwatch.StartNew();

        // TotalScannedBytes comes from this first scan; the folder and file rankings come from the
        // separate walks that follow.
        var rootUsage = await CalculateFolderUsageAsync(drivePath, excludePaths, cancellationToken);
        var topFolders = await GetTopFoldersAsync(drivePath, topCount, minSizeBytes, excludePaths, cancellationToken);
        var topFiles = await GetTopFilesAsync(drivePath, topCount, excludePaths, cancellationToken);

        sw.Stop();

        return new DiskDriveAnalysisResult
        {
            RootPath = drivePath,
            TotalScannedBytes = rootUsage.SizeBytes,
            TopFolders = topFolders,
            TopFiles = topFiles,
            Duration = sw.Elapsed
        };
    }

    /// <summary>
    /// Carries a subtree's totals back up the recursion; LastModified stays null when no readable
    /// file exists anywhere in the subtree.
    /// </summary>
    private readonly record struct DirectoryStats(
        long SizeBytes,
        int FileCount,
        int SubDirCount,
        DateTime? LastModified);

    private DirectoryStats MeasureDirectory(
        string path,
        HashSet<string> normalizedExcludes,
        CancellationToken cancellationToken,
        int depth)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // An excluded path or one at the depth cap reports zeros, which adds nothing to the parent
        // and stops descent there.
        if (depth >= MaxDepth || IsExcluded(path, normalizedExcludes))
            return new DirectoryStats(0, 0, 0, null);

        long totalSize = 0;
        int fileCount = 0;
        int subDirCount = 0;
        DateTime? lastModified = null;

        var files = TryGetFiles(path);
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // If the size read throws, the file is neither sized nor counted; if only the date
                // read throws, size and count are already added but the date is skipped.
                var size = _fileSystem.GetFileSize(file);
                totalSize += size;
                fileCount++;
                var modified = _fileSystem.GetLastWriteTime(file);

                if (lastModified == null || modified > lastModified)
                    lastModified = modified;
            }
            catch
            {
                // Ignorar archivos no accesibles o sin permisos
            }
        }

        var directories = TryGetDirectories(path);
        foreach (var subDir in directories)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Excluded folders and reparse points are skipped before counting, so they add nothing
            // to SubDirCount; this check applies only to subdirectories, not to the starting path.
            if (IsExcluded(subDir, normalizedExcludes) || IsReparsePoint(subDir))
                continue;

            // SubDirCount counts every nested folder, not just direct children: a root holding A,
            // where A holds B, gives 1 for A plus A's own count of 1, so 2.
            subDirCount++;
            var subStats = MeasureDirectory(subDir, normalizedExcludes, cancellationToken, depth + 1);
            totalSize += subStats.SizeBytes;
            fileCount += subStats.FileCount;
            subDirCount += subStats.SubDirCount;

            // Keeps the newest write time across the whole subtree, not just the direct files.
            if (subStats.LastModified != null && (lastModified == null || subStats.LastModified > lastModified))
                lastModified = subStats.LastModified;
        }

        return new DirectoryStats(totalSize, fileCount, subDirCount, lastModified);
    }

    /// <summary>
    /// Recorre recursivamente y agrega información de cada subcarpeta al resultado.
    /// El resultado se filtrará y ordenará en el método padre.
    /// Retorna los stats del directorio actual para uso interno.
    /// </summary>
    private DirectoryStats CollectFolderUsages(
        string path,
        List<DiskFolderUsage> results,
        HashSet<string> normalizedExcludes,
        long minSizeBytes,
        CancellationToken cancellationToken,
        int depth)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Same cut-off as MeasureDirectory, so an excluded or too-deep folder is neither recorded
        // nor counted in its parent.
        if (depth >= MaxDepth || IsExcluded(path, normalizedExcludes))
            return new DirectoryStats(0, 0, 0, null);

        long totalSize = 0;
        int fileCount = 0;
        int subDirCount = 0;
        DateTime? lastModified = null;

        // The totalling below mirrors MeasureDirectory step for step, so the two must be kept in
        // step for folder sizes to agree with the root total.
        var files = TryGetFiles(path);
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var size = _fileSystem.GetFileSize(file);
                totalSize += size;
                fileCount++;
                var modified = _fileSystem.GetLastWriteTime(file);

                if (lastModified == null || modified > lastModified)
                    lastModified = modified;
            }
            catch
            {
                // Ignorar archivos no accesibles o sin permisos
            }
        }

        var directories = TryGetDirectories(path);
        foreach (var subDir in directories)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsExcluded(subDir, normalizedExcludes) || IsReparsePoint(subDir))
                continue;

            subDirCount++;

            // Recursión: agregar el tamaño del subtree al padre
            var subtreeUsage = CollectFolderUsages(subDir, results, normalizedExcludes, minSizeBytes, cancellationToken, depth + 1);
            totalSize += subtreeUsage.SizeBytes;
            fileCount += subtreeUsage.FileCount;
            subDirCount += subtreeUsage.SubDirCount;

            if (subtreeUsage.LastModified != null && (lastModified == null || subtreeUsage.LastModified > lastModified))
                lastModified = subtreeUsage.LastModified;
        }

        var folderUsage = new DiskFolderUsage
        {
            Path = path,
            SizeBytes = totalSize,
            FileCount = fileCount,
            SubDirectoryCount = subDirCount,
            IsDirectory = true,
            LastModified = lastModified
        };

        // Folders under the threshold are still added to their parent's totals; they are only left
        // out of the shared list.
        if (totalSize >= minSizeBytes)
            results.Add(folderUsage);

        return new DirectoryStats(totalSize, fileCount, subDirCount, lastModified);
    }
    /// <summary>
    /// Recolecta archivos recursivamente.
    /// </summary>
    private void CollectFilesRecursive(
        string path,
        List<DiskFolderUsage> fileResults,
        HashSet<string> normalizedExcludes,
        CancellationToken cancellationToken,
        int depth)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (depth >= MaxDepth || IsExcluded(path, normalizedExcludes))
            return;

        var files = TryGetFiles(path);
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var size = _fileSystem.GetFileSize(file);
                // Both reads happen before the entry is added, so a failure in either drops the
                // file entirely.
                var modified = _fileSystem.GetLastWriteTime(file);

                fileResults.Add(new DiskFolderUsage
                {
                    Path = file,
                    SizeBytes = size,
                    FileCount = 1,
                    SubDirectoryCount = 0,
                    IsDirectory = false,
                    LastModified = modified
                });
            }
            catch
            {
                // Ignorar archivos no accesibles o sin permisos
            }
        }

        var directories = TryGetDirectories(path);
        foreach (var subDir in directories)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsExcluded(subDir, normalizedExcludes) || IsReparsePoint(subDir))
                continue;

            // Descent stops at excluded paths and reparse points, and stops at the depth cap on
            // entry.
            CollectFilesRecursive(subDir, fileResults, normalizedExcludes, cancellationToken, depth + 1);
        }
    }

    /// <summary>
    /// Detecta si un directorio es un reparse point/junction/symlink que podría causar bucles.
    /// Previene recursión infinita.
    /// </summary>
    private static bool IsReparsePoint(string path)
    {
        try
        {
            // An error here returns false, so a folder whose attributes cannot be read is still
            // descended into.
            var attributes = File.GetAttributes(path);
            return attributes.HasFlag(FileAttributes.ReparsePoint);
        }
        catch
        {
            return false;
        }
    }

    private IReadOnlyList<string> TryGetDirectories(string path)
    {
        try
        {
            // A null listing or any exception is treated as an empty folder, so unreadable
            // directories add nothing instead of stopping the scan.
            return _fileSystem.GetDirectories(path, "*", false) ?? Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private IReadOnlyList<string> TryGetFiles(string path)
    {
        try
        {
            // A null result or any error is treated as no files, so the walk still goes on into
            // subfolders.
            return _fileSystem.GetFiles(path, "*", false) ?? Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private static HashSet<string> NormalizeExcludePaths(IReadOnlyList<string>? excludePaths)
    {
        // Comparison ignores case, so "C:\Temp" and "c:\temp" are treated as the same exclusion.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (excludePaths == null) return set;

        foreach (var exclude in excludePaths)
        {
            if (!string.IsNullOrWhiteSpace(exclude))
            {
                // Trailing separators are stripped so "C:\Temp\" and "C:\Temp" match the same
                // folder; blank entries are dropped.
                var normalized = exclude.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                set.Add(normalized);
            }
        }

        return set;
    }

    private static bool IsExcluded(string path, HashSet<string> normalizedExcludes)
    {
        if (normalizedExcludes.Count == 0)
            return false;

        // Only an exact match after the same trimming counts; descendants of an excluded folder
        // are skipped only because the walk never enters that folder.
        var normalizedPath = path.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return normalizedExcludes.Contains(normalizedPath);
    }
}
