using Microsoft.Win32;
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Lee el estado aplicado de cada ajuste del debloat: si el valor que aplica el ajuste está
/// presente y correcto, el ajuste se da por aplicado. No escribe nada.
/// </summary>
internal sealed class DebloatStatusReader
{
    private readonly IRegistryAccessor _registry;

    public DebloatStatusReader(IRegistryAccessor registry)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    /// <summary>
    /// Estado aplicado de un ajuste. Cualquier error de lectura (una clave sin acceso, un valor
    /// raro) cae en "no aplicado" en vez de detener la carga de los ajustes: el panel debe poder
    /// mostrarse entero aunque una lectura falle. Solo la cancelación pasa.
    /// </summary>
    public DebloatItemStatus Read(string key)
    {
        try
        {
            // Any read error counts as "not applied" so one bad key doesn't blank the whole panel.
            return ReadCore(key);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return DebloatItemStatus.NotApplied;
        }
    }

    private DebloatItemStatus ReadCore(string key)
    {
        switch (key)
        {
            case "telemetry.location_sensor":
                // Either shape counts: the user-level consent value or the machine policy.
                return Either(
                    Text(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location", "Value") == "Deny",
                    Text(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\LocationAndSensors", "DisableLocation") == "1");

            case "telemetry.advertising_id":
                return From(Text(@"HKCU\Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled") == "0");

            case "telemetry.ceip_tasks":
                return From(Text(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry") == "0");

            case "ai.copilot_button":
                return Either(
                    Text(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "ShowCopilotButton") == "0",
                    Text(@"HKCU\Software\Policies\Microsoft\Windows\WindowsCopilot", "TurnOffWindowsCopilot") == "1");

            case "ai.windows_recall":
                return From(Text(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsAI", "DisableAIDataAnalysis") == "1");

            case "ai.bing_start_search":
                return Either(
                    Text(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Search", "BingSearchEnabled") == "0",
                    Text(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\Windows Search", "DisableWebSearch") == "1");

            case "animations.responsive_windows":
                return Either(
                    Text(@"HKCU\Control Panel\Desktop", "MenuShowDelay") == "0",
                    Text(@"HKCU\Control Panel\Desktop\WindowMetrics", "MinAnimate") == "0");

            case "animations.classic_context_menu":
                // This tweak is detected by the key's presence, not a value, so an empty
                // InprocServer32 key counts as applied.
                return From(_registry.KeyExists(@"HKCU\Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32"));
        }

        // Keys with no case and no service mapping read as not applied rather than throwing.
        return DebloatTweakTables.ServiceKeyToServiceName.TryGetValue(key, out string? serviceName)
            ? ReadService(serviceName)
            : DebloatItemStatus.NotApplied;
    }

    private DebloatItemStatus ReadService(string serviceName)
    {
        string? start = Text($@"HKLM\SYSTEM\CurrentControlSet\Services\{serviceName}", "Start");
        // A missing Start value (including a nonexistent service) counts as applied: there is
        // nothing left running to disable.
        return start is null || start == "4"
            ? DebloatItemStatus.Applied
            : DebloatItemStatus.NotApplied;
    }

    /// <summary>
    /// Comparisons are on the string form, so DWORD 0 and the string "0" both match "0".
    /// </summary>
    private string? Text(string keyPath, string valueName) => _registry.GetValue(keyPath, valueName)?.ToString();

    private static DebloatItemStatus From(bool applied) => applied ? DebloatItemStatus.Applied : DebloatItemStatus.NotApplied;

    private static DebloatItemStatus Either(bool a, bool b) => From(a || b);
}
