namespace JaldeZo.Core.Interfaces;

/// <summary>
/// Resolves hostnames over the configured system resolver.
/// </summary>
public interface IDnsResolverProvider
{
    /// <summary>
    /// Resolves one hostname and returns a result object instead of a bare address list.
    /// </summary>
    Task<DnsResolutionResult> ResolveAsync(string hostname, CancellationToken cancellationToken = default);
}
