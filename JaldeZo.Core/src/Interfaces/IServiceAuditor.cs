/*
 * Audits Windows services, rates risk from a name plus an optional binary path and account, and
 * parses services from JSON text.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

public interface IServiceAuditor
{
    Task<IReadOnlyList<WindowsServiceInfo>> AuditServicesAsync(CancellationToken cancellationToken = default);
    ServiceRiskLevel CalculateRiskLevel(string serviceName, string? binaryPath = null, string? accountName = null);
    IReadOnlyList<WindowsServiceInfo> ParseServicesJson(string json);
}
