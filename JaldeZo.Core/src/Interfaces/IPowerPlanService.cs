/*
 * Declares the contract for reading and switching power profiles and for reading and setting
 * processor minimum and maximum state caps. It also defines the result record a plan deletion
 * reports. Every call is asynchronous and takes an optional cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;
/// <summary>
/// Pairs the plan's GUID and name with a PowerPlanDeleteStatus outcome and a free-text detail.
/// </summary>
public sealed record PowerPlanDeleteResult(System.Guid Guid, string Name, PowerPlanDeleteStatus Status, string Detail);
/// <summary>
/// Power-plan and processor-state-cap service.
/// </summary>
public interface IPowerPlanService
{
    Task<PowerProfileInfo> GetCurrentProfileAsync(CancellationToken cancellationToken = default);
    Task<bool> ApplyProfileAsync(PowerProfileType profileType, CancellationToken cancellationToken = default);
    Task<bool> SetProcessorStateCapsAsync(int minState, int maxState, CancellationToken cancellationToken = default);
    Task<ProcessorStateCap> GetProcessorStateCapsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PowerProfileInfo>> GetAvailableProfilesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The default body does nothing and completes with false, so implementations that don't
    /// override it report the switch as not done.
    /// </summary>
    Task<bool> SetActiveSchemeAsync(System.Guid schemeGuid, CancellationToken cancellationToken = default)
        => Task.FromResult(false);
}
