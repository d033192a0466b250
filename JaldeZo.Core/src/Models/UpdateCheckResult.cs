namespace JaldeZo.Core.Models;

/// <summary>
/// Result of asking the update server for the latest version. With HasError set, only
/// ErrorMessage and CurrentVersion are meaningful.
/// </summary>
public sealed record UpdateCheckResult
{
    public bool HasError { get; init; }
    public string? ErrorMessage { get; init; }
    public bool IsUpdateAvailable { get; init; }

    /// <summary>Version shown after a "v", e.g. "1.4.0".</summary>
    public string CurrentVersion { get; init; } = string.Empty;
    public string LatestVersion { get; init; } = string.Empty;
    public string DownloadUrl { get; init; } = string.Empty;
    public string Changelog { get; init; } = string.Empty;

    /// <summary>Zero or less when the size is not known.</summary>
    public long FileSizeBytes { get; init; }
}
