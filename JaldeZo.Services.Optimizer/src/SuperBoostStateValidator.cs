/*
 * Checks a deserialized Super Boost state against fixed caps and format rules and reports the
 * first failure as a message. TryValidate calls FirstError, which checks the header fields and
 * then chains the registry, process and affinity-engine list checks with ??, so the first non-null
 * message wins and later checks are skipped. Registry key and value name rules come from
 * SuperBoostRegistryPolicy, and IsValidProcess is public so each process can be checked on its
 * own.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Valida un estado persistido ANTES de confiar en él para escribir en el registro o reconducir el motor de
/// afinidad: solo se aceptan las claves permitidas por <see cref="SuperBoostRegistryPolicy"/> y listas de procesos
/// acotadas y con nombres sanos.
/// </summary>
internal static partial class SuperBoostStateValidator
{
    // Topes que acotan el consumo de memoria al cargar un estado hostil.
    private const int MaxTweaks = 512;
    private const int MaxProcesses = 64;
    private const int MaxListItems = 512;
    private const int MaxTextLength = 260;

    /// <summary>
    /// \z instead of $ means a trailing newline does not slip through the match.
    /// </summary>
    private static readonly Regex SnapshotId = new(@"^[A-Za-z0-9_\-]{1,100}\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex ProcessName = new(@"^[\w\-. ()\[\]]{1,128}\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly HashSet<string> Kinds = new(StringComparer.Ordinal)
    { nameof(RegistryValueKind.DWord), nameof(RegistryValueKind.QWord), nameof(RegistryValueKind.String), nameof(RegistryValueKind.ExpandString), nameof(RegistryValueKind.MultiString), nameof(RegistryValueKind.Binary) };

    public static bool TryValidate(SuperBoostPersistedState state, out string error)
    {
        // A null result becomes an empty message, so success is exactly an empty error.
        error = FirstError(state) ?? string.Empty;
        return error.Length == 0;
    }

    private static string? FirstError(SuperBoostPersistedState s)
    {
        if (s.SchemaVersion != SuperBoostPersistedState.CurrentSchemaVersion) return "Version de esquema no soportada.";
        // Null sections are rejected before anything below reads Original or counts a list.
        if (s.Original is null || s.PendingRegistry is null || s.Processes is null) return "Faltan secciones obligatorias.";
        // The empty check comes first because Regex.IsMatch throws on a null input.
        if (string.IsNullOrEmpty(s.SnapshotId) || !SnapshotId.IsMatch(s.SnapshotId)) return "Identificador de snapshot invalido.";
        if (s.Original.SnapshotId != s.SnapshotId) return "El snapshot del estado original no coincide.";
        // The scheme GUID only has to be real when a power change is still pending.
        if (s.PowerPending && s.Original.PowerSchemeGuid == Guid.Empty) return "GUID del plan de energia invalido.";

        // PendingRegistry and Original.RegistryTweaks follow the same rules, so both go through
        // TweaksError.
        return TweaksError(s.PendingRegistry) ?? TweaksError(s.Original.RegistryTweaks)
            ?? ProcessesError(s.Processes) ?? LassoError(s.Original.LassoSettings);
    }

    private static string? TweaksError(IReadOnlyList<SuperBoostRegistryTweakState> tweaks)
    {
        // The cap is checked before iterating, so a list of 513 entries fails without any entry
        // being examined.
        if (tweaks is null || tweaks.Count > MaxTweaks) return "Lista de valores de registro invalida o demasiado grande.";
        foreach (var t in tweaks)
        {
            // t?.KeyPath lets the message be built even when the entry itself is null.
            if (t is null || !SuperBoostRegistryPolicy.IsAllowedKey(t.KeyPath)) return "Clave de registro no permitida: '" + t?.KeyPath + "'.";
            if (!SuperBoostRegistryPolicy.IsValidValueName(t.ValueName)) return "Nombre de valor de registro invalido.";
            var valueError = ValueError(t);
            if (valueError is not null) return valueError;
        }
        return null;
    }

    private static string? ProcessesError(IReadOnlyList<SuperBoostProcessState> processes)
    {
        // There is no null check here because FirstError has already rejected a null Processes.
        if (processes.Count > MaxProcesses) return "Demasiados procesos registrados.";
        foreach (var p in processes)
        {
            // A single invalid process rejects the whole state.
            if (!IsValidProcess(p)) return "Proceso registrado invalido o con prioridad/afinidad invalida.";
        }
        return null;
    }

    // Todo proceso que el motor de afinidad va a reconducir debe pasar esta comprobación.
    public static bool IsValidProcess(SuperBoostProcessState? p) =>
        p is not null && p.ProcessId > 4 && !string.IsNullOrEmpty(p.ProcessName) && ProcessName.IsMatch(p.ProcessName)
        && Enum.IsDefined(p.OriginalPriority) && p.OriginalPriority != ProcessPriorityClass.RealTime
        && (p.OriginalAffinityMask is null || p.OriginalAffinityMask >= 0);

    private static string? LassoError(ProcessLassoSettings? lasso)
    {
        if (lasso is null) return "Falta la configuración del motor de afinidad (Process Lasso).";
        return TextListError(lasso.ExcludedProcesses) ?? TextListError(lasso.GameProcessNames);
    }

    private static string? TextListError(IReadOnlyList<string> list)
    {
        if (list is null || list.Count > MaxListItems) return "Lista de procesos invalida.";
        foreach (var item in list)
        {
            // A null item and one longer than 260 characters fail in the same way.
            if (item is null || item.Length > MaxTextLength) return "Nombre de proceso demasiado largo.";
        }
        return null;
    }
}
