/*
 * License check inputs: current time, hardware id, optional last-seen time.
 */
namespace JaldeZo.Core.Licensing;

public sealed record LicenseValidationContext(
    DateTimeOffset NowUtc,
    string? MachineHardwareId,
    DateTimeOffset? LastSeenUtc = null);
