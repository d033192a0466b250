using Microsoft.Win32;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Conversiones entre el estado en memoria (<see cref="BoostState"/>) y su forma persistida, y el texto de estado
/// que se muestra tras recuperar un boost de una sesión anterior.
/// </summary>
internal static class SuperBoostStateMapper
{
    /// <summary>Texto de estado tras un arranque que recupera un boost pendiente.</summary>
    public const string RestoredMessage = "Super Boost activo (restaurado de una sesion anterior).";

    /// <summary>
    /// Proyección de un estado en vuelo a su forma persistida. Los pendientes salen del estado con su valor previo;
    /// los originales viven en el estado original. Si el estado se hidrató tras un reinicio (<c>Recovered</c>),
    /// su cola <see cref="BoostState.PendingProcesses"/> es la autoritativa y debe sobrevivir a guardados
    /// posteriores del mismo arranque.
    /// </summary>
    public static SuperBoostPersistedState ToPersisted(BoostState state, IReadOnlyList<SuperBoostProcessState> trackedProcesses, DateTime nowUtc, string appVersion)
    {
        // Each pending tweak keeps the value it had before the boost, which is what a revert must
        // write back.
        var tweaks = state.PendingRegistry.Select(t =>
            SuperBoostRegistryTweakState.Capture(t.KeyPath, t.ValueName, t.Existed, t.PreviousValue, t.Kind)).ToList();
        return new SuperBoostPersistedState(
            SuperBoostPersistedState.CurrentSchemaVersion,
            nowUtc,
            appVersion,
            state.Snapshot.SnapshotId,
            state.Original,
            tweaks,
            state.LassoPending,
            state.PowerPending,
            state.TimerPending,
            state.Recovered ? state.PendingProcesses : trackedProcesses);
    }

    /// <summary>Reconstrucción funcional de un estado de boost a partir del persistido (arranque recuperado).</summary>
    public static BoostState ToBoostState(SuperBoostPersistedState p)
    {
        var tweaks = p.PendingRegistry.Select(ToApplied).ToList();
        // This is inferred from whether any original tweak touched the Tcpip parameters key,
        // because the snapshot itself is not persisted.
        var tcpip = p.Original.RegistryTweaks.Any(t => t.KeyPath.StartsWith("HKLM\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters", StringComparison.OrdinalIgnoreCase));
        // The standby purge is rebuilt as not done because the persisted form does not record it.
        var snapshot = new SuperBoostGamerSnapshot(p.SnapshotId, p.Original.CreatedAtUtc, p.Original.PowerSchemeGuid, p.Original.OriginalTimerResolution100ns, StandbyMemoryFreed: false, tcpip);
        // The zero counters mean that no processes were touched in this session.
        var result = new SuperBoostGamerResult(true, RestoredMessage, p.Original.RegistryTweaks.Count, p.SnapshotId, 0, 0, 0);
        // The timer is marked not applied because a timer resolution does not survive the process
        // restart.
        return new BoostState(snapshot, tweaks, p.Original.LassoSettings, p.Original.LassoWasRunning, p.LassoPending, p.Original.PowerSchemeGuid, p.PowerPending, TimerPending: false, result, p.Original)
        {
            Recovered = true,
            PendingProcesses = p.Processes.ToList(),
        };
    }

    private static AppliedTweak ToApplied(SuperBoostRegistryTweakState t) =>
        new(t.KeyPath, t.ValueName, t.ToValue(), t.Existed, ParseKind(t.ValueKind));

    /// <summary>Nombre del enum al tipo nativo; nombre desconocido o sistema no Windows degrada a <c>null</c> (nunca lanza).</summary>
    private static RegistryValueKind? ParseKind(string? name) =>
        OperatingSystem.IsWindows() && !string.IsNullOrEmpty(name) && Enum.TryParse<RegistryValueKind>(name, out var kind) ? kind : null;
}
