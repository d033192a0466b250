/*
 * Wraps System.Net.NetworkInformation.Ping to send one echo request and map the reply to a
 * PingReplyResult. Round-trip time is set only when the status is Success.
 */
using System.Net.NetworkInformation;
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Network;

public sealed class SystemPingProvider : IPingProvider
{
    public async Task<PingReplyResult> SendPingAsync(string host, int timeoutMs = 4000, CancellationToken cancellationToken = default)
    {
        try
        {
            using var ping = new Ping();
            // The cancellation token is not passed to this call, so a pending ping runs until
            // timeoutMs. PingTester passes 2000 ms instead of the 4000 default.
            var reply = await ping.SendPingAsync(host, timeoutMs);
            return new PingReplyResult
            {
                Success = reply.Status == IPStatus.Success,
                RoundtripTimeMs = reply.Status == IPStatus.Success ? reply.RoundtripTime : null,
                Status = reply.Status.ToString()
            };
        }
        catch (Exception ex)
        {
            // When an exception is thrown, Status holds its message instead of an IPStatus name.
            return new PingReplyResult
            {
                Success = false,
                RoundtripTimeMs = null,
                Status = ex.Message
            };
        }
    }
}
