/*
 * Records one DNS lookup's outcome and duration in milliseconds; addresses default to an empty
 * array.
 */
using System.Diagnostics.CodeAnalysis;

namespace JaldeZo.Core.Interfaces;

public record DnsResolutionResult
{
    public required bool Success { get; init; }
    public string[] ResolvedAddresses { get; init; } = [];
    public required double ResolutionTimeMs { get; init; }
    public string? ErrorMessage { get; init; }
}
