/*
 * Contract for system repair and recovery: SFC, DISM scan and restore, component cleanup, chkdsk,
 * license extraction and user-data backups, each returning a typed result.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

public interface IRecoveryService
{
    Task<RepairOperationResult> RunSystemFileCheckerAsync(CancellationToken cancellationToken = default);
    Task<RepairOperationResult> RunDismScanHealthAsync(CancellationToken cancellationToken = default);
    Task<RepairOperationResult> RunDismRestoreHealthAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// resetBase defaults to false; unlike IRecoveryConfirmedOperations, there is no
    /// confirmResetBase flag.
    /// </summary>
    Task<ComponentCleanupResult> CleanupComponentStoreAsync(
        bool resetBase = false,
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LicenseInfo>> ExtractLicensesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// fixErrors defaults to false, with no confirmFix parameter.
    /// </summary>
    Task<RepairOperationResult> RunCheckDiskAsync(
        string volume,
        bool fixErrors = false,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes no acknowledgeSensitiveData flag, unlike the confirmed variant.
    /// </summary>
    Task<UserDataBackupResult> BackupBrowserProfilesAsync(
        string targetDirectory,
        CancellationToken cancellationToken = default);
    Task<UserDataBackupResult> BackupGameSavesAsync(
        string targetDirectory,
        CancellationToken cancellationToken = default);
}
