using JaldeZo.Core.Models;
using JaldeZo.Core.Tweaks;

namespace JaldeZo.Services.Optimizer.Tweaks;

/// <summary>Maneja un tipo de operación que no es registro ni servicio (energía, tareas).</summary>
internal interface IExtraOperationHandler
{
    bool CanHandle(TweakOperation operation);

    bool Owns(RollbackEntry entry);

    string Describe(TweakOperation operation);

    string Label(RollbackEntry entry);

    Task<string?> UnavailableAsync(TweakOperation operation, CancellationToken ct);

    Task<bool> MatchesAsync(TweakOperation operation, CancellationToken ct);

    Task<bool> IsCoveredAsync(IReadOnlyCollection<RollbackEntry> pending, TweakOperation operation, CancellationToken ct);

    Task<IReadOnlyList<RollbackEntry>> BuildEntriesAsync(TweakOperation operation, string sessionId, string origin, CancellationToken ct);

    Task WriteAsync(TweakOperation operation, CancellationToken ct);

    Task<EntryPosition> PositionOfAsync(RollbackEntry entry, CancellationToken ct);

    Task RestoreAsync(RollbackEntry entry, CancellationToken ct);
}
