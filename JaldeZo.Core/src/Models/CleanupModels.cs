namespace JaldeZo.Core.Models;

/// <summary>
/// Options for scanning and cleaning temporary files.
/// </summary>
public record CleanupScanOptions
{
    /// <summary>
    /// Gets which categories to scan. Defaults to <see cref="CleanupCategory.All"/>.
    /// </summary>
    public CleanupCategory Categories { get; init; } = CleanupCategory.All;

    /// <summary>
    /// Gets the number of days to keep items in the Downloads folder.
    /// Files older than this will be considered for cleanup. Defaults to 30 days.
    /// </summary>
    public int DownloadsOlderThanDays { get; init; } = 30;

    /// <summary>
    /// Gets path overrides for testing purposes. Null uses default system paths.
    /// </summary>
    public CleanupPathOverrides? PathOverrides { get; init; }
}

/// <summary>
/// Provides overrideable paths for cleanup operations, primarily for testing.
/// </summary>
public record CleanupPathOverrides
{
    /// <summary>Gets the user temp directory path override.</summary>
    public string? UserTempPath { get; init; }

    /// <summary>Gets the system temp directory path override.</summary>
    public string? SystemTempPath { get; init; }

    /// <summary>Gets the Windows Update cache path override.</summary>
    public string? WindowsUpdateDownloadPath { get; init; }

    /// <summary>Gets the WER queue path override.</summary>
    public string? WerPath { get; init; }

    /// <summary>Gets the crash dumps path override.</summary>
    public string? CrashDumpsPath { get; init; }

    /// <summary>Gets the thumbnail cache path override.</summary>
    public string? ThumbnailCachePath { get; init; }

    /// <summary>Gets the downloads path override.</summary>
    public string? DownloadsPath { get; init; }

    /// <summary>Gets the Windows log directory path override (e.g. %SystemRoot%\Logs).</summary>
    public string? WindowsLogsPath { get; init; }
}
