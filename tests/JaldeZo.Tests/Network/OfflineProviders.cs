/*
 * Builds a NetworkDiagnosticService whose adapter list is empty and whose ping and DNS calls
 * throw. Only the process runner, registry and journal passed to Service then shape a test's
 * result, and a test that reaches ping or DNS fails.
 */
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Services.Network;

namespace JaldeZo.Tests.Network;

/// <summary>
/// Adapter, ping and DNS providers for tests of the PowerShell/netsh paths: no adapters, and any
/// ping or lookup fails the test.
/// </summary>
internal sealed class OfflineProviders : INetworkAdapterProvider, IPingProvider, IDnsResolverProvider
{
    /// <summary>
    /// One adapter named Ethernet, up and holding the default route; AdapterTweakTests builds its
    /// interface key from this Guid.
    /// </summary>
    public const string ActiveEthernet = """[{"Name":"Ethernet","Guid":"{01234567-89AB-CDEF-0123-456789ABCDEF}","Status":"Up","HasDefaultRoute":true}]""";

    /// <summary>
    /// The same class fills all three provider roles; registry and journal stay null unless a test
    /// passes them.
    /// </summary>
    public static NetworkDiagnosticService Service(IProcessRunner runner, IRegistryAccessor? registry = null, IRollbackJournal? journal = null)
        => new(new OfflineProviders(), new OfflineProviders(), new OfflineProviders(), runner, registry, journal);

    public Task<IReadOnlyList<RawNetworkAdapterData>> GetAllAdaptersAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<RawNetworkAdapterData>>([]);

    public Task<PingReplyResult> SendPingAsync(string host, int timeoutMs = 4000, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();

    public Task<DnsResolutionResult> ResolveAsync(string hostname, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();
}
