namespace JaldeZo.Core.Interfaces;

/// <summary>
/// Domain-level result of a single ICMP ping (wraps <see cref="System.Net.NetworkInformation.PingReply"/>).
/// </summary>
public record PingReplyResult
{
    public required bool Success { get; init; }

    /// <summary>Round-trip time in milliseconds, or <c>null</c> when the ping timed out.</summary>
    public long? RoundtripTimeMs { get; init; }

    /// <summary>
    /// Status is carried as a string rather than the IPStatus enum, keeping the record free of
    /// System.Net types.
    /// </summary>
    public required string Status { get; init; }
}
