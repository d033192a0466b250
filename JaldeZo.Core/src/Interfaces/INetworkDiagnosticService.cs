using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

/// <summary>
/// Network diagnostics and adapter tuning used by the network tab.
/// </summary>
public interface INetworkDiagnosticService
{
    /// <summary>
    /// Lists the adapters and pings the gateway and the internet, then tests DNS.
    /// </summary>
    Task<NetworkHealthReport> RunDiagnosticsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Read-only: reports which adapter and TCP tweaks are applied. A null name picks the active adapter.
    /// </summary>
    Task<NetworkOptimizationReport> GetAdapterTweaksAsync(string? adapterName = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Switches the adapter back to automatic IP and DNS and renews the lease.
    /// </summary>
    Task<NetworkDiagnosticResult> RestoreDefaultDhcpAsync(string? adapterName = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies the gaming tweaks, journaling every original value first.
    /// </summary>
    Task<NetworkDiagnosticResult> ApplyGamingAdapterTweaksAsync(string? adapterName = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Rolls back the journaled network changes.
    /// </summary>
    Task<NetworkDiagnosticResult> RestoreDefaultAdapterTweaksAsync(string? adapterName = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs the stack repair steps; the firewall is reset only when asked.
    /// </summary>
    Task<IReadOnlyList<NetworkDiagnosticResult>> RepairNetworkStackAsync(bool includeFirewallReset, CancellationToken cancellationToken = default);
}
