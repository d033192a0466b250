/*
 * Immutable positional record describing a memory profile; MemoryType and NominalMHz take defaults
 * when omitted.
 */
namespace JaldeZo.Core.Models;

public record RamProfile(
    string ProfileName,
    int FrequencyMHz,
    int Channels,
    string ChannelMode,
    double LatencyNs,
    string TimingsString,
    string MemoryType = "DDR5",
    int NominalMHz = 0
);
