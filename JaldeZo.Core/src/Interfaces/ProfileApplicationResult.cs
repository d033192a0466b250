/*
 * Reports the outcome of applying a profile: which profile ran and whether it succeeded, and how
 * many services, registry keys and scheduled tasks changed. It also records whether power and
 * network tweaks ran, and where any restore point or backup is.
 */
using System.Collections.Generic;
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

/// <summary>
/// Result of applying a JaldeZo profile.
/// Tracks counts of the modifications made.
/// </summary>
public record ProfileApplicationResult
{
    public required ProfileType AppliedProfile { get; init; }
    public required bool Success { get; init; }
    public int ServicesModified { get; init; }
    public int RegistryKeysModified { get; init; }
    public int ScheduledTasksModified { get; init; }
    public bool PowerPlanApplied { get; init; }
    public bool NetworkTweaksApplied { get; init; }
    public string? RestorePointId { get; init; }
    public string? BackupFilePath { get; init; }
    /// <summary>
    /// Not required and initialized to null, so readers get null when a creator omits it.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = null!;
    public string? ErrorMessage { get; init; }
}
