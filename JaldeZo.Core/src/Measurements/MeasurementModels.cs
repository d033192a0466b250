namespace JaldeZo.Core.Measurements;

/// <summary>
/// Confidence tier assigned to a measurement status so the UI can express uncertainty honestly
/// instead of a flat OK/Suspect boolean.
/// </summary>
public enum MeasurementConfidence
{
    /// <summary>Enough samples collected for a stable result.</summary>
    High = 0,

    /// <summary>Limited samples or estimate-grade data.</summary>
    Medium = 1,

    /// <summary>Insufficient samples — the result may not be representative yet.</summary>
    Low = 2,
}

/// <summary>
/// Status of a measurement.
/// </summary>
public enum MeasurementStatus
{
    /// <summary>
    /// Ok is 0, so an unset status reads as Ok; set it explicitly when nothing was measured.
    /// </summary>
    Ok = 0,
    NotAvailable = 1,
    Stale = 2,
    Suspect = 3,
    Unavailable = NotAvailable,
    Suspicious = Suspect,
}
