/*
 * Immutable snapshot of one running process: its identity, executable path, signature, window
 * title, network activity, memory use, CPU share and start time. Members marked required must be
 * set in the object initializer.
 */
using System;
using System.Collections.Generic;

namespace JaldeZo.Core.Models;

public record ProcessMetadata
{
    public required int ProcessId { get; init; }
    public required string ProcessName { get; init; }
    public required string ExecutablePath { get; init; }
    public string? CommandLine { get; init; }
    public required bool HasValidSignature { get; init; }
    public string? SignerName { get; init; }
    public string? MainWindowTitle { get; init; }
    public required bool HasNetworkConnections { get; init; }
    /// <summary>
    /// Nullable and set separately from HasNetworkConnections, so callers should check it for null
    /// before reading it.
    /// </summary>
    public IReadOnlyList<NetworkConnectionInfo>? NetworkConnections { get; init; }
    public long WorkingSetBytes { get; init; }
    public double CpuPercent { get; init; }
    public DateTime StartTime { get; init; }
}
