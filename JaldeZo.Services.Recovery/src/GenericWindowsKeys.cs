namespace JaldeZo.Services.Recovery;

/// <summary>
/// Catalog of Microsoft's public setup product keys, which identify editions
/// rather than licences. A key appearing here is never evidence of ownership.
/// </summary>
public static class GenericWindowsKeys
{
    /// <summary>True when the value is a known generic key, not a personal licence.</summary>
    public static bool IsGeneric(string? productKey)
        => !string.IsNullOrWhiteSpace(productKey) && Keys.Contains(productKey.Trim());

    /// <summary>
    /// Lookups trim the input and ignore case; a null or blank value is never generic.
    /// </summary>
    private static readonly HashSet<string> Keys = new(StringComparer.OrdinalIgnoreCase)
    {
        "YTMG3-N6DKC-DKB77-7M9GH-8HVX7",
        "4CPRK-NM3K3-X6XXQ-RXX86-WXCHW",
        "BT79Q-G7N6G-PGBYW-4YWX6-6F4BT",
        "N2434-X9D7W-8PF6X-8DV9T-8TYMD",
        "VK7JG-NPHTM-C97JM-9MPGT-3V66T",
        "2B87N-8KFHP-DKV6R-Y2C8J-PKCKT",
        "DXG7C-N36C4-C4HTG-X4T3X-2YV77",
        "8PTT6-RNW4C-6V7J2-C2D3X-MHBPB",
        "YNMGQ-8RYV3-4PGQ3-C8XTP-7CFBY",
        "XGVPP-NMH47-7TTHJ-W3FW7-8HV2C",
        "W269N-WFGWX-YVC9B-4J6C9-T83GX",
        "MH37W-N47XK-V7XM9-C7227-GCQG9",
        "NPPR9-FWDCX-D2C8J-H872K-2YT43",
        "NW6C2-QMPVW-D7KKK-3GKT6-VCFB2",
        "TX9XD-98N7V-6WMQ6-BX7FG-H8Q99",
        "3KHY7-WNT83-DGQKR-F7HPR-844BM",
    };
}
