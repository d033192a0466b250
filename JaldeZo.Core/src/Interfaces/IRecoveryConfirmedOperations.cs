using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

/// <summary>
/// Repair and recovery operations that require an explicit confirmation or acknowledgement
/// from the caller. Kept separate from <see cref="IRecoveryService"/>.
/// </summary>
public interface IRecoveryConfirmedOperations
{
    /// <summary>
    /// Runs <c>DISM /Cleanup-Image /StartComponentCleanup [/ResetBase]</c>. <c>resetBase=true</c> also
    /// makes all installed updates permanent and non-uninstallable, and requires <c>confirmResetBase=true</c>.
    /// </summary>
    Task<ComponentCleanupResult> CleanupComponentStoreAsync(
        bool resetBase,
        bool confirmResetBase,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs <c>chkdsk &lt;volume&gt; /scan[/f]</c>. A repair pass (<c>fixErrors=true</c>) writes to disk and
    /// requires <c>confirmFix=true</c>.
    /// </summary>
    Task<RepairOperationResult> RunCheckDiskAsync(
        string volume,
        bool fixErrors,
        bool confirmFix,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Copies browser profile directories into the target directory. Browser profiles hold sessions,
    /// cookies and credential stores, so <c>acknowledgeSensitiveData=true</c> is required.
    /// </summary>
    Task<UserDataBackupResult> BackupBrowserProfilesAsync(
        string targetDirectory,
        bool acknowledgeSensitiveData,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Copies game save roots into the target directory. Game saves may contain account-linked data,
    /// so <c>acknowledgeSensitiveData=true</c> is required.
    /// </summary>
    Task<UserDataBackupResult> BackupGameSavesAsync(
        string targetDirectory,
        bool acknowledgeSensitiveData,
        CancellationToken cancellationToken = default);
}
