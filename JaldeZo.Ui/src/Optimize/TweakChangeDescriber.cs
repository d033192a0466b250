/*
 * Turns each tweak operation into a one-line Spanish description of the target it touches and the
 * value it leaves. Operation types that aren't matched fall back to their type name.
 */
using System.Globalization;
using JaldeZo.Core.Tweaks;

namespace JaldeZo.Ui.Optimize;

public static class TweakChangeDescriber
{
    public static string Describe(TweakOperation operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        return operation switch
        {
            RegistryValueOperation r =>
                $"Registro {HiveName(r.Hive)}\\{r.Path}\\{r.Name}: pasa a {FormatValue(r)} ({KindName(r.Kind)})",
            RegistryKeyDeleteOperation d =>
                $"Registro {HiveName(d.Hive)}\\{d.Path}: se elimina la clave",
            ServiceStartTypeOperation s =>
                $"Servicio {s.ServiceName}: el tipo de inicio pasa a {StartName(s.StartType)}",
            ScheduledTaskStateOperation t =>
                $"Tarea programada {t.TaskPath}: se {(t.Enabled ? "activa" : "desactiva")}",
            PowerSettingOperation p =>
                $"Plan de energía ({p.SettingGuid}): enchufado pasa a {p.AcValue}, con batería pasa a {p.DcValue}",
            _ => $"Cambio de sistema ({operation.GetType().Name})"
        };
    }

    /// <summary>
    /// Any hive other than CurrentUser is shown as HKLM.
    /// </summary>
    internal static string HiveName(RegistryHive hive) => hive == RegistryHive.CurrentUser ? "HKCU" : "HKLM";

    /// <summary>
    /// Any kind not listed is labelled binary.
    /// </summary>
    private static string KindName(RegistryValueKindEx kind) => kind switch
    {
        RegistryValueKindEx.DWord => "DWORD",
        RegistryValueKindEx.QWord => "QWORD",
        RegistryValueKindEx.String => "texto",
        RegistryValueKindEx.ExpandString => "texto expandible",
        RegistryValueKindEx.MultiString => "texto múltiple",
        _ => "binario"
    };

    /// <summary>
    /// Bytes become uppercase hex with no separators, so {0x01, 0xAB} gives "01AB". Numbers use the
    /// invariant culture, so 1.5 prints with a dot whatever the UI culture. A null value shows as
    /// "(vacío)".
    /// </summary>
    private static string FormatValue(RegistryValueOperation r) => r.Value switch
    {
        string s => $"\"{s}\"",
        byte[] bytes => Convert.ToHexString(bytes),
        string[] strings => string.Join("; ", strings),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        null => "(vacío)",
        _ => r.Value.ToString() ?? string.Empty
    };

    /// <summary>
    /// Any start kind not listed is shown as disabled.
    /// </summary>
    private static string StartName(ServiceStartKind kind) => kind switch
    {
        ServiceStartKind.Automatic => "Automático",
        ServiceStartKind.Manual => "Manual",
        ServiceStartKind.AutomaticDelayed => "Automático (retrasado)",
        _ => "Deshabilitado"
    };
}
