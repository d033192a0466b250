namespace JaldeZo.Core.Models;

/// <summary>
/// Represents the individual status and recommendations from a single network diagnostic test.
/// </summary>
public record NetworkDiagnosticResult
{
    public required string TestName { get; init; }
    public required bool Passed { get; init; }
    public required string Details { get; init; }
    public double? LatencyMs { get; init; }
    public double? PacketLossPercent { get; init; }
    public string? Recommendation { get; init; }
    /// <summary>
    /// Set when the record is created, in UTC, unless an initializer supplies a value; convert
    /// before showing local time.
    /// </summary>
    public DateTime TestedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Derived from Passed on every read, so it can never disagree with the flag.
    /// </summary>
    public string ResultFormatted => Passed ? "Correcto (Superado)" : "Error (Fallido)";
}
