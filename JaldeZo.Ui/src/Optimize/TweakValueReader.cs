using Microsoft.Win32;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Tweaks;
using JaldeZo.Services.Optimizer.Tweaks;

namespace JaldeZo.Ui.Optimize;

/// <summary>
/// Lee el valor ACTUAL de cada operación del catálogo —registro, servicio,
/// tarea programada o plan de energía— y lo devuelve como frase de diario
/// qué se lee, sobre qué valor, y si ese valor existe o no en el
/// equipo. Solo inspecciona en vivo; no cambia nada.
/// </summary>
public interface ITweakValueReader
{
    /// <summary>
    /// Una linea de texto por operación, en el mismo orden que las operaciones
    /// del ajuste. Una operación cuya lectura falla (ACL, hardware inesperado…)
    /// produce una línea con el motivo en vez de reventar el cartel entero.
    /// </summary>
    Task<IReadOnlyList<string>> ReadCurrentAsync(TweakDefinition tweak, CancellationToken cancellationToken = default);
}

/// <inheritdoc cref="ITweakValueReader" />
public sealed class TweakValueReader : ITweakValueReader
{
    private readonly IRegistryAccessor _registry;
    private readonly ITweakServiceControl _services;
    private readonly IPowerSettingControl? _power;
    private readonly IScheduledTaskControl? _tasks;

    public TweakValueReader(
        IRegistryAccessor registry,
        ITweakServiceControl services,
        IPowerSettingControl? power = null,
        IScheduledTaskControl? tasks = null)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _power = power;
        _tasks = tasks;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> ReadCurrentAsync(
        TweakDefinition tweak,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tweak);

        var lines = new List<string>();
        foreach (var op in tweak.Operations)
        {
            // Cancellation is checked between operations, so a cancelled read stops before the
            // next one and returns no partial list.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                lines.Add(await ReadOneAsync(op, cancellationToken).ConfigureAwait(false));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                lines.Add($"No se pudo leer el valor actual: {ex.Message}");
            }
        }

        return lines;
    }

    private async Task<string> ReadOneAsync(TweakOperation op, CancellationToken ct)
    {
        // Operation types not listed here still produce a line, which keeps the output aligned
        // with the operations.
        return op switch
        {
            RegistryValueOperation r => ReadRegistry(r),
            ServiceStartTypeOperation s => ReadService(s),
            ScheduledTaskStateOperation t => await ReadTaskAsync(t, ct).ConfigureAwait(false),
            PowerSettingOperation p => await ReadPowerAsync(p, ct).ConfigureAwait(false),
            _ => "Valor actual: sin lectura disponible para este tipo de cambio."
        };
    }

    private string ReadRegistry(RegistryValueOperation r)
    {
        // Misma normalización y mapeo de hives que usa la aplicación: los
        // valores se leen donde el motor sabe escribirlos, no de nuevo a mano.
        var keyPath = TweakChangeDescriber.HiveName(r.Hive) + "\\" + RegistryPair.Normalize(r.Path);
        var target = $"Registro {keyPath}\\{r.Name}";

        // Registry value names are matched case-insensitively. Checking names before reading
        // separates a missing value from one that exists but reads as null.
        if (!_registry.KeyExists(keyPath) || !_registry.GetValueNames(keyPath).Any(n => string.Equals(n, r.Name, StringComparison.OrdinalIgnoreCase)))
        {
            return target + ": no existe (Windows usa su valor por defecto)";
        }

        var current = _registry.GetValue(keyPath, r.Name);
        return target + ": " + Format(current);
    }

    private string ReadService(ServiceStartTypeOperation s)
    {
        var start = _services.GetStartType(s.ServiceName);
        return start is null
            ? $"Servicio {s.ServiceName}: no existe en este equipo"
            : $"Servicio {s.ServiceName}: inicio {start}";
    }

    private async Task<string> ReadTaskAsync(ScheduledTaskStateOperation t, CancellationToken ct)
    {
        if (_tasks is null)
        {
            return $"Tarea programada {t.TaskPath}: sin lectura disponible";
        }

        var enabled = await _tasks.GetEnabledAsync(t.TaskPath, ct).ConfigureAwait(false);
        // Null means the task wasn't found. This is distinct from disabled.
        var state = enabled is null ? "no existe en este equipo" : enabled.Value ? "activada" : "desactivada";
        return $"Tarea programada {t.TaskPath}: {state}";
    }

    private async Task<string> ReadPowerAsync(PowerSettingOperation p, CancellationToken ct)
    {
        if (_power is null)
        {
            return $"Plan de energía ({p.SettingGuid}): sin lectura disponible";
        }

        var scheme = await _power.GetActiveSchemeAsync(ct).ConfigureAwait(false);
        // With no active scheme, the reader is not called and the line reports the setting as
        // missing.
        var current = scheme is null ? null : await _power.ReadAsync(scheme, p.SubgroupGuid, p.SettingGuid, ct).ConfigureAwait(false);
        return current is PowerIndexes i
            ? $"Plan de energía activo ({p.SettingGuid}): enchufado {i.Ac}, batería {i.Dc}"
            : $"Plan de energía ({p.SettingGuid}): el ajuste no existe en este equipo";
    }

    /// <summary>
    /// Numbers use invariant culture so the text doesn't vary with locale. Binary data is written
    /// as hex, so bytes 0x01 0xAB print as "01AB". Multi-strings are joined with "; ".
    /// </summary>
    private static string Format(object? value) => value switch
    {
        null => "(vacío)",
        string s => $"\"{s}\"",
        byte[] b => Convert.ToHexString(b),
        string[] multi => string.Join("; ", multi),
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty
    };
}
