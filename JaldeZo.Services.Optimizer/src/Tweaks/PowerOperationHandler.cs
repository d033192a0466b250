/*
 * Applies power-setting tweaks to whichever power scheme is active at the time, through
 * IPowerSettingControl. Each operation becomes two rollback entries, one for AC and one for DC.
 * Both share the target "scheme|subgroup|setting" and store their values as invariant decimal
 * text. UnavailableAsync checks shape, the active scheme and whether the setting exists, and
 * BuildEntriesAsync captures the original indexes before WriteAsync changes them. Restore and
 * position checks parse the target back and use the scheme stored there, not the one active now.
 */
using System.Globalization;
using JaldeZo.Core.Models;
using JaldeZo.Core.Tweaks;

namespace JaldeZo.Services.Optimizer.Tweaks;

/// <summary>
/// Ajuste de energía: el plan <b>activo</b> del momento, dos filas
/// gemelas (AC y DC — la invariante del motor), y la reaplicación del plan activo tras la
/// escritura para que el cambio surta efecto. El objetivo de la fila es
/// <c>"esquema|subgrupo|ajuste"</c>: la coalescencia conserva así la ponderación DC de un
/// portátil entre esquemas distintos.
/// </summary>
internal sealed class PowerOperationHandler : IExtraOperationHandler
{
    /// <summary>
    /// Returned by UnavailableAsync when IsWellFormed fails; the text names exactly the checks
    /// IsWellFormed applies.
    /// </summary>
    private const string InvalidMessage =
        "el ajuste de energía no tiene un formato válido (GUID de subgrupo y de ajuste, valores no negativos)";

    private readonly IPowerSettingControl _power;

    public PowerOperationHandler(IPowerSettingControl power)
    {
        _power = power;
    }

    public bool CanHandle(TweakOperation op) => op is PowerSettingOperation;

    public bool Owns(RollbackEntry entry) => entry.Kind == RollbackKind.PowerSetting;

    public string Describe(TweakOperation op) => "ajuste de energía";

    public string Label(RollbackEntry entry) => "El ajuste de energía";

    /// <summary>
    /// Returns null when the operation can run, otherwise a reason. The checks run in order: shape,
    /// then active scheme, then presence of the setting, so a malformed operation never reaches a
    /// powercfg query.
    /// </summary>
    public async Task<string?> UnavailableAsync(TweakOperation op, CancellationToken ct)
    {
        var powerOperation = (PowerSettingOperation)op;
        if (!IsWellFormed(powerOperation))
        {
            return InvalidMessage;
        }

        var active = await ActiveAsync(ct);
        if (active is null)
        {
            return "no se pudo determinar el plan de energía activo";
        }

        return await _power.ReadAsync(active, powerOperation.SubgroupGuid, powerOperation.SettingGuid, ct) is null
            ? "el plan de energía activo no tiene este ajuste"
            : null;
    }

    /// <summary>
    /// True only when both current indexes equal the requested ones. A missing active scheme or
    /// setting yields false. Example: current AC 3, DC 1 against requested AC 3, DC 0 gives false.
    /// </summary>
    public async Task<bool> MatchesAsync(TweakOperation op, CancellationToken ct)
    {
        var powerOperation = (PowerSettingOperation)op;
        var active = await ActiveAsync(ct);
        var current = active is null
            ? null
            : await _power.ReadAsync(active, powerOperation.SubgroupGuid, powerOperation.SettingGuid, ct);
        // The indexes are read as unsigned and cast to int here so they can be compared with the
        // operation's values.
        return current is { } indexes
               && (int)indexes.Ac == powerOperation.AcValue
               && (int)indexes.Dc == powerOperation.DcValue;
    }

    /// <summary>
    /// Covered needs pending entries for both AC and DC under the same target, compared
    /// case-insensitively; an AC row alone is not enough. The target uses the scheme active now, so
    /// rows recorded under another scheme do not cover.
    /// </summary>
    public async Task<bool> IsCoveredAsync(IReadOnlyCollection<RollbackEntry> pending, TweakOperation op, CancellationToken ct)
    {
        var powerOperation = (PowerSettingOperation)op;
        var active = await ActiveAsync(ct);
        if (active is null)
        {
            return false;
        }

        var target = TargetOf(active, powerOperation.SubgroupGuid, powerOperation.SettingGuid);
        bool Covers(string source) => pending.Any(e =>
            Owns(e) && string.Equals(e.Target, target, StringComparison.OrdinalIgnoreCase) && e.ValueKind == source);

        return Covers("AC") && Covers("DC");
    }

    /// <summary>
    /// Reads the current indexes before any write so the entries hold the real originals, and
    /// throws rather than returning an empty list. Example: current AC 20, DC 10 with requested AC
    /// 0, DC 5 gives AC "20"→"0" and DC "10"→"5".
    /// </summary>
    public async Task<IReadOnlyList<RollbackEntry>> BuildEntriesAsync(TweakOperation op, string sessionId, string origin, CancellationToken ct)
    {
        var powerOperation = (PowerSettingOperation)op;
        var active = await ActiveAsync(ct);
        var scheme = active ?? throw new InvalidOperationException("No se pudo determinar el plan de energía activo.");

        var current = await _power.ReadAsync(scheme, powerOperation.SubgroupGuid, powerOperation.SettingGuid, ct)
            ?? throw new InvalidOperationException("El plan activo no tiene este ajuste.");

        var target = TargetOf(scheme, powerOperation.SubgroupGuid, powerOperation.SettingGuid);
        return new[]
        {
            Entry(sessionId, origin, target, "AC", current.Ac, (uint)powerOperation.AcValue),
            Entry(sessionId, origin, target, "DC", current.Dc, (uint)powerOperation.DcValue)
        };
    }

    /// <summary>
    /// Writes only the sources whose index differs. If neither differs, nothing is written and no
    /// refresh follows.
    /// </summary>
    public async Task WriteAsync(TweakOperation op, CancellationToken ct)
    {
        var powerOperation = (PowerSettingOperation)op;
        var active = await ActiveAsync(ct);
        var scheme = active ?? throw new InvalidOperationException("No se pudo determinar el plan de energía activo.");

        var now = await _power.ReadAsync(scheme, powerOperation.SubgroupGuid, powerOperation.SettingGuid, ct)
            ?? throw new InvalidOperationException("El plan activo no tiene este ajuste.");

        var wrote = false;
        if ((int)now.Ac != powerOperation.AcValue)
        {
            await _power.WriteAsync(scheme, powerOperation.SubgroupGuid, powerOperation.SettingGuid, PowerSource.Ac, (uint)powerOperation.AcValue, ct);
            wrote = true;
        }

        if ((int)now.Dc != powerOperation.DcValue)
        {
            await _power.WriteAsync(scheme, powerOperation.SubgroupGuid, powerOperation.SettingGuid, PowerSource.Dc, (uint)powerOperation.DcValue, ct);
            wrote = true;
        }

        // /change requiere reaplicar el plan activo para surtir efecto en el momento; la
        // guarda active==scheme de RefreshAsync evita convertir un cambio de plan inactivo
        // en un /setactive colateral.
        if (wrote)
        {
            await _power.RefreshAsync(scheme, ct);
        }
    }

    /// <summary>
    /// Reads under the scheme stored in the entry, so a later change of active plan does not move
    /// the check. NewValue is compared first, so when both stored values are equal the result is
    /// AtNew. A missing setting gives Other.
    /// </summary>
    public async Task<EntryPosition> PositionOfAsync(RollbackEntry entry, CancellationToken ct)
    {
        var (scheme, sub, setting, source) = Parse(entry);
        var current = await _power.ReadAsync(scheme, sub, setting, ct);
        if (current is null)
        {
            return EntryPosition.Other;
        }

        var text = current.Value.Of(source).ToString(CultureInfo.InvariantCulture);
        return text == entry.NewValue
            ? EntryPosition.AtNew
            : text == entry.OriginalValue ? EntryPosition.AtOriginal : EntryPosition.Other;
    }

    public async Task RestoreAsync(RollbackEntry entry, CancellationToken ct)
    {
        var (scheme, sub, setting, source) = Parse(entry);
        // NumberStyles.None accepts only plain digits: a sign, spaces or separators in the journal
        // value make the restore throw.
        if (!uint.TryParse(entry.OriginalValue, NumberStyles.None, CultureInfo.InvariantCulture, out var original))
        {
            throw new InvalidOperationException("Valor original de energía no válido en el journal.");
        }

        await _power.WriteAsync(scheme, sub, setting, source, original, ct);
        // Refreshes after each restored entry; RefreshAsync reapplies only if this scheme is still
        // the active one.
        await _power.RefreshAsync(scheme, ct);
    }

    private static bool IsWellFormed(PowerSettingOperation op) =>
        PowerSettingRules.IsGuid(op.SubgroupGuid) && PowerSettingRules.IsGuid(op.SettingGuid)
        && PowerSettingRules.IsValidValue(op.AcValue) && PowerSettingRules.IsValidValue(op.DcValue);

    /// <summary>
    /// Any reply that is not a GUID, including null, becomes null, which every caller treats as no
    /// active scheme.
    /// </summary>
    private async Task<string?> ActiveAsync(CancellationToken ct)
    {
        var scheme = await _power.GetActiveSchemeAsync(ct);
        return PowerSettingRules.IsGuid(scheme) ? scheme : null;
    }

    /// <summary>
    /// Example: scheme S, subgroup G and setting T give "S|G|T". Parse splits on the same
    /// separator.
    /// </summary>
    private static string TargetOf(string scheme, string sub, string setting) => $"{scheme}|{sub}|{setting}";

    /// <summary>
    /// ExistedBefore is always true because entries are only built after the setting was read
    /// successfully.
    /// </summary>
    private static RollbackEntry Entry(string sessionId, string origin, string target, string source, uint before, uint after) => new()
    {
        SessionId = sessionId,
        Origin = origin,
        Kind = RollbackKind.PowerSetting,
        Target = target,
        ValueKind = source,
        ExistedBefore = true,
        OriginalValue = before.ToString(CultureInfo.InvariantCulture),
        NewValue = after.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Inverse of TargetOf plus ValueKind. It needs exactly three GUID parts and a ValueKind of
    /// exactly "AC" or "DC", compared case-sensitively, or it throws.
    /// </summary>
    private static (string Scheme, string Sub, string Setting, PowerSource Source) Parse(RollbackEntry entry)
    {
        var parts = entry.Target.Split('|');
        if (parts.Length != 3 || !parts.All(PowerSettingRules.IsGuid)
            || entry.ValueKind is not ("AC" or "DC"))
        {
            throw new InvalidOperationException("Entrada de energía no válida en el journal.");
        }

        return (parts[0], parts[1], parts[2], entry.ValueKind == "AC" ? PowerSource.Ac : PowerSource.Dc);
    }
}
