using JaldeZo.Core.Models;

namespace JaldeZo.Services.Storage;

/// <summary>
/// Pure evaluation functions for SMART drive health.
/// No I/O, no hardware dependencies, no LibreHardwareMonitorLib references.
/// Intended to be tested independently as a pure function library.
/// </summary>
public static class DriveHealthCalculator
{
    // ATA SMART attributes of disk health
    public const byte ReallocatedSectorsId = 5;
    public const byte SpinRetryCountId = 10;
    public const byte EndToEndErrorId = 184;
    public const byte ReportedUncorrectableId = 187;
    public const byte CommandTimeoutId = 188;
    public const byte CurrentPendingSectorId = 197;
    public const byte OfflineUncorrectableId = 198;
    public const byte WearLevelingCountId = 177;
    public const byte MediaWearoutIndicatorId = 233;

    /// <summary>
    /// Evaluates health status for SATA/ATA drives using SMART attributes and pass/fail result.
    /// </summary>
    public static DriveHealthStatus EvaluateAtaHealth(bool? smartPassed, IReadOnlyList<SmartAttribute> attributes)
    {
        if (smartPassed == false)
            return DriveHealthStatus.Degraded;

        var attrHealth = EvaluateAtaAttributes(attributes);
        // Clean attributes without a pass/fail result do not prove health, so the status is
        // unknown; attribute findings that are worse are still reported.
        if (smartPassed == null && attrHealth == DriveHealthStatus.Healthy)
            return DriveHealthStatus.Unknown;

        return attrHealth;
    }

    private static DriveHealthStatus EvaluateAtaAttributes(IReadOnlyList<SmartAttribute> attributes)
    {
        if (attributes == null || attributes.Count == 0)
            return DriveHealthStatus.Unknown;

        // Any attribute whose normalized value has reached its nonzero threshold makes the drive
        // critical; a threshold of 0 means no threshold and is skipped.
        if (attributes.Any(a => a.Threshold > 0 && a.CurrentValue <= a.Threshold))
            return DriveHealthStatus.Critical;

        long realloc = GetRawValue(attributes, ReallocatedSectorsId);
        long pending = GetRawValue(attributes, CurrentPendingSectorId);
        long offline = GetRawValue(attributes, OfflineUncorrectableId);
        long uncorrect = GetRawValue(attributes, ReportedUncorrectableId);
        long spinRetry = GetRawValue(attributes, SpinRetryCountId);

        // Raw counts over these limits are degraded; for example 101 reallocated sectors is
        // degraded, while 1 to 100 gives a warning.
        if (realloc > 100 || pending > 50 || offline > 50 || uncorrect > 50)
            return DriveHealthStatus.Degraded;

        // Healthy needs all five raw counts at zero; spin retries alone can lower the status only
        // to a warning.
        if (realloc <= 0 && pending <= 0 && offline <= 0 && uncorrect <= 0 && spinRetry <= 0)
            return DriveHealthStatus.Healthy;

        return DriveHealthStatus.Warning;
    }

    /// <summary>
    /// Evaluates health status for NVMe drives using SMART pass/fail and NVMe-specific fields.
    /// </summary>
    public static DriveHealthStatus EvaluateNvmeHealth(
        bool? smartPassed,
        int criticalWarning,
        int availableSpare,
        int availableSpareThreshold,
        int percentageUsed,
        long mediaErrors)
    {
        const int csBit0SpareBelowThreshold = 1;
        bool spareBelowThreshold = (criticalWarning & csBit0SpareBelowThreshold) != 0;

        // Critical requires no spare capacity left together with a failed self-test or the
        // spare-below-threshold warning bit.
        if ((smartPassed == false || spareBelowThreshold) && availableSpare == 0)
            return DriveHealthStatus.Critical;

        if (smartPassed == false)
            return DriveHealthStatus.Degraded;

        // Bit 0x04 of the critical warning is tested directly; with a threshold of 10, a spare of
        // 10 or below is degraded and a spare of 20 or below is a warning.
        if (mediaErrors > 10 || ((criticalWarning & 0x04) != 0) || percentageUsed >= 100 || availableSpare <= availableSpareThreshold)
            return DriveHealthStatus.Degraded;

        if (mediaErrors > 0 || percentageUsed >= 70 || availableSpare <= availableSpareThreshold * 2)
            return DriveHealthStatus.Warning;

        // With no pass/fail result, a drive that has cleared every check above is reported as
        // unknown rather than healthy.
        if (smartPassed == true)
            return DriveHealthStatus.Healthy;

        return DriveHealthStatus.Unknown;
    }

    /// <summary>
    /// Extracts raw value for a specific SMART attribute by ID. Returns 0 if not found.
    /// </summary>
    public static long GetRawValue(IReadOnlyList<SmartAttribute> attributes, byte id)
    {
        // A missing attribute counts as 0, so its absence reads as no errors.
        return attributes.FirstOrDefault(a => a.Id == id)?.RawValue ?? 0L;
    }
}

/// <summary>
/// Result of parsing ATA SMART data from a drive.
/// </summary>
internal sealed record AtaParseResult(
    IReadOnlyList<SmartAttribute> Attributes,
    int? PowerOnHours,
    long? BytesWritten);
