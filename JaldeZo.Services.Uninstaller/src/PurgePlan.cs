/*
 * Lists the registry keys, directories, files, scheduled tasks and services found for one
 * application, with their total size in bytes and any scan errors.
 */
using System.Collections.Generic;
namespace JaldeZo.Services.Uninstaller;

public sealed record PurgePlan
{
    public required string AppName { get; init; }
    /// <summary>
    /// Each list starts as an empty array, so a plan built without it still reports a count of
    /// zero.
    /// </summary>
    public IReadOnlyList<string> RegistryKeys { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<string> Directories { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<string> Files { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<string> ScheduledTasks { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<string> Services { get; init; } = System.Array.Empty<string>();
    public long TotalSizeBytes { get; init; }
    /// <summary>
    /// Derived from ScanErrors, so one recorded error makes the scan count as incomplete.
    /// </summary>
    public bool IsScanComplete => ScanErrors.Count == 0;
    public IReadOnlyList<string> ScanErrors { get; init; } = System.Array.Empty<string>();
}
