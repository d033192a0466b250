/*
 * Maps Core status enums and a few flags to Spanish display strings for the UI, one static switch
 * expression per type. Every enum switch ends in a discard arm returning "Desconocido", so a value
 * with no arm shows that label instead of throwing. The class keeps no state. DetectElevation is
 * the only member that queries the system rather than mapping a value.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Ui.ViewModels;

/// <summary>
/// Human-readable (Spanish, for the UI) labels for the Core result/status enums. UI-owned on purpose:
/// Core enums never carry display strings.
/// </summary>
public static class SpanishLabels
{
    /// <summary>
    /// Four named statuses get labels; any other value, including an integer cast to the enum,
    /// reads "Desconocido".
    /// </summary>
    public static string Network(NetworkOverallStatus status) => status switch
    {
        NetworkOverallStatus.Healthy => "Saludable",
        NetworkOverallStatus.Degraded => "Degradada",
        NetworkOverallStatus.NoConnectivity => "Sin conexión",
        NetworkOverallStatus.HasIssues => "Con errores",
        _ => "Desconocido",
    };

    /// <summary>
    /// Only two outcomes: true gives "En línea", false gives "Sin conexión".
    /// </summary>
    public static string Internet(bool online) => online ? "En línea" : "Sin conexión";

    /// <summary>
    /// Nine named statuses each map to their own label; the discard arm catches the rest.
    /// </summary>
    public static string Repair(RepairStatus status) => status switch
    {
        RepairStatus.Success => "Completado",
        RepairStatus.CompletedWithWarnings => "Completado con advertencias",
        RepairStatus.Failed => "Falló",
        RepairStatus.NoProblems => "Sin problemas",
        RepairStatus.RestartRequired => "Requiere reinicio",
        RepairStatus.Cancelled => "Cancelado",
        RepairStatus.RequiresAdmin => "Requiere administrador",
        RepairStatus.NeedsAttention => "Requiere atención",
        RepairStatus.CorruptoNoRecuperable => "Corrupción no recuperable",
        _ => "Desconocido",
    };

    /// <summary>
    /// Member names are used exactly as the Core enum declares them.
    /// </summary>
    public static string Activation(ActivationStatus status) => status switch
    {
        ActivationStatus.Licensed => "Activada",
        ActivationStatus.Unlicensed => "Sin activar",
        ActivationStatus.OutOfGraceTimeReunningGrace => "Período de gracia",
        ActivationStatus.OutOfToleranceTimeInGrace => "Bloqueada",
        _ => "Desconocido",
    };

    public static string LicenseKind(LicenseType type) => type switch
    {
        LicenseType.Retail => "Minorista",
        LicenseType.OEM_SLP => "OEM",
        LicenseType.Volume => "Por volumen",
        LicenseType.KMS => "Digital",
        _ => "Desconocido",
    };

    /// <summary>
    /// Five levels map one to one, e.g. Critical gives "Malicioso".
    /// </summary>
    public static string Threat(ProcessThreatLevel level) => level switch
    {
        ProcessThreatLevel.Safe => "Seguro",
        ProcessThreatLevel.Low => "Bajo",
        ProcessThreatLevel.Medium => "Medio",
        ProcessThreatLevel.High => "Alto",
        ProcessThreatLevel.Critical => "Malicioso",
        _ => "Desconocido",
    };

    /// <summary>
    /// Status-bar label for elevation, e.g. "Administrador: activo" when running elevated, "Administrador:
    /// no" when not.
    /// </summary>
    public static string Administrator(bool isElevated) => isElevated
        ? "Administrador: activo"
        : "Administrador: no";

    // Role-membership check for the current Windows identity; false when it can't be determined.
    internal static bool DetectElevation()
    {
        // Any exception while reading the identity or its roles returns false, so an unknown state
        // counts as not elevated.
        try
        {
            // The identity is disposed when the try block exits.
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(identity);
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
