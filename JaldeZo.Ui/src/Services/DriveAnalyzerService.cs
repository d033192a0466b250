/*
 * Two immutable records hold drive totals and large-folder details; their size, percentage and
 * text properties are computed from the stored byte counts each time they are read.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime;

namespace JaldeZo.Ui.Services;

/// <summary>Drive space summary for pie chart.</summary>
public record DriveSpaceSummary
{
    public required string DriveLetter { get; init; }
    public required string VolumeLabel { get; init; }
    public long TotalBytes { get; init; }
    public long FreeBytes { get; init; }
    public long UsedBytes => TotalBytes - FreeBytes;
    /// <summary>
    /// A zero total returns 0 instead of dividing by zero; for example, 380 used of 500 gives 76.
    /// </summary>
    public double UsedPercent => TotalBytes > 0 ? (double)UsedBytes / TotalBytes * 100 : 0;

    public string TotalFormatted => CleaningCategoryItem.FormatBytes(TotalBytes);
    public string FreeFormatted => CleaningCategoryItem.FormatBytes(FreeBytes);
    public string UsedFormatted => CleaningCategoryItem.FormatBytes(UsedBytes);
}

/// <summary>Large folder item for the table view.</summary>
public record LargeFolderItem
{
    public required string Path { get; init; }
    public required string Name { get; init; }
    public required string Category { get; init; }
    public long SizeBytes { get; init; }
    public string SizeFormatted => CleaningCategoryItem.FormatBytes(SizeBytes);
    /// <summary>
    /// Unlike the other members this is settable, so it can be filled in after construction; 12.345
    /// shows as "12.3%".
    /// </summary>
    public double PercentOfDrive { get; set; }
    public string PercentFormatted => $"{PercentOfDrive:F1}%";
    public int FileCount { get; init; }
}
