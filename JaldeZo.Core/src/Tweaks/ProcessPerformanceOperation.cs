/*
 * A tweak step that gives an executable optional CPU and IO priorities, each nullable.
 */
namespace JaldeZo.Core.Tweaks;

public sealed record ProcessPerformanceOperation(
    string ExecutableName,
    int? CpuPriorityClass,
    int? IoPriority) : TweakOperation;
