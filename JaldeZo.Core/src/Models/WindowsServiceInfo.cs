/*
 * An immutable description of one Windows service, with name, status and start type as text, an
 * optional path, account and description, process and memory figures, and a required risk level
 * and category.
 */
namespace JaldeZo.Core.Models;

public record WindowsServiceInfo
{
    public required string ServiceName { get; init; }
    public required string DisplayName { get; init; }
    public required string Status { get; init; }
    public required string StartType { get; init; }
    public string? Description { get; init; }
    public string? BinaryPath { get; init; }
    public string? AccountName { get; init; }
    public int ProcessId { get; init; }
    public long MemoryUsageBytes { get; init; }
    public required ServiceRiskLevel RiskLevel { get; init; }
    public required ServiceCategory Category { get; init; }
    public bool IsEssential { get; init; }
    public string? Recommendation { get; init; }
}
