/*
 * Maps raw adapter data onto the adapter model. The status text is matched to an enum after
 * lowercasing, the adapter type is inferred from keywords in the description and interface type,
 * and one IPv4 address, mask and gateway are picked.
 */
using System.Linq;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Network;

public static class NetworkAdapterClassifier
{
    public static NetworkAdapterInfo Classify(RawNetworkAdapterData raw)
    {
        // The match is exact after lowercasing. "UP" gives Up, but "up " with a trailing space or
        // "dormant" gives Unknown.
        var status = raw.OperationalStatus.ToLowerInvariant() switch
        {
            "up" => AdapterStatus.Up,
            "down" => AdapterStatus.Down,
            "disabled" => AdapterStatus.Disabled,
            _ => AdapterStatus.Unknown
        };

        // Orden de evaluación importa: buscar adaptadores virtuales y VPN primero,
        // ya que muchos VPN se nombran "Ethernet".
        var type = AdapterType.Unknown;
        var descLower = raw.Description.ToLowerInvariant();
        var ifaceLower = raw.InterfaceType.ToLowerInvariant();

        // The checks run in order and the first hit wins. A "Hyper-V Virtual Ethernet Adapter" is
        // therefore Virtual, not Ethernet. Loopback is tested last, so a loopback interface whose
        // description names any earlier keyword takes that earlier type.
        if (descLower.Contains("virtual") || descLower.Contains("hyper-v") || descLower.Contains("vmware") || descLower.Contains("tap-windows"))
        {
            type = AdapterType.Virtual;
        }
        else if (descLower.Contains("vpn") || descLower.Contains("wireguard") || descLower.Contains("tailscale"))
        {
            type = AdapterType.VPN;
        }
        else if (ifaceLower.Contains("wireless") || descLower.Contains("wi-fi") || descLower.Contains("wireless") || descLower.Contains("802.11"))
        {
            type = AdapterType.Wireless;
        }
        else if (ifaceLower.Contains("ethernet") || descLower.Contains("gigabit") || descLower.Contains("ethernet") || descLower.Contains("pcie gbe"))
        {
            type = AdapterType.Ethernet;
        }
        else if (ifaceLower.Contains("loopback"))
        {
            type = AdapterType.Loopback;
        }

        // IpAddress takes the first address with no colon, so an adapter with only IPv6 addresses
        // gets null. The mask and gateway are each taken from their own list's first entry, apart
        // from the chosen address.
        return new NetworkAdapterInfo
        {
            Name = raw.Name,
            Description = raw.Description,
            MacAddress = raw.MacAddress,
            Status = status,
            Type = type,
            IpAddress = raw.IpAddresses.FirstOrDefault(ip => !ip.Contains(':')), // Preferir IPv4
            SubnetMask = raw.SubnetMasks.FirstOrDefault(),
            DefaultGateway = raw.Gateways.FirstOrDefault(),
            DnsServers = raw.DnsServers,
            SpeedBps = raw.SpeedBps,
            DhcpEnabled = raw.DhcpEnabled
        };
    }
}
