/*
 * Takes a snapshot of every network interface the operating system reports and turns each one into
 * a RawNetworkAdapterData record of strings and flags: addresses, masks, gateways, DNS servers,
 * MAC, status, type, speed and DHCP. The work runs synchronously and the method returns an already
 * completed Task. The cancellation token is never checked.
 */
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Network;

[SupportedOSPlatform("windows")]
public sealed class SystemNetworkAdapterProvider : INetworkAdapterProvider
{
    public Task<IReadOnlyList<RawNetworkAdapterData>> GetAllAdaptersAsync(CancellationToken cancellationToken = default)
    {
        var list = new List<RawNetworkAdapterData>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            var ipProps = nic.GetIPProperties();
            var unicast = ipProps.UnicastAddresses;
            var ips = unicast.Select(u => u.Address.ToString()).ToArray();
            // Null or empty masks are dropped, so SubnetMasks can be shorter than IpAddresses and
            // the two arrays need not line up by index.
            var masks = unicast.Select(u => u.IPv4Mask?.ToString() ?? "").Where(m => !string.IsNullOrEmpty(m)).ToArray();
            var gateways = ipProps.GatewayAddresses.Select(g => g.Address.ToString()).ToArray();
            var dns = ipProps.DnsAddresses.Select(d => d.ToString()).ToArray();

            // DHCP defaults to false. If reading the IPv4 properties throws, the exception is
            // swallowed and the adapter is still added as not using DHCP.
            bool dhcp = false;
            try
            {
                var ipv4 = ipProps.GetIPv4Properties();
                if (ipv4 != null) dhcp = ipv4.IsDhcpEnabled;
            }
            catch { }

            list.Add(new RawNetworkAdapterData
            {
                Name = nic.Name,
                Description = nic.Description,
                MacAddress = nic.GetPhysicalAddress().ToString(),
                OperationalStatus = nic.OperationalStatus.ToString(),
                InterfaceType = nic.NetworkInterfaceType.ToString(),
                SpeedBps = nic.Speed,
                IpAddresses = ips,
                SubnetMasks = masks,
                Gateways = gateways,
                DnsServers = dns,
                DhcpEnabled = dhcp
            });
        }
        return Task.FromResult<IReadOnlyList<RawNetworkAdapterData>>(list);
    }
}
