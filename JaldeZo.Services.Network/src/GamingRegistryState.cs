/*
 * Reads three registry settings and reports, for each, whether it holds its target value. With no
 * registry accessor every flag is null, meaning unknown; otherwise each flag is a plain true or
 * false.
 */
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Network;

internal sealed record GamingRegistryState(bool? TcpProfile, bool? Nagle, bool? Qos)
{
    public static GamingRegistryState Read(IRegistryAccessor? registry, string interfaceGuid)
    {
        if (registry is null)
        {
            return new GamingRegistryState(null, null, null);
        }

        // True only if both values match; the second value is not read when the first one fails.
        var tcpProfile = Is(registry,
            "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia\\SystemProfile",
            "NetworkThrottlingIndex",
            GamingRegistryCatalog.NetworkThrottlingOff)
            && Is(registry,
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia\\SystemProfile",
                "SystemResponsiveness",
                0);

        // A null or empty interface GUID gives false without reading the registry.
        var nagle = !string.IsNullOrEmpty(interfaceGuid)
            && Is(registry,
                GamingRegistryCatalog.InterfaceKey(interfaceGuid),
                "TcpAckFrequency",
                1);

        var qos = Is(registry,
            "HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\Windows\\Psched",
            "NonBestEffortLimit",
            0);

        return new GamingRegistryState(tcpProfile, nagle, qos);
    }

    /// <summary>
    /// A missing value, or one that does not parse as an integer, counts as a mismatch.
    /// </summary>
    private static bool Is(IRegistryAccessor registry, string key, string name, long expected)
        => RegistryValueComparer.TryInt(registry.GetValue(key, name), out var value) && value == expected;
}
