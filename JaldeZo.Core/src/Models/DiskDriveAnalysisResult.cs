namespace JaldeZo.Core.Models;

/// <summary>
/// Complete result of a TreeSize-style disk analysis for an entire drive.
/// </summary>
public record DiskDriveAnalysisResult
{
    /// <summary>Root path that was analyzed (e.g., "C:\\").</summary>
    public required string RootPath { get; init; }

    /// <summary>Total bytes scanned across all folders.</summary>
    public required long TotalScannedBytes { get; init; }

    /// <summary>Top-level folders sorted by size descending (depth-1 from root).</summary>
    public required IReadOnlyList<DiskFolderUsage> TopFolders { get; init; }

    /// <summary>Largest individual files found.</summary>
    public required IReadOnlyList<DiskFolderUsage> TopFiles { get; init; }

    /// <summary>Time taken for the analysis.</summary>
    public TimeSpan Duration { get; init; }
}
