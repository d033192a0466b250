namespace JaldeZo.Core.Models;

/// <summary>
/// Analysis of Windows component store integrity: how many files were scanned,
/// corrupt and repaired, and which ones remain.
/// </summary>
public record CbsParseResult
{
    /// <summary>Total files scanned.</summary>
    public int FilesScanned { get; init; }

    /// <summary>Files successfully repaired.</summary>
    public int FilesRepaired { get; init; }

    /// <summary>Files still corrupt after repair attempt.</summary>
    public int FilesCorrupt { get; init; }

    /// <summary>List of repaired file names/paths.</summary>
    public IReadOnlyList<string> RepairedFiles { get; init; } = Array.Empty<string>();

    /// <summary>List of still-corrupt file names/paths (unrepairable).</summary>
    public IReadOnlyList<string> UnrepairedFiles { get; init; } = Array.Empty<string>();

    /// <summary>Combined list of all affected files for re-scan tracking.</summary>
    public IReadOnlyList<string> AffectedFiles { get; init; } = Array.Empty<string>();

    /// <summary>Overall repair status derived from scan results.</summary>
    public RepairStatus Status { get; init; }

    /// <summary>User-facing summary for the log panel and exports.</summary>
    public required string Summary { get; init; }
}
