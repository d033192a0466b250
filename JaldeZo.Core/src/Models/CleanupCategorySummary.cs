namespace JaldeZo.Core.Models;

/// <summary>
/// Aggregated summary of cleanup candidates grouped by category.
/// 
/// NOTE: For actual forensic data about file counts, use CbsParseResult instead.
/// This model reports AGGREGATES — it does NOT answer "what files were corrupt?"
/// </summary>
public record CleanupCategorySummary(
    CleanupCategory Category,
    long TotalBytes,
    int ItemCount);
