/*
 * Looks up a service name's entry, category, risk level or essential flag, and lists all entries;
 * the entry lookup may return null.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

public interface IServiceKnowledgeBase
{
    ServiceKnowledgeEntry? GetServiceEntry(string serviceName);
    ServiceCategory GetCategory(string serviceName);
    ServiceRiskLevel GetRiskLevel(string serviceName);
    bool IsEssential(string serviceName);
    IReadOnlyCollection<ServiceKnowledgeEntry> GetAllEntries();
}
