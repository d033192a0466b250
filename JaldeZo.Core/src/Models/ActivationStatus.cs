namespace JaldeZo.Core.Models;

/// <summary>
/// Activation status of a Windows or Office license.
/// </summary>
public enum ActivationStatus
{
    /// <summary>
    /// Unknown sits last at 4 rather than 0, so a default-initialized value reads as Activated.
    /// </summary>
    Activated = 0,
    Licensed = Activated,
    Unlicensed = NotActivated,
    OutOfGraceTimeReunningGrace = GracePeriod,
    OutOfToleranceTimeInGrace = Blocked,
    NotActivated = 1,
    GracePeriod = 2,
    Blocked = 3,
    Unknown = 4
}
