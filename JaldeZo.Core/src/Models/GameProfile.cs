namespace JaldeZo.Core.Models;

/// <summary>
/// Represents a known game with its launcher type, config file location,
/// and relative path to the game's configuration file.
/// </summary>
public record GameProfile
{
    /// <summary>
    /// Unique game identifier (e.g., "valorant", "cs2").
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Human-readable game name (e.g., "VALORANT", "Counter-Strike 2").
    /// </summary>
    public required string DisplayName { get; init; }

    /// <summary>
    /// Which launcher ecosystem the game belongs to.
    /// </summary>
    public required LauncherType LauncherType { get; init; }

    /// <summary>
    /// Which standard folder contains the game's config.
    /// </summary>
    public required ConfigPathType ConfigPathType { get; init; }

    /// <summary>
    /// Relative path from the LocalAppData or Documents root to the config file
    /// (e.g., "VALORANT\\Saved" or "Counter-Strike 2\\game\\csgo\\cfg").
    /// </summary>
    public required string RelativeConfigPath { get; init; }
}
