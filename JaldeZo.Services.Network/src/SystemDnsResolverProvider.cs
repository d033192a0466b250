/*
 * Resolves a hostname with the system DNS resolver and times the lookup with a stopwatch. It never
 * throws: each outcome becomes a DnsResolutionResult. Success needs at least one address.
 */
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Network;

public sealed class SystemDnsResolverProvider : IDnsResolverProvider
{
    public async Task<DnsResolutionResult> ResolveAsync(string hostname, CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // Cancelling through the token raises an exception here. The catch below turns that
            // into a failed result and does not pass it on.
            var addresses = await Dns.GetHostAddressesAsync(hostname, cancellationToken);
            sw.Stop();
            return new DnsResolutionResult
            {
                Success = addresses.Length > 0,
                ResolvedAddresses = addresses.Select(a => a.ToString()).ToArray(),
                ResolutionTimeMs = sw.Elapsed.TotalMilliseconds,
                ErrorMessage = null
            };
        }
        catch (Exception ex)
        {
            // Any exception gives Success false, an empty address array, the exception message and
            // the time elapsed up to the failure.
            sw.Stop();
            return new DnsResolutionResult
            {
                Success = false,
                ResolvedAddresses = Array.Empty<string>(),
                ResolutionTimeMs = sw.Elapsed.TotalMilliseconds,
                ErrorMessage = ex.Message
            };
        }
    }
}
