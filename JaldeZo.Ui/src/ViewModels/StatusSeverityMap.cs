using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Ui.ViewModels;

/// <summary>
/// Converts status enums into the <see cref="StatusSeverity"/> a view maps to a cue, keeping cue
/// assignment out of views and view models. Each severity-bearing enum maps to one severity through a
/// switch; values without a mapping render <see cref="StatusSeverity.Neutral"/>.
/// </summary>
public static class StatusSeverityMap
{
    /// <summary>Severity for a process threat level.</summary>
    public static StatusSeverity From(ProcessThreatLevel level) => level switch
    {
        ProcessThreatLevel.Legitimate => StatusSeverity.Ok,
        ProcessThreatLevel.Unknown => StatusSeverity.Ok,
        ProcessThreatLevel.Suspicious => StatusSeverity.Caution,
        ProcessThreatLevel.Dangerous => StatusSeverity.Danger,
        ProcessThreatLevel.Bloatware => StatusSeverity.Danger,
        _ => StatusSeverity.Neutral,
    };

    /// <summary>Severity for a drive health status.</summary>
    public static StatusSeverity From(DriveHealthStatus status) => status switch
    {
        DriveHealthStatus.Healthy => StatusSeverity.Ok,
        DriveHealthStatus.Warning => StatusSeverity.Caution,
        DriveHealthStatus.Critical => StatusSeverity.Danger,
        DriveHealthStatus.Failing => StatusSeverity.Danger,
        _ => StatusSeverity.Neutral,
    };

    /// <summary>Severity for a privacy preview item's execution status.</summary>
    public static StatusSeverity From(DebloatItemStatus status) => status switch
    {
        DebloatItemStatus.RequiresAdmin => StatusSeverity.Caution,
        DebloatItemStatus.Success => StatusSeverity.Ok,
        _ => StatusSeverity.Neutral,
    };

    /// <summary>
    /// Severity for an arbitrary bound value: a <see cref="StatusSeverity"/> is used directly and the
    /// known status enums are mapped.
    /// </summary>
    public static StatusSeverity FromValue(object? value) => value switch
    {
        StatusSeverity severity => severity,
        ProcessThreatLevel level => From(level),
        DriveHealthStatus health => From(health),
        DebloatItemStatus debloat => From(debloat),
        _ => StatusSeverity.Neutral,
    };
}
