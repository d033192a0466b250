/*
 * Record of leftovers found for a searched app name: required read-only string lists of registry
 * keys, files, directories, scheduled tasks and services, plus a total size in bytes that defaults
 * to zero.
 */
using System.Collections.Generic;

namespace JaldeZo.Core.Interfaces;

public record ResidualScanResult
{
    public required string SearchedAppName { get; init; }

    public required IReadOnlyList<string> OrphanedRegistryKeys { get; init; }

    public required IReadOnlyList<string> OrphanedFiles { get; init; }

    public required IReadOnlyList<string> OrphanedDirectories { get; init; }

    public required IReadOnlyList<string> OrphanedScheduledTasks { get; init; }

    public required IReadOnlyList<string> OrphanedServices { get; init; }

    public long TotalOrphanedSizeBytes { get; init; }
}
