namespace JaldeZo.Core.Interfaces;

/// <summary>
/// Sends ICMP ping to a single host.
/// </summary>
public interface IPingProvider
{
    /// <summary>
    /// timeoutMs is in milliseconds, so the default 4000 waits up to four seconds for a reply.
    /// </summary>
    Task<PingReplyResult> SendPingAsync(string host, int timeoutMs = 4000, CancellationToken cancellationToken = default);
}
