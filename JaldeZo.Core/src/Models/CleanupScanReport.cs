namespace JaldeZo.Core.Models;

/// <summary>
/// Aggregate report from scanning temporary files across all categories.
/// </summary>
public record CleanupScanReport
{
    /// <summary>Gets the collection of discovered cleanup targets.</summary>
    public required IReadOnlyList<CleanupTargetItem> Items { get; init; }

    /// <summary>Gets the total size in bytes across all scanned items.</summary>
    public required long TotalBytes { get; init; }

    /// <summary>Gets the timestamp when this scan was performed.</summary>
    public DateTime ScannedAt { get; init; } = DateTime.UtcNow;

    /// <summary>Gets the total number of items found.</summary>
    public int TotalItems => Items.Count;

    /// <summary>Gets summaries per category.</summary>
    public IReadOnlyList<CleanupCategorySummary> CategorySummaries { get; init; } = [];

    /// <summary>Gets any errors encountered during scanning.</summary>
    public IReadOnlyList<string> Errors { get; init; } = [];

    /// <summary>
    /// Gets the total bytes for a specific category.
    /// </summary>
    public long GetBytesForCategory(CleanupCategory category) =>
        Items.Where(i => (i.Category & category) != 0).Sum(i => i.SizeBytes);
}
