/*
 * Collects the counts, failure messages and phases of a purge run. RemovedAnything is true as soon
 * as any one of the five counters is above zero.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Uninstaller;

public sealed record PurgeOutcome
{
    public int RegistryKeysRemoved { get; init; }

    public int DirectoriesRemoved { get; init; }

    public int FilesRemoved { get; init; }

    public int ScheduledTasksRemoved { get; init; }

    public int ServicesRemoved { get; init; }

    /// <summary>
    /// Defaults to an empty list rather than null, so callers can enumerate it without a check.
    /// </summary>
    public IReadOnlyList<string> Failures { get; init; } = Array.Empty<string>();

    public IReadOnlyList<UninstallPhase> Phases { get; init; } = Array.Empty<UninstallPhase>();

    public string? ManifestPath { get; init; }

    public bool Aborted { get; init; }

    public bool RemovedAnything => RegistryKeysRemoved + DirectoriesRemoved + FilesRemoved + ScheduledTasksRemoved + ServicesRemoved > 0;
}
