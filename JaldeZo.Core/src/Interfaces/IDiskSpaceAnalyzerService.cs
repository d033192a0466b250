/*
 * Contract for measuring disk usage under a path. It can rank top folders or top files, total one
 * folder, or analyze a whole drive, and every call accepts an optional, nullable list of paths to
 * exclude.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

public interface IDiskSpaceAnalyzerService
{
    /// <summary>
    /// Defaults are topCount 20 and minSizeBytes 0.
    /// </summary>
    Task<IReadOnlyList<DiskFolderUsage>> GetTopFoldersAsync(
        string rootPath,
        int topCount = 20,
        long minSizeBytes = 0,
        IReadOnlyList<string>? excludePaths = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DiskFolderUsage>> GetTopFilesAsync(
        string rootPath,
        int topCount = 20,
        IReadOnlyList<string>? excludePaths = null,
        CancellationToken cancellationToken = default);

    Task<DiskFolderUsage> CalculateFolderUsageAsync(
        string folderPath,
        IReadOnlyList<string>? excludePaths = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same ranking parameters as GetTopFoldersAsync, with the same defaults.
    /// </summary>
    Task<DiskDriveAnalysisResult> AnalyzeDriveAsync(
        string drivePath,
        int topCount = 20,
        long minSizeBytes = 0,
        IReadOnlyList<string>? excludePaths = null,
        CancellationToken cancellationToken = default);
}
