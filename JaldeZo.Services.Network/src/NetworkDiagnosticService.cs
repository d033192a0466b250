/*
 * Lists classified network adapters, runs a connectivity health check, and forwards ping, DNS,
 * stack-repair and adapter-tweak requests to helper objects built once in the constructor. A
 * health check pings the default gateway of the first adapter that is up and has a gateway. It
 * then pings a fixed public address and resolves a fixed hostname, and derives the overall status
 * from those last two results. Repair and tweak calls pass straight through with no extra logic.
 */
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Network;

public sealed class NetworkDiagnosticService : INetworkDiagnosticService
{
    private readonly INetworkAdapterProvider _adapterProvider;
    private readonly PingTester _pingTester;
    private readonly DnsResolver _dnsResolver;
    private readonly NetworkStackRepair _stackRepair;
    private readonly NetworkAdapterTweaker _tweaker;

    /// <summary>
    /// This overload builds the service with no registry accessor or rollback journal, and both are
    /// passed to the tweaker as null.
    /// </summary>
    public NetworkDiagnosticService(
        INetworkAdapterProvider adapterProvider,
        IPingProvider pingProvider,
        IDnsResolverProvider dnsProvider,
        IProcessRunner processRunner)
        : this(adapterProvider, pingProvider, dnsProvider, processRunner, registryAccessor: null, rollbackJournal: null)
    {
    }

    public NetworkDiagnosticService(
        INetworkAdapterProvider adapterProvider,
        IPingProvider pingProvider,
        IDnsResolverProvider dnsProvider,
        IProcessRunner processRunner,
        IRegistryAccessor? registryAccessor,
        IRollbackJournal? rollbackJournal)
    {
        // Each required dependency is checked before use. processRunner is validated on the
        // stack-repair line, so the tweaker never receives a null runner.
        _adapterProvider = adapterProvider ?? throw new ArgumentNullException(nameof(adapterProvider));
        _pingTester = new PingTester(pingProvider ?? throw new ArgumentNullException(nameof(pingProvider)));
        _dnsResolver = new DnsResolver(dnsProvider ?? throw new ArgumentNullException(nameof(dnsProvider)));
        _stackRepair = new NetworkStackRepair(processRunner ?? throw new ArgumentNullException(nameof(processRunner)));
        _tweaker = new NetworkAdapterTweaker(processRunner, registryAccessor, rollbackJournal);
    }

    public async Task<IReadOnlyList<NetworkAdapterInfo>> GetAdaptersAsync(CancellationToken cancellationToken = default)
    {
        var raw = await _adapterProvider.GetAllAdaptersAsync(cancellationToken);
        // Every raw adapter goes through the classifier, and the provider's order is kept.
        return raw.Select(NetworkAdapterClassifier.Classify).ToList();
    }

    public async Task<NetworkHealthReport> RunDiagnosticsAsync(CancellationToken cancellationToken = default)
    {
        var adapters = await GetAdaptersAsync(cancellationToken);
        var results = new List<NetworkDiagnosticResult>();

        // Only the first adapter that is up and has a gateway is used for the latency probe; any
        // others are ignored.
        var preferredAdapter = adapters.FirstOrDefault(a =>
            a.Status == AdapterStatus.Up && !string.IsNullOrEmpty(a.DefaultGateway));

        var gatewayHost = preferredAdapter?.DefaultGateway;
        double? gatewayLatency = null;

        // With no gateway, the gateway ping is skipped and GatewayLatencyMs stays null.
        if (!string.IsNullOrEmpty(gatewayHost))
        {
            var gatewayResult = await _pingTester.TestHostAsync(gatewayHost, 4, cancellationToken);
            results.Add(gatewayResult);
            gatewayLatency = gatewayResult.LatencyMs;
        }

        // The public-address probe and the DNS test run whether or not a gateway was found.
        var internetResult = await _pingTester.TestHostAsync("1.1.1.1", 4, cancellationToken);
        results.Add(internetResult);

        var dnsResult = await _dnsResolver.TestDnsAsync("google.com", cancellationToken);
        results.Add(dnsResult);

        // A missing loss figure counts as 100 percent, which fails. For example, a passed ping
        // with 25 percent loss counts as connected, while 50 percent does not.
        var hasConnectivity = internetResult.Passed && (internetResult.PacketLossPercent ?? 100) < 50;
        // Healthy needs both connectivity and a passed DNS test. Connectivity without DNS is
        // Degraded, and no connectivity is Critical whatever DNS returned.
        var overallStatus = hasConnectivity
            ? dnsResult.Passed ? NetworkOverallStatus.Healthy : NetworkOverallStatus.Degraded
            : NetworkOverallStatus.Critical;

        return new NetworkHealthReport
        {
            Adapters = adapters,
            DiagnosticResults = results,
            OverallStatus = overallStatus,
            InternetConnectivity = hasConnectivity,
            GatewayLatencyMs = gatewayLatency,
            DnsResolutionMs = dnsResult.LatencyMs
        };
    }

    public Task<NetworkDiagnosticResult> PingTestAsync(string host, int count = 10, CancellationToken cancellationToken = default)
        => _pingTester.TestHostAsync(host, count, cancellationToken);

    public Task<NetworkDiagnosticResult> DnsResolutionTestAsync(string hostname, CancellationToken cancellationToken = default)
        => _dnsResolver.TestDnsAsync(hostname, cancellationToken);

    /// <summary>
    /// This overload never includes the firewall reset.
    /// </summary>
    public Task<IReadOnlyList<NetworkDiagnosticResult>> RepairNetworkStackAsync(CancellationToken cancellationToken = default)
        => _stackRepair.RepairAllAsync(includeFirewallReset: false, cancellationToken);

    public Task<IReadOnlyList<NetworkDiagnosticResult>> RepairNetworkStackAsync(bool includeFirewallReset, CancellationToken cancellationToken = default)
        => _stackRepair.RepairAllAsync(includeFirewallReset, cancellationToken);

    public Task<NetworkDiagnosticResult> RestoreDefaultDhcpAsync(string? adapterName = null, CancellationToken cancellationToken = default)
        => _tweaker.RestoreDefaultDhcpAsync(adapterName, cancellationToken);

    public Task<NetworkOptimizationReport> GetAdapterTweaksAsync(string? adapterName = null, CancellationToken cancellationToken = default)
        => _tweaker.GetOptimizationReportAsync(adapterName, cancellationToken);

    public Task<NetworkDiagnosticResult> ApplyGamingAdapterTweaksAsync(string? adapterName = null, CancellationToken cancellationToken = default)
        => _tweaker.ApplyGamingTweaksAsync(adapterName, cancellationToken);

    public Task<NetworkDiagnosticResult> RestoreDefaultAdapterTweaksAsync(string? adapterName = null, CancellationToken cancellationToken = default)
        => _tweaker.RestoreDefaultTweaksAsync(adapterName, cancellationToken);
}
