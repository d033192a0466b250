using Microsoft.Win32;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Auditoría y reversión del estado de un ajuste de debloat usando el diario persistente
/// (<see cref="IRollbackJournal"/>). Separa del controlador de servicios la responsabilidad
/// de registrar en el diario —captura del valor original, omisión de servicios ya
/// deshabilitados— y de revertir: un ajuste revierte lo que <i>él</i> aplicó, por su origen
/// (<see cref="IRollbackJournal.RollbackOriginAsync"/>).
/// </summary>
internal sealed class DebloatJournalRecorder
{
    private readonly IRegistryAccessor _registry;
    private readonly IRollbackJournal _journal;

    public DebloatJournalRecorder(IRegistryAccessor registry, IRollbackJournal journal)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _journal = journal ?? throw new ArgumentNullException(nameof(journal));
    }

    /// <summary>
    /// Rollback and the pending check both depend on this exact format; changing it orphans entries
    /// already in the journal.
    /// </summary>
    public static string OriginFor(string itemKey) => $"Debloat:{itemKey}";

    /// <summary>
    /// Registra ANTES de escribir: captura el valor original (o registra que no existía) y el
    /// valor que se va a aplicar, para que el diario pueda revertirlo aunque el proceso caiga
    /// entre medias.
    /// </summary>
    public async Task RecordRegistryAsync(DebloatItemContext context, string keyPath, string valueName, object newValue, CancellationToken cancellationToken)
    {
        // Capture runs before the caller writes, so the original value or its absence is what gets
        // stored.
        var entry = RegistrySnapshot.Capture(_registry, _journal.CurrentSessionId, keyPath, valueName, newValue) with
        {
            Origin = OriginFor(context.Key),
        };

        await _journal.RecordAsync(entry, cancellationToken);
        // Added only after the journal write succeeds, so the local undo list never holds entries
        // the journal lacks.
        context.Recorded.Add(entry);
    }

    /// <summary>
    /// Registra el inicio original de un servicio antes de deshabilitarlo. Si el servicio ya
    /// estaba deshabilitado no se registra nada: no es un cambio de este ajuste.
    /// </summary>
    public async Task RecordServiceAsync(DebloatItemContext context, string serviceName, CancellationToken cancellationToken)
    {
        string? original = ReadStartType(serviceName);
        // An unreadable or unknown Start type is also skipped, so such a service is disabled
        // without a journal entry and cannot be restored by rollback.
        if (original is null || original == "disabled")
        {
            return;
        }

        var entry = new RollbackEntry
        {
            SessionId = _journal.CurrentSessionId,
            Origin = OriginFor(context.Key),
            Kind = RollbackKind.Service,
            Target = serviceName,
            ExistedBefore = true,
            OriginalValue = original,
            NewValue = "disabled",
        };

        await _journal.RecordAsync(entry, cancellationToken);
        context.Recorded.Add(entry);
    }

    public async Task<bool> HasPendingAsync(string itemKey, CancellationToken cancellationToken)
    {
        IReadOnlyList<RollbackEntry> pending = await _journal.GetPendingAsync(cancellationToken: cancellationToken);
        // Matches by exact origin string, so only this tweak's pending entries count.
        return pending.Any(e => e.Origin == OriginFor(itemKey));
    }

    public Task<IReadOnlyList<RollbackEntryResult>> RollbackAsync(string itemKey, CancellationToken cancellationToken) =>
        _journal.RollbackOriginAsync(OriginFor(itemKey), cancellationToken);

    /// <summary>
    /// Revierte directamente, en orden inverso, los cambios de registro que este ajuste
    /// registró. Los fallos no detienen la reversión: se devuelven como avisos.
    /// </summary>
    public IReadOnlyList<string> UndoRegistry(IEnumerable<RollbackEntry> recorded)
    {
        var warnings = new List<string>();
        // Reverse order makes a value written twice end at its earliest original. Service entries
        // are skipped here and left to the journal rollback.
        foreach (RollbackEntry entry in recorded.Where(e => e.Kind == RollbackKind.Registry).Reverse())
        {
            try
            {
                RevertEntry(entry);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Each failure becomes a warning and the loop continues; cancellation alone
                // propagates.
                warnings.Add($"no se pudo revertir '{entry.Name}' en {entry.Target}: {ex.Message}");
            }
        }

        return warnings;
    }

    private void RevertEntry(RollbackEntry entry)
    {
        if (entry.ExistedBefore)
        {
            _registry.SetValue(entry.Target, entry.Name, RegistrySnapshot.Deserialize(entry.ValueKind, entry.OriginalValue));
        }
        else
        {
            // The value did not exist before the tweak, so undoing means removing it, not writing
            // a default.
            _registry.DeleteValue(entry.Target, entry.Name);
        }
    }

    private string? ReadStartType(string serviceName)
    {
        string keyPath = $@"HKLM\SYSTEM\CurrentControlSet\Services\{serviceName}";
        if (!_registry.KeyExists(keyPath) || !int.TryParse(_registry.GetValue(keyPath, "Start")?.ToString(), out int start))
        {
            return null;
        }

        // DelayedAutostart only matters for Start 2; it turns "auto" into "delayed-auto".
        bool delayed = _registry.GetValue(keyPath, "DelayedAutostart")?.ToString() == "1";
        // Values outside 0–4 yield null, which the caller treats as nothing to record.
        return start switch
        {
            0 => "boot",
            1 => "system",
            2 => delayed ? "delayed-auto" : "auto",
            3 => "demand",
            4 => "disabled",
            _ => null,
        };
    }
}
