using System;

namespace JaldeZo.Core.Models;

/// <summary>
/// Installed program as read from the registry Uninstall keys.
/// </summary>
public record InstalledApplication
{
    /// <summary>Exact value of DisplayName.</summary>
    public required string DisplayName { get; init; }

    /// <summary>
    /// Optional registry values stay null when absent instead of being replaced with defaults.
    /// </summary>
    public string? Publisher { get; init; }
    public string? DisplayVersion { get; init; }

    /// <summary>
    /// Optional install directory. May be empty.
    /// </summary>
    public string? InstallLocation { get; init; }

    /// <summary>Raw UninstallString exactly as the registry stores it (unmodified).</summary>
    public string? UninstallString { get; init; }

    /// <summary>Raw QuietUninstallString; null when absent. Never fabricated.</summary>
    public string? QuietUninstallString { get; init; }

    /// <summary>Install date; null when missing or unparseable.</summary>
    public DateTime? InstallDate { get; init; }

    /// <summary>
    /// Estimated size in bytes; null when absent.
    /// </summary>
    public long? EstimatedSizeBytes { get; init; }

    /// <summary>
    /// Required, so every entry records which registry location produced it.
    /// </summary>
    public required AppSource Source { get; init; }

    /// <summary>Full registry subkey path of the entry.</summary>
    public string? RegistryKeyPath { get; init; }

    /// <summary>Whether the entry is marked as a system component.</summary>
    public bool IsSystemComponent { get; init; }

    /// <summary>Volume / root for the install location (e.g. "C:\\").</summary>
    public string? InstalledDrive { get; init; }

    /// <summary>Last time the program was used; null when unknown.</summary>
    public DateTime? LastUsed { get; init; }

    /// <summary>Number of executions; null when unknown.</summary>
    public int? ExecutionCount { get; init; }
}
