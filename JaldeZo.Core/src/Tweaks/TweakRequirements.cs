/*
 * Preconditions a tweak declares: privileges, reboot, edition, minimum Windows 10 and 11 builds,
 * and hardware conditions.
 */
namespace JaldeZo.Core.Tweaks;

public sealed record TweakRequirements
{
    /// <summary>
    /// Admin rights are required unless a definition opts out.
    /// </summary>
    public bool RequiresAdmin { get; init; } = true;

    public bool RequiresReboot { get; init; }

    public bool RequiresProEdition { get; init; }

    public int? MinWindows10Build { get; init; }

    public int? MinWindows11Build { get; init; }

    public HardwareConditions HardwareConditions { get; init; } = HardwareConditions.None;
}
