/*
 * Runs one DNS lookup through the injected provider and turns its outcome into a diagnostic result
 * with a pass flag, a details text, a loss figure and a Spanish recommendation.
 */
using System;
using System.Threading.Tasks;
using JaldeZo.Core.Models;
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Network;

public sealed class DnsResolver
{
    private readonly IDnsResolverProvider _provider;

    public DnsResolver(IDnsResolverProvider provider)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
    }

    public async Task<NetworkDiagnosticResult> TestDnsAsync(string hostname, System.Threading.CancellationToken cancellationToken = default)
    {
        var res = await _provider.ResolveAsync(hostname, cancellationToken);
        
        // A pass needs a successful lookup that took under 500 ms. A 300 ms success still passes
        // but gets the slow-DNS advice, because that advice starts at 100 ms.
        bool passed = res.Success && res.ResolutionTimeMs < 500;
        string recommendation;

        if (res.Success)
        {
            recommendation = res.ResolutionTimeMs < 100
                ? "La resolución DNS es rápida y fluida."
                : "La resolución DNS es lenta (>100 ms). Se recomienda configurar DNS Cloudflare (1.1.1.1) o Google (8.8.8.8).";
        }
        else
        {
            recommendation = $"Error al resolver nombres de dominio: {res.ErrorMessage}. Verifica los servidores DNS o vacía la caché DNS.";
        }

        // A failed lookup reports 100 % packet loss and no addresses. A success reports 0 % and
        // joins every resolved address with commas.
        return new NetworkDiagnosticResult
        {
            TestName = $"Resolución de Dominios DNS ({hostname})",
            Passed = passed,
            Details = res.Success ? $"Resuelto en {res.ResolutionTimeMs:F1} ms -> {string.Join(", ", res.ResolvedAddresses)}" : $"Fallo: {res.ErrorMessage}",
            LatencyMs = res.ResolutionTimeMs,
            PacketLossPercent = res.Success ? 0 : 100,
            Recommendation = recommendation
        };
    }
}
