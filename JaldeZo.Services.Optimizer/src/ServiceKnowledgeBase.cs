using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Servicios de Windows conocidos: los del catálogo de debloat (con su riesgo y sus textos) y
/// los críticos del sistema, que son esenciales y nunca se tocan. Solo los críticos llevan
/// categoría (SystemCore); el catálogo no da la de los demás.
/// </summary>
public sealed class ServiceKnowledgeBase : IServiceKnowledgeBase
{
    private const string CriticalDescription = "Servicio crítico del sistema operativo.";
    private const string CriticalRecommendation = "No modificar: Windows lo necesita para funcionar.";

    private readonly Dictionary<string, ServiceKnowledgeEntry> _entries = Build();

    /// <inheritdoc />
    public ServiceKnowledgeEntry? GetServiceEntry(string serviceName) =>
        serviceName is not null && _entries.TryGetValue(serviceName.Trim(), out var entry) ? entry : null;

    /// <inheritdoc />
    public ServiceCategory GetCategory(string serviceName) => GetServiceEntry(serviceName)?.Category ?? ServiceCategory.Unknown;

    /// <inheritdoc />
    public ServiceRiskLevel GetRiskLevel(string serviceName) => GetServiceEntry(serviceName)?.RiskLevel ?? ServiceRiskLevel.Medium;

    /// <inheritdoc />
    public bool IsEssential(string serviceName) => GetServiceEntry(serviceName)?.IsEssential ?? false;

    /// <inheritdoc />
    public IReadOnlyCollection<ServiceKnowledgeEntry> GetAllEntries() => _entries.Values;

    private static Dictionary<string, ServiceKnowledgeEntry> Build()
    {
        var entries = new Dictionary<string, ServiceKnowledgeEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in DebloatCatalogServices.Items)
        {
            if (DebloatTweakTables.ServiceKeyToServiceName.TryGetValue(item.Key, out var name))
            {
                var risk = item.RiskLevel switch
                {
                    DebloatRiskLevel.High => ServiceRiskLevel.High,
                    DebloatRiskLevel.Medium => ServiceRiskLevel.Medium,
                    _ => ServiceRiskLevel.Low,
                };
                entries[name] = new ServiceKnowledgeEntry(name, item.Name, ServiceCategory.Unknown, risk, item.IsProtected,
                    item.Description, item.Recommendation ?? string.Empty);
            }
        }

        foreach (var name in Win11DebloatService.CriticalProtectedServices)
        {
            entries[name] = new ServiceKnowledgeEntry(name, name, ServiceCategory.SystemCore, ServiceRiskLevel.Critical, true,
                CriticalDescription, CriticalRecommendation);
        }

        return entries;
    }
}
