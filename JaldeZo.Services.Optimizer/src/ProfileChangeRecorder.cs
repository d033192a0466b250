using System.Globalization;
using Microsoft.Win32;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Convierte el texto de un .reg al par (valor, tipo) que espera IRegistryAccessor.
/// </summary>
internal static class ProfileRegistryValue
{
    public static (object Value, RegistryValueKind Kind) Parse(string text)
    {
        // Decimal is tried first, so an 8-character string of decimal digits such as "00000010" is
        // read as decimal 10, not hex.
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
            return (number, RegistryValueKind.DWord);
        // Exactly 8 hex digits are read as a 32-bit value; in an unchecked context "FFFFFFFF"
        // becomes -1 as a DWord.
        if (text.Length == 8 && uint.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var numberHex))
            return ((int)numberHex, RegistryValueKind.DWord);

        // Anything else, including empty text, is stored as a string.
        return (text, RegistryValueKind.String);
    }

    /// <summary>
    /// Unknown or null kind names fall back to String.
    /// </summary>
    public static RegistryValueKind KindFromName(string name) => name switch
    {
        nameof(RegistryValueKind.DWord) => RegistryValueKind.DWord,
        nameof(RegistryValueKind.QWord) => RegistryValueKind.QWord,
        nameof(RegistryValueKind.MultiString) => RegistryValueKind.MultiString,
        nameof(RegistryValueKind.Binary) => RegistryValueKind.Binary,
        _ => RegistryValueKind.String,
    };
}

/// <summary>
/// Captura los valores anteriores de todo lo que el bundle va a tocar. Con diario,
/// los cambios quedan registrados y el motor de rollback compartido puede revertirlos,
/// incluso entre sesiones; sin diario, quedan en memoria y se revierten desde allí.
/// El estado anterior lo captura RegistrySnapshot (la serialización del diario
/// compartida con el resto del motor de rollback).
/// </summary>
internal sealed class ProfileChangeRecorder
{
    public const string Origin = "Optimizer:Profile";

    private readonly IRegistryAccessor _registry;
    private readonly IRollbackJournal? _journal;
    private readonly List<RollbackEntry> _entries = [];

    public ProfileChangeRecorder(IRegistryAccessor registry, IRollbackJournal? journal)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _journal = journal;
    }

    public bool HasJournal => _journal != null;
    public int Count => _entries.Count;

    /// <summary>Registra el cambio de un valor de registro antes de aplicarlo.</summary>
    public async Task RecordRegistryAsync(string keyPath, string valueName, object newValue, CancellationToken cancellationToken)
    {
        // "memory" is the session ID when there is no journal.
        var entry = RegistrySnapshot.Capture(_registry, _journal?.CurrentSessionId ?? "memory", keyPath, valueName, newValue) with
        {
            Origin = Origin,
        };
        await RecordAsync(entry, cancellationToken);
    }

    /// <summary>Registra el tipo de inicio actual de un servicio antes de modificarlo.</summary>
    public async Task<bool> RecordServiceAsync(string serviceName, string newStartType, CancellationToken cancellationToken)
    {
        // Services with no readable Start value are not recorded, and the caller gets false.
        var current = ReadStartType(serviceName);
        if (current == null)
            return false;

        await RecordAsync(new RollbackEntry
        {
            SessionId = _journal?.CurrentSessionId ?? "memory",
            Origin = Origin,
            Kind = RollbackKind.ServiceStartType,
            Target = serviceName,
            ExistedBefore = true,
            OriginalValue = current,
            NewValue = newStartType,
        }, cancellationToken);
        return true;
    }

    /// <summary>True si el diario tiene entradas pendientes de este origen.</summary>
    public async Task<bool> HasPendingInJournalAsync(CancellationToken cancellationToken)
    {
        if (_journal == null)
            return false;

        var pending = await _journal.GetPendingAsync(null, cancellationToken);
        // Entries from other origins in the same journal are ignored.
        return pending.Any(e => e.Origin == Origin);
    }

    /// <summary>
    /// Revierte los cambios registrados. Con diario lo hace el motor compartido (huella
    /// contra otros cambios posteriores, entradas visibles como revertidas); en caso
    /// contrario, en orden inverso desde memoria.
    /// </summary>
    public async Task<IReadOnlyList<string>> RevertAsync(IProcessRunner processRunner, CancellationToken cancellationToken)
    {
        var failures = new List<string>();

        if (_journal != null)
        {
            foreach (var r in await _journal.RollbackOriginAsync(Origin, cancellationToken))
            {
                if (!r.Success)
                    failures.Add($"{r.Entry.Name ?? r.Entry.Target}: {r.Message}");
            }
        }
        else
        {
            // Reverse order so a value changed twice ends at its first captured state.
            foreach (var entry in _entries.AsEnumerable().Reverse())
            {
                try
                {
                    await RevertEntryAsync(entry, processRunner, cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    failures.Add($"{entry.Name ?? entry.Target}: {ex.Message}");
                }
            }
        }

        // Cleared in both modes, so a second revert does nothing from memory.
        _entries.Clear();
        return failures;
    }

    private async Task RecordAsync(RollbackEntry entry, CancellationToken cancellationToken)
    {
        if (_journal != null)
            await _journal.RecordAsync(entry, cancellationToken);

        // Kept in memory even with a journal, so Count reflects this recorder's changes.
        _entries.Add(entry);
    }

    private async Task RevertEntryAsync(RollbackEntry entry, IProcessRunner processRunner, CancellationToken cancellationToken)
    {
        if (entry.Kind == RollbackKind.ServiceStartType)
        {
            // The name goes inside a quoted sc.exe argument; a quote or control character would
            // change the command.
            if (entry.Target.Any(ch => ch == '"' || char.IsControl(ch)))
                throw new InvalidOperationException($"Nombre de servicio no valido: {entry.Target}");

            var result = await processRunner.RunAsync(
                "sc.exe", $"config \"{entry.Target}\" start= {entry.OriginalValue}",
                TimeSpan.FromSeconds(10), true, cancellationToken);
            if (!result.IsSuccess)
                throw new InvalidOperationException($"sc config fallo: {result.StandardError}");
            return;
        }

        // A value that did not exist before is deleted rather than restored.
        if (entry.ExistedBefore)
            _registry.SetValue(entry.Target, entry.Name!, RegistrySnapshot.Deserialize(entry.ValueKind, entry.OriginalValue)!, ProfileRegistryValue.KindFromName(entry.ValueKind));
        else
            _registry.DeleteValue(entry.Target, entry.Name!);
    }

    private string? ReadStartType(string serviceName)
    {
        var key = $"HKLM\\SYSTEM\\CurrentControlSet\\Services\\{serviceName}";
        if (!_registry.KeyExists(key) || !int.TryParse(_registry.GetValue(key, "Start")?.ToString(), out var start))
            return null;

        var delayed = _registry.GetValue(key, "DelayedAutostart")?.ToString() == "1";
        // Start 2 with DelayedAutostart "1" is delayed-auto; values outside 0..4 give null, so the
        // service is not recorded.
        return start switch
        {
            0 => "boot", 1 => "system", 2 => delayed ? "delayed-auto" : "auto", 3 => "demand", 4 => "disabled", _ => null
        };
    }
}
