/*
 * Contract for per-game GPU profiles: apply and restore take a game id and return
 * GpuOptimizationResult, and HasGpuBackupAsync answers with a bool for that id.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

public interface IGpuProfileService
{
    Task<GpuHardwareInfo> DetectGpuInfoAsync(CancellationToken cancellationToken = default);
    Task<GpuOptimizationResult> ApplyCompetitiveGpuProfileAsync(string gameId, CancellationToken cancellationToken = default);
    Task<GpuOptimizationResult> RestoreOriginalGpuProfileAsync(string gameId, CancellationToken cancellationToken = default);
    Task<bool> HasGpuBackupAsync(string gameId, CancellationToken cancellationToken = default);
}
