/*
 * Immutable record for the outcome of one app purge: success, per-kind removal counts, optional
 * error and rollback path, and the uninstall phases completed.
 */
namespace JaldeZo.Core.Models;

/// <summary>
/// Result of a debloat/uninstall operation.
/// </summary>
public record DeepPurgeResult
{
    public required string AppName { get; init; }
    public required bool Success { get; init; }
    public bool RequiresPro { get; init; }
    public int RegistryKeysRemoved { get; init; }
    public int FilesRemoved { get; init; }
    public int DirectoriesRemoved { get; init; }
    public int ScheduledTasksRemoved { get; init; }
    public int ServicesRemoved { get; init; }
    public string? ErrorMessage { get; init; }
    public string? RollbackFilePath { get; init; }
    /// <summary>
    /// Defaults to an empty list, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<UninstallPhase> CompletedPhases { get; init; } = [];
}
