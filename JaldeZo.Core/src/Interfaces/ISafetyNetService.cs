/*
 * Contract for restore points, covering create, list and a check that system protection is on. It
 * also covers registry backups saved into a directory and restored from a backup file path.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

public interface ISafetyNetService
{
    /// <summary>
    /// type defaults to RestorePointType.ModifySettings.
    /// </summary>
    Task<RestorePointInfo> CreateRestorePointAsync(string description, RestorePointType type = RestorePointType.ModifySettings, CancellationToken cancellationToken = default);
    Task<RegistryBackupInfo> BackupRegistryKeysAsync(string hivePath, string backupDirectory, CancellationToken cancellationToken = default);
    Task<bool> RestoreRegistryBackupAsync(string backupFilePath, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RestorePointInfo>> ListRestorePointsAsync(CancellationToken cancellationToken = default);
    Task<bool> IsSystemProtectionEnabledAsync(CancellationToken cancellationToken = default);
}
