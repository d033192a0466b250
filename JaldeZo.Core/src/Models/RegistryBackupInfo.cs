namespace JaldeZo.Core.Models;

/// <summary>
/// Metadata about a registry backup (.reg).
/// </summary>
public record RegistryBackupInfo
{
    /// <summary>Gets or initializes the full path to the .reg file on disk.</summary>
    public required string BackupFilePath { get; init; }

    /// <summary>Gets or initializes the registry path that was backed up.</summary>
    public required string HivePath { get; init; }

    /// <summary>Gets or initializes the total number of registry keys backed up.</summary>
    public required int KeysBackedUp { get; init; }

    /// <summary>Gets or initializes the size of the .reg file in bytes.</summary>
    public required long FileSizeBytes { get; init; }

    /// <summary>Gets or initializes the UTC timestamp for backup creation.</summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
}
