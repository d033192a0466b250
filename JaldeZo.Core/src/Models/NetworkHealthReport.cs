namespace JaldeZo.Core.Models;

/// <summary>
/// Represents a complete diagnostics report and status of connectivity and configuration.
/// </summary>
public record NetworkHealthReport
{
    public required IReadOnlyList<NetworkAdapterInfo> Adapters { get; init; }
    public required IReadOnlyList<NetworkDiagnosticResult> DiagnosticResults { get; init; }
    /// <summary>
    /// Required, so a report cannot be built without an overall status.
    /// </summary>
    public required NetworkOverallStatus OverallStatus { get; init; }
    public bool InternetConnectivity { get; init; }
    /// <summary>
    /// Null when no gateway measurement is present; zero is a real measured value.
    /// </summary>
    public double? GatewayLatencyMs { get; init; }
    public double? DnsResolutionMs { get; init; }
}
