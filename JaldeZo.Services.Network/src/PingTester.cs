/*
 * Sends a series of pings through the injected provider and sums them up as one pass/fail
 * diagnostic with packet loss, average latency and a Spanish recommendation.
 */
using JaldeZo.Core.Interfaces;using JaldeZo.Core.Models;
namespace JaldeZo.Services.Network;
public sealed class PingTester
{
  private readonly IPingProvider _pingProvider;
  public PingTester(IPingProvider pingProvider){_pingProvider=pingProvider??throw new ArgumentNullException(nameof(pingProvider));}
  public async Task<NetworkDiagnosticResult> TestHostAsync(string host,int count=10,CancellationToken cancellationToken=default)
  {
    int got=0;long total=0;
    for(int i=0;i<count;i++)
    {
      // Cancelling stops the loop early, but loss is still computed over the full count, so pings
      // that were never sent count as lost.
      if(cancellationToken.IsCancellationRequested)break;
      var reply=await _pingProvider.SendPingAsync(host,2000,cancellationToken);
      // A reply counts only if it succeeded and carries a round-trip time, and only those times
      // are added to the total.
      if(reply.Success&&reply.RoundtripTimeMs is {} ms){got++;total+=ms;}
    }
    // For example, count 10 with 7 received gives 30% loss, which fails. A count of zero or less
    // is reported as 100% loss.
    double loss=count>0?(count-got)/(double)count*100.0:100.0;
    // The average is taken over received replies only. It is null when nothing came back, and the
    // details then show "No disponible".
    double? latency=got>0?total/(double)got:null;
    // At most 25%, so 1 lost out of 4 (the health check's count) passes and 2 out of 4 fail.
    bool passed=loss<=25.0;
    string recommendation=passed?"La latencia de red y la integridad de los paquetes son óptimas para navegar y jugar sin cortes.":"Se detectó pérdida de paquetes alta. Verifica el cable de red, la señal Wi-Fi o el router.";
    return new NetworkDiagnosticResult{TestName=$"Prueba de Latencia / Ping ({host})",Passed=passed,Details=$"Paquetes enviados: {count}, Recibidos: {got}, Pérdida: {loss:F1}%, Latencia promedio: {(latency.HasValue?$"{latency.Value:F1} ms":"No disponible")}",LatencyMs=latency,PacketLossPercent=loss,Recommendation=recommendation};
  }
}
