namespace JaldeZo.Core.Models;

/// <summary>
/// Stable, machine-readable failure reason for license verification.
/// </summary>
public enum LicenseFailure
{
    /// <summary>
    /// None is 0, so a default value means no failure.
    /// </summary>
    None = 0,
    Empty = 1,
    UnsupportedFormat = 2,
    Malformed = 3,
    PayloadTooLarge = 4,
    InvalidSignature = 5,
    UnsupportedVersion = 6,
    WrongMachine = 7,
    HardwareIdUnavailable = 8,
    Expired = 9,
    IssuedInFuture = 10,
    /// <summary>
    /// Append new reasons with new numbers; the values are machine-readable and must not shift.
    /// </summary>
    ClockTampered = 11,
    ClockRolledBack = ClockTampered,
    LicenseRevoked = 12,
}
