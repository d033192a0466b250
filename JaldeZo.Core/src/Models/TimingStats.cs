namespace JaldeZo.Core.Models;

/// <summary>
/// Readonly struct, so copies are cheap and values compare by field; all times are microseconds.
/// </summary>
public readonly record struct TimingStats(
    long Count,
    double MeanUs,
    double MaxUs,
    double P99Us
)
{
    /// <summary>No samples: every field is zero.</summary>
    public static TimingStats Empty => default;
}
