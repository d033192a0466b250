namespace JaldeZo.Core.Models;

/// <summary>
/// A detected game installation on the system.
/// </summary>
public record DetectedGame
{
    /// <summary>The matched game profile.</summary>
    public required GameProfile GameProfile { get; init; }

    /// <summary>Actual installation directory on disk.</summary>
    public string? InstallDirectory { get; init; }

    /// <summary>Path to the configuration file found on disk.</summary>
    public required string ConfigFilePath { get; init; }

    /// <summary>Whether this game is currently detected as installed.</summary>
    public bool IsInstalled { get; init; }

    /// <summary>Whether optimizations have been applied.</summary>
    public bool IsOptimized { get; init; }
}
