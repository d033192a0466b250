using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Core.Tweaks;

namespace JaldeZo.Services.Optimizer.Tweaks;

/// <summary>
/// Motor genérico de ajustes: aplica y revierte un <see cref="TweakDefinition"/>
/// sin saber qué hace cada uno.
/// </summary>
/// <remarks>
/// <para>Orquesta, no modifica: la mecánica registro/servicio vive en
/// <see cref="IRegistryAccessor"/> e <see cref="ITweakServiceControl"/>.</para>
/// <para>Registra <b>antes</b> de mutar: si no se puede registrar, no se escribe nada y
/// lo registrado se descarta para no dejar entradas de mutaciones que no ocurrieron.
/// Revertir restaura solo lo que el ajuste registró y, salvo que se fuerce, solo si el
/// estado sigue como el ajuste lo dejó.</para>
/// </remarks>
public sealed class TweakEngine : ITweakEngine
{
    private readonly IRollbackJournal _journal;
    private readonly ISystemProfile _profile;
    private readonly TweakOperationAdapter _adapter;

    public TweakEngine(
        IRegistryAccessor registry,
        IRollbackJournal journal,
        ITweakServiceControl services,
        ISystemProfile profile,
        IPowerSettingControl? power = null,
        IScheduledTaskControl? tasks = null)
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(services);

        _journal = journal ?? throw new ArgumentNullException(nameof(journal));
        _profile = profile ?? throw new ArgumentNullException(nameof(profile));
        // Power and task control are optional; the adapter receives them as given, possibly null.
        _adapter = new TweakOperationAdapter(registry, services, power, tasks);
    }

    /// <inheritdoc />
    public async Task<TweakStateResult> DetectAsync(TweakDefinition tweak, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tweak);

        try
        {
            // A blocked tweak reports NotApplicable before any operation is read.
            string? blocked = await BlockedReasonAsync(tweak, cancellationToken);
            if (blocked is not null)
            {
                return TweakStateResult.NotApplicable(blocked);
            }

            int matching = 0;
            foreach (var op in tweak.Operations)
            {
                if (await _adapter.MatchesAsync(op, cancellationToken))
                {
                    matching++;
                }
            }

            // Example: 0 of 3 operations match gives NotApplied, 3 of 3 gives Applied, 1 of 3
            // gives Partial. A tweak with no operations counts as NotApplied.
            return TweakStateResult.Of(matching == 0 ? TweakState.NotApplied
                : matching == tweak.Operations.Count ? TweakState.Applied
                : TweakState.Partial);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Leer el estado no debe tumbar la lista ni borrar lo ya escrito por la app.
            return new TweakStateResult(TweakState.Unknown, $"no se pudo leer el estado: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async Task<TweakApplyResult> ApplyAsync(TweakDefinition tweak, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tweak);

        string? blocked;
        try
        {
            blocked = await BlockedReasonAsync(tweak, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // No escribir a ciegas contra un equipo que no se pudo consultar.
            return TweakApplyResult.Failed($"No se pudo comprobar el estado del equipo; no se modificó nada. {ex.Message}");
        }

        if (blocked is not null)
        {
            return TweakApplyResult.NotApplicable(blocked);
        }

        string origin = ITweakEngine.OriginOf(tweak.Id);
        var recorded = new List<RollbackEntry>();

        // 1) Registrar TODO el estado previo ANTES de mutar; si no se puede, no se escribe.
        try
        {
            // Entries still pending for this origin come from an earlier apply; covered operations
            // are skipped so the first recorded prior state is kept and is not overwritten by the
            // tweak's own values.
            var pending = await PendingOfAsync(origin, cancellationToken);

            foreach (var op in tweak.Operations)
            {
                if (await _adapter.IsCoveredAsync(pending, op, cancellationToken))
                {
                    continue;
                }

                foreach (var entry in await _adapter.BuildEntriesAsync(op, _journal.CurrentSessionId, origin, cancellationToken))
                {
                    // Each entry is added to the local list only after it is recorded, so a
                    // failure discards exactly what this call wrote to the journal.
                    await _journal.RecordAsync(entry, cancellationToken);
                    recorded.Add(entry);
                }
            }
        }
        catch (Exception ex)
        {
            // Entries are discarded before rethrowing a cancellation too, so the journal never
            // lists prior state for writes that did not happen.
            await DiscardQuietlyAsync(recorded);
            if (ex is OperationCanceledException)
            {
                throw;
            }

            return TweakApplyResult.Failed($"No se pudo registrar el estado previo en el journal; no se modificó nada. {ex.Message}");
        }

        // 2) Escribir cada operación y verificar en la misma máquina.
        return await WriteAndVerifyAsync(tweak, cancellationToken);
    }

    /// <summary>
    /// Lo que impide aplicar o revertir (el sistema no lo soporta, o falta lo que pide),
    /// o <c>null</c> si el equipo lo admite — incluso por defecto, cuando no pide nada.
    /// </summary>
    private async Task<string?> BlockedReasonAsync(TweakDefinition tweak, CancellationToken ct)
    {
        string? setup = TweakRequirementChecker.Check(tweak, _profile, _adapter.IsSupported);
        if (setup is not null)
        {
            return setup;
        }

        // Opción ausente → no aplicable con motivo.
        foreach (var op in tweak.Operations)
        {
            string? missing = await _adapter.UnavailableAsync(op, ct);
            if (missing is not null)
            {
                return missing;
            }
        }

        return null;
    }

    /// <summary>
    /// Escribe cada operación que no coincida y comprueba el estado en la misma máquina.
    /// Si falla a mitad deja lo ya escrito <b>registrado</b> (cada <c>WriteAsync</c> corre
    /// sobre lo que ya está registrado) y el detalle dice qué quedó.
    /// </summary>
    private async Task<TweakApplyResult> WriteAndVerifyAsync(TweakDefinition tweak, CancellationToken ct)
    {
        foreach (var op in tweak.Operations)
        {
            try
            {
                // Operations that already match are not written again, which makes re-applying a
                // partly applied tweak possible.
                if (!await _adapter.MatchesAsync(op, ct))
                {
                    await _adapter.WriteAsync(op, ct);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Earlier operations stay written. Their entries were recorded in step 1, so
                // RevertAsync can still undo them.
                return TweakApplyResult.Failed($"Falló a mitad ({_adapter.Describe(op)}): {ex.Message}. Lo ya escrito queda registrado y se puede revertir.");
            }
        }

        // The state is read back after writing, so a write that did not stick is reported as
        // failed instead of applied.
        if (!await AllMatchAsync(tweak, ct))
        {
            return TweakApplyResult.Failed("Se escribió el cambio pero al verificarlo el valor real no coincide; revísalo o revierte el ajuste.");
        }

        return tweak.Requirements.RequiresReboot
            ? TweakApplyResult.RequiresReboot("Aplicado; requiere reiniciar.")
            : TweakApplyResult.Applied("Aplicado.");
    }

    private async Task<bool> AllMatchAsync(TweakDefinition tweak, CancellationToken ct)
    {
        try
        {
            foreach (var op in tweak.Operations)
            {
                if (!await _adapter.MatchesAsync(op, ct))
                {
                    return false;
                }
            }

            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not swallowed here; it reaches the caller.
            return false; // no se pudo comprobar: no se da por verificado.
        }
    }

    private async Task<List<RollbackEntry>> PendingOfAsync(string origin, CancellationToken ct)
    {
        var pending = await _journal.GetPendingAsync(cancellationToken: ct);
        // Only entries whose origin matches this tweak are returned, so one tweak never reverts
        // another's changes.
        return pending.Where(e => e.Origin == origin).ToList();
    }

    private async Task DiscardQuietlyAsync(List<RollbackEntry> entries)
    {
        if (entries.Count == 0)
        {
            return;
        }

        try
        {
            // CancellationToken.None is used so the cleanup still runs when the failure was itself
            // a cancellation.
            await _journal.DiscardAsync(entries.Select(e => e.Id).ToList(), CancellationToken.None);
        }
        catch (Exception)
        {
            // El registro fallido ya se reportó; no tapar el motivo por uno secundario.
        }
    }

    /// <inheritdoc />
    public async Task<TweakRevertResult> RevertAsync(
        TweakDefinition tweak,
        bool force = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tweak);

        List<RollbackEntry> pending;
        try
        {
            pending = await PendingOfAsync(ITweakEngine.OriginOf(tweak.Id), cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return TweakRevertResult.Failed($"No se pudo leer el journal; no se tocó nada. {ex.Message}");
        }

        // With no recorded entries, the current state is not touched, even when force is set.
        if (pending.Count == 0)
        {
            return TweakRevertResult.NotApplicable("no hay cambios registrados de este ajuste, no hay nada que revertir");
        }

        if (!force)
        {
            // Without force, one entry whose value was changed from outside stops the whole revert
            // before anything is restored.
            var changed = await FindChangedAsync(pending, cancellationToken);
            if (changed is not null)
            {
                return TweakRevertResult.StateChanged($"{_adapter.Label(changed)} ya no está como lo dejó el ajuste (cambió Windows u otro programa). No se tocó nada; puedes forzar la reversión.");
            }
        }

        var restored = new List<RollbackEntry>();
        // Entries are restored newest first, so when one setting was recorded more than once the
        // oldest prior value is written last and wins.
        foreach (var entry in pending.AsEnumerable().Reverse())
        {
            try
            {
                await _adapter.RestoreAsync(entry, cancellationToken);
                restored.Add(entry);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Only the entries already restored are discarded; the failed entry and the older
                // ones stay pending so they can be retried.
                await DiscardQuietlyAsync(restored);
                return TweakRevertResult.Failed($"No se pudo restaurar {_adapter.Label(entry)}: {ex.Message}. Lo ya restaurado se conservó.");
            }
        }

        // All entries leave the journal only after every restore succeeded.
        await _journal.DiscardAsync(pending.Select(e => e.Id).ToList(), cancellationToken);
        return TweakRevertResult.Reverted("Revertido al estado anterior.");
    }

    private async Task<RollbackEntry?> FindChangedAsync(IEnumerable<RollbackEntry> pending, CancellationToken ct)
    {
        foreach (var entry in pending)
        {
            // Only the Other position counts as changed; any other position lets the revert go
            // ahead.
            if (await _adapter.PositionOfAsync(entry, ct) == EntryPosition.Other)
            {
                return entry;
            }
        }

        return null;
    }
}
