namespace JaldeZo.Core.Models;

/// <summary>
/// Represents an active open TCP/UDP network socket and its state.
/// </summary>
public record NetworkConnectionInfo(
    string LocalAddress,
    int LocalPort,
    string RemoteAddress,
    int RemotePort,
    string Protocol,
    string State);
