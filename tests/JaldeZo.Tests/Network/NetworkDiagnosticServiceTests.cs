/*
 * Checks how network diagnosis treats packet loss, using in-test providers: one Ethernet adapter,
 * a ping that drops the first N sends to each host, and DNS that always resolves. The process
 * runner exits with 1 for every command, so any step that shells out sees a failure. Each theory
 * row fixes the loss count and the connectivity and overall status that must follow.
 */
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Services.Network;
using JaldeZo.Tests.Fakes;

namespace JaldeZo.Tests.Network;

public sealed class NetworkDiagnosticServiceTests
{
    /// <summary>
    /// One lost ping must still count as connected and Healthy, while two lost must give
    /// NoConnectivity, so the cutoff lies between one and two losses per host.
    /// </summary>
    [Theory]
    [InlineData(1, true, NetworkOverallStatus.Healthy)]
    [InlineData(2, false, NetworkOverallStatus.NoConnectivity)]
    public async Task Diagnosis_ToleratesOneLostPingOfFour(int lost, bool connected, NetworkOverallStatus status)
    {
        var service = new NetworkDiagnosticService(new OneAdapter(), new LossyPing(lost), new FastDns(), new FakeProcessRunner { Handler = (_, _) => (1, "") });

        var report = await service.RunDiagnosticsAsync();

        Assert.Equal(connected, report.InternetConnectivity);
        Assert.Equal(status, report.OverallStatus);
        Assert.Equal(AdapterType.Ethernet, Assert.Single(report.Adapters).Type);
        // Three diagnostic results are expected in both rows, whatever the loss.
        Assert.Equal(3, report.DiagnosticResults.Count);
    }

    private sealed class OneAdapter : INetworkAdapterProvider
    {
        public Task<IReadOnlyList<RawNetworkAdapterData>> GetAllAdaptersAsync(CancellationToken cancellationToken = default)
            => Task.FromResult<IReadOnlyList<RawNetworkAdapterData>>(
            [
                new RawNetworkAdapterData
                {
                    Name = "Ethernet", Description = "Intel Gigabit", MacAddress = "001122334455",
                    OperationalStatus = "Up", InterfaceType = "Ethernet", Gateways = ["gateway.local"]
                }
            ]);
    }

    /// <summary>Drops the first <c>lost</c> replies sent to each host.</summary>
    private sealed class LossyPing(int lost) : IPingProvider
    {
        /// <summary>
        /// Counts sends per host, so each host loses its own first sends independently of the
        /// others.
        /// </summary>
        private readonly Dictionary<string, int> _sent = new();

        public Task<PingReplyResult> SendPingAsync(string host, int timeoutMs = 4000, CancellationToken cancellationToken = default)
        {
            // Increments and stores in one expression: with lost=2, sends 1 and 2 to a host time
            // out, and send 3 onward succeeds with a 12 ms round trip.
            var n = _sent[host] = _sent.GetValueOrDefault(host) + 1;
            return Task.FromResult(n <= lost
                ? new PingReplyResult { Success = false, Status = "TimedOut" }
                : new PingReplyResult { Success = true, RoundtripTimeMs = 12, Status = "Success" });
        }
    }

    private sealed class FastDns : IDnsResolverProvider
    {
        public Task<DnsResolutionResult> ResolveAsync(string hostname, CancellationToken cancellationToken = default)
            => Task.FromResult(new DnsResolutionResult { Success = true, ResolvedAddresses = ["addr"], ResolutionTimeMs = 20 });
    }
}
