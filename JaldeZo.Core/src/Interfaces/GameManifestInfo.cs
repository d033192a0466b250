namespace JaldeZo.Core.Interfaces;

/// <summary>
/// One game found in a launcher's install manifests.
/// </summary>
public sealed record GameManifestInfo
{
    public string AppId { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string InstallPath { get; init; } = string.Empty;

    /// <summary>
    /// Drive root such as "C:".
    /// </summary>
    public string DriveLetter { get; init; } = string.Empty;

    public long SizeOnDiskBytes { get; init; }

    /// <summary>
    /// Launcher name such as "Steam" or "Epic".
    /// </summary>
    public string Launcher { get; init; } = string.Empty;
}
