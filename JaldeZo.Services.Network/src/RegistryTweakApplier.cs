/*
 * Applies registry tweaks one at a time. For each tweak it checks the missing-key policy, records
 * a journal snapshot of the current value, writes the new value and reads it back. Ordinary
 * exceptions become failure messages, but cancellation propagates and stops the remaining tweaks.
 * An empty returned list means every tweak was written and verified or skipped.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Network;

/// <summary>
/// Captura cada valor original en el diario de rollback antes de escribirlo y verifica que el nuevo
/// dato se lee como se esperaba. Devuelve la lista de ajustes que no se consiguieron aplicar.
/// </summary>
internal sealed class RegistryTweakApplier
{
    private readonly IRegistryAccessor _registry;
    private readonly IRollbackJournal _journal;

    public RegistryTweakApplier(IRegistryAccessor registry, IRollbackJournal journal)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _journal = journal ?? throw new ArgumentNullException(nameof(journal));
    }

    public async Task<IReadOnlyList<string>> ApplyAsync(IEnumerable<RegistryTweak> tweaks, CancellationToken cancellationToken)
    {
        var failures = new List<string>();

        foreach (var tweak in tweaks)
        {
            var failure = await ApplyOneAsync(tweak, cancellationToken);
            if (failure is not null)
            {
                failures.Add(failure);
            }
        }

        return failures;
    }

    private async Task<string?> ApplyOneAsync(RegistryTweak tweak, CancellationToken ct)
    {
        // Create falls through to the write even when the key is absent. Skip returns null, so a
        // skipped tweak is not reported as a failure.
        if (!_registry.KeyExists(tweak.Key) && tweak.WhenKeyMissing != MissingKeyPolicy.Create)
        {
            return tweak.WhenKeyMissing == MissingKeyPolicy.Fail
                ? $"{tweak.Name}: la clave {tweak.Key} no existe."
                : null;
        }

        try
        {
            // The snapshot is recorded before SetValue so that any value that gets written can be
            // rolled back. If capturing or recording throws, nothing is written.
            var snapshot = RegistrySnapshot.Capture(_registry, _journal.CurrentSessionId, tweak.Key, tweak.Name, tweak.Value) with { Origin = GamingRegistryCatalog.Origin };
            await _journal.RecordAsync(snapshot, ct);
            _registry.SetValue(tweak.Key, tweak.Name, tweak.Value);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return $"{tweak.Name}: no se pudo escribir ({ex.Message}).";
        }

        // Verification runs only after a write that raised no exception.
        return Verify(tweak);
    }

    private string? Verify(RegistryTweak tweak)
    {
        var actual = _registry.GetValue(tweak.Key, tweak.Name);
        // For example, an expected int 1 read back as a long 1 matches. A mismatch message shows
        // "ausente" when nothing was read back.
        return RegistryValueComparer.AreEqual(tweak.Value, actual)
            ? null
            : $"{tweak.Name}: el valor leído ({actual ?? "ausente"}) no coincide con el esperado ({tweak.Value}).";
    }
}
