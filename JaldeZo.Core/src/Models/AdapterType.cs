namespace JaldeZo.Core.Models;

/// <summary>
/// Type of network adapter.
/// </summary>
public enum AdapterType
{
    /// <summary>
    /// Ethernet is 0, so an unset value reads as Ethernet rather than Unknown.
    /// </summary>
    Ethernet = 0,
    WiFi = 1,
    Virtual = 2,
    Loopback = 3,
    Vpn = 4,
    Unknown = 5,
    VPN = Vpn,
    Wireless = WiFi,
}
