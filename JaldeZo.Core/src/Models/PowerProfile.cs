/*
 * Two immutable records carry power plan data: PowerPlanSettings holds optional processor-state
 * limits and tweak flags, while PowerProfileInfo describes a profile whose scheme fields are
 * required.
 */
namespace JaldeZo.Core.Models;

public record PowerPlanSettings(
    string PlanName,
    string PlanGuid,
    int? MinProcessorState,
    int? MaxProcessorState,
    bool DisableCoreParking,
    bool DisableUSBSelectiveSuspend,
    double? TimerResolutionMs
);

public record PowerProfileInfo
{
    /// <summary>
    /// Required members must be set in every object initializer, and IsDetected is true unless set
    /// otherwise.
    /// </summary>
    public required PowerProfileType ProfileType { get; init; }
    public required string Name { get; init; }
    public required string SchemeGuid { get; init; }
    public required int MinProcessorState { get; init; }
    public required int MaxProcessorState { get; init; }
    public double? TimerResolutionMs { get; init; }
    public bool IsActive { get; init; }
    public bool IsDetected { get; init; } = true;
    public string Description { get; init; } = string.Empty;
}
