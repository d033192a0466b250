/*
 * Declares activation and deactivation of a boost mode, where deactivation is keyed by a snapshot
 * id, and exposes whether the mode is active and its current snapshot.
 */
using System.Threading;
using System.Threading.Tasks;
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

public interface ISuperBoostGamerOrchestrator
{
    Task<SuperBoostGamerResult> ActivateSuperBoostAsync(SuperBoostGamerOptions options, CancellationToken ct = default);
    Task<bool> DeactivateSuperBoostAsync(string snapshotId, CancellationToken ct = default);
    bool IsSuperBoostActive { get; }
    SuperBoostGamerSnapshot? CurrentSnapshot { get; }
    /// <summary>
    /// These defaults return null or false, so implementations without recovery or preview report
    /// none; PreviewProfileAsync's default completes with null.
    /// </summary>
    SuperBoostOriginalState? OriginalState => null;
    SuperBoostRollbackReport? LastRollbackReport => null;
    Task<bool> RecoverPendingAsync(CancellationToken ct = default) => Task.FromResult(false);
    bool IsRestoredFromPreviousSession => false;
    string? RecoveryWarning => null;
    Task<GameProfilePreview> PreviewProfileAsync(CancellationToken ct = default) => Task.FromResult<GameProfilePreview>(null!);
}
