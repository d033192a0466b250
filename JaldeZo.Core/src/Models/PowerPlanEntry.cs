namespace JaldeZo.Core.Models;

/// <summary>
/// One power plan as powercfg lists it.
/// </summary>
public sealed record PowerPlanEntry(Guid Guid, string Name);
