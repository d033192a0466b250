/*
 * Declares an asynchronous contract that returns a read-only list of installed applications, and
 * an immutable record of raw network adapter data.
 */
namespace JaldeZo.Core.Interfaces;

public interface IAppDiscoveryEngine
{
    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<JaldeZo.Core.Models.InstalledApplication>> DiscoverApplicationsAsync(System.Threading.CancellationToken cancellationToken = default);
}

public record RawNetworkAdapterData
{
    public required string Name { get; init; }

    public required string Description { get; init; }

    public required string MacAddress { get; init; }

    public required string OperationalStatus { get; init; }

    public required string InterfaceType { get; init; }

    public long SpeedBps { get; init; }

    /// <summary>
    /// The address arrays default to empty arrays, so an initializer that omits them yields empty
    /// lists instead of null; the five required strings must always be set.
    /// </summary>
    public string[] IpAddresses { get; init; } = System.Array.Empty<string>();

    public string[] SubnetMasks { get; init; } = System.Array.Empty<string>();

    public string[] Gateways { get; init; } = System.Array.Empty<string>();

    public string[] DnsServers { get; init; } = System.Array.Empty<string>();

    public bool DhcpEnabled { get; init; }
}
