/*
 * Defines forbidden targets as a reason paired with a predicate over a TweakOperation, and builds
 * the fixed list of them. Each entry first checks the operation's concrete type. It then tests a
 * registry value name, a registry path fragment or a service name, or it hands off to
 * ScheduledTaskPath.ForbiddenReason or PowerSettingRules.ForbiddenReason. All name and path
 * comparisons ignore case. An operation of a type that an entry does not test never matches that
 * entry.
 */
namespace JaldeZo.Core.Tweaks;

/// <summary>Objetivo que ningún tweak puede tocar, sea cual sea su nivel de riesgo.</summary>
public sealed record ForbiddenTarget(string Reason, Func<TweakOperation, bool> Matches);

/// <summary>El catálogo negro: registro, servicios y tareas que no se retoca nunca.</summary>
internal static class ForbiddenTargetList
{
    /// <summary>
    /// Path fragments are compared after slashes become backslashes, so a path like
    /// "SOFTWARE/Policies/Microsoft/Windows Defender/Exclusions/Paths" still contains this one.
    /// </summary>
    private const string DefenderExclusions = @"Windows Defender\Exclusions";
    /// <summary>
    /// The exclusions entry uses this fragment only for key deletions, so writing a value under
    /// this key is not caught by that entry.
    /// </summary>
    private const string DefenderRealTime = @"Windows Defender\Real-Time Protection";

    /// <summary>Lista canónica, que también usa el dueño del catálogo.</summary>
    internal static IReadOnlyList<ForbiddenTarget> Build() =>
    [
        ByValueName("Defender en tiempo real: DisableRealtimeMonitoring", "DisableRealtimeMonitoring"),
        ByValueName("Defender: DisableAntiSpyware", "DisableAntiSpyware"),
        ByValueName("Defender: DisableBehaviorMonitoring", "DisableBehaviorMonitoring"),
        ByValueName("Defender: DisableIOAVProtection", "DisableIOAVProtection"),
        new("Exclusiones de Defender", op =>
            PathContains(op, DefenderExclusions) || KeyDeleteContains(op, DefenderRealTime)),
        ByValueName("Firewall: EnableFirewall", "EnableFirewall"),
        ByValueName("UAC: EnableLUA", "EnableLUA"),
        new("UAC: ConsentPromptBehaviorAdmin en 0", op =>
            op is RegistryValueOperation r
            && Is(r.Name, "ConsentPromptBehaviorAdmin")
            && IsZero(r.Value)),
        ByValueName("Actualizaciones de seguridad: NoAutoUpdate", "NoAutoUpdate"),
        new("Archivo de paginación vaciado: PagingFiles", op =>
            op is RegistryValueOperation r && Is(r.Name, "PagingFiles") && IsEmpty(r.Value)),
        new("Servicios de Defender y firewall", op =>
            op is ServiceStartTypeOperation s
            && (Is(s.ServiceName, "WinDefend") || Is(s.ServiceName, "MpsSvc"))),
        new("Tareas de Defender, Windows Update o seguridad", op =>
            op is ScheduledTaskStateOperation t && ScheduledTaskPath.ForbiddenReason(t.TaskPath) is not null),
        new("Ajustes de energía que quitan el bloqueo o la protección (batería crítica, bloqueo de consola, contraseña al reanudar)", op =>
            op is PowerSettingOperation p && PowerSettingRules.ForbiddenReason(p.SubgroupGuid, p.SettingGuid) is not null),
    ];

    /// <summary>
    /// The match depends only on the value name, whatever the hive, path or value, so writing
    /// EnableLUA is blocked even when the value is 1.
    /// </summary>
    private static ForbiddenTarget ByValueName(string reason, string name) =>
        new(reason, op => op is RegistryValueOperation r && Is(r.Name, name));

    /// <summary>
    /// Only the operation's side is trimmed and may be null, and null never matches, so " EnableLUA
    /// " matches but a missing name does not.
    /// </summary>
    private static bool Is(string? a, string b) =>
        string.Equals(a?.Trim(), b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null path becomes empty and so contains no non-empty fragment, and forward slashes from
    /// JSON paths are turned into backslashes before the search.
    /// </summary>
    private static bool Has(string? path, string fragment) =>
        (path ?? string.Empty).Replace('/', '\\').Contains(fragment, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only registry value writes and key deletions carry a path here, and every other operation
    /// type gives false.
    /// </summary>
    private static bool PathContains(TweakOperation op, string fragment) =>
        op switch
        {
            RegistryValueOperation r => Has(r.Path, fragment),
            RegistryKeyDeleteOperation k => Has(k.Path, fragment),
            _ => false,
        };

    /// <summary>
    /// Unlike PathContains, this ignores value writes and matches only the deletion of a key whose
    /// path contains the fragment.
    /// </summary>
    private static bool KeyDeleteContains(TweakOperation op, string fragment) =>
        op is RegistryKeyDeleteOperation k && Has(k.Path, fragment);

    /// <summary>
    /// Only boxed int, uint, long or ulong can count as zero, so a string "0" or any other type
    /// returns false and the ConsentPromptBehaviorAdmin entry does not fire.
    /// </summary>
    private static bool IsZero(object? v) => v switch
    {
        int i => i == 0,
        uint u => u == 0,
        long l => l == 0,
        ulong ul => ul == 0,
        _ => false,
    };

    /// <summary>
    /// An empty string sequence counts as empty, because All returns true when there are no items,
    /// and so does a list whose items are all blank; other types such as byte arrays give false.
    /// </summary>
    private static bool IsEmpty(object? v) => v switch
    {
        null => true,
        string s => string.IsNullOrWhiteSpace(s),
        IEnumerable<string> list => list.All(string.IsNullOrWhiteSpace),
        _ => false,
    };
}
