namespace JaldeZo.Core.Models;

/// <summary>
/// Entrada en la base de conocimientos de servicios de Windows.
/// </summary>
public record ServiceKnowledgeEntry(
    string ServiceName,
    string DisplayName,
    ServiceCategory Category,
    ServiceRiskLevel RiskLevel,
    bool IsEssential,
    string Description,
    string Recommendation);
