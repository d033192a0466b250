namespace JaldeZo.Core.Models;

/// <summary>
/// Represents disk usage information for a single folder or file, TreeSize-style.
/// </summary>
public record DiskFolderUsage
{
    /// <summary>Full path of the folder or file.</summary>
    public required string Path { get; init; }

    /// <summary>Total recursive size in bytes (sum of all files + subdirectories).</summary>
    public required long SizeBytes { get; init; }

    /// <summary>Number of files directly within this folder.</summary>
    public int FileCount { get; init; }

    /// <summary>Number of subdirectories directly within this folder.</summary>
    public int SubDirectoryCount { get; init; }

    /// <summary>Whether this item is a directory (true) or a file (false).</summary>
    public bool IsDirectory { get; init; } = true;

    /// <summary>Last modified time of the item.</summary>
    public DateTime? LastModified { get; init; }

    /// <summary>Percentage of parent folder this item occupies (0–100).</summary>
    public double? PercentageOfParent { get; init; }
}
