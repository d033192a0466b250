/*
 * Audits services and manages optimization profiles: fetch one by type or all at once, apply one
 * for a ProfileApplicationResult, and revert through RevertLastProfileAsync, which returns a bool.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

public interface ISystemOptimizerService
{
    Task<IReadOnlyList<WindowsServiceInfo>> AuditServicesAsync(CancellationToken cancellationToken = default);
    OptimizationProfile GetProfile(ProfileType profileType);
    IReadOnlyList<OptimizationProfile> GetAllProfiles();
    Task<ProfileApplicationResult> ApplyProfileAsync(OptimizationProfile profile, CancellationToken cancellationToken = default);
    Task<bool> RevertLastProfileAsync(CancellationToken cancellationToken = default);
}
