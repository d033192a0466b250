/*
 * Immutable snapshot of one network adapter: name, description, MAC, status and type must be set
 * at creation, while IP address, mask, gateway and DNS servers may stay null.
 */
namespace JaldeZo.Core.Models;

public record NetworkAdapterInfo
{
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required string MacAddress { get; init; }
    public required AdapterStatus Status { get; init; }
    public required AdapterType Type { get; init; }
    public string? IpAddress { get; init; }
    public string? SubnetMask { get; init; }
    public string? DefaultGateway { get; init; }
    public string[]? DnsServers { get; init; }
    public long SpeedBps { get; init; }
    public bool DhcpEnabled { get; init; }
}
