using System.Globalization;

namespace JaldeZo.Services.Hardware.Diagnostics;

/// <summary>
/// Reads the mouse input queue size values from the registry
/// (<c>MouseDataQueueSize</c> under <c>mouclass\Parameters</c> and
/// <c>mouhid\Parameters</c>). Read-only: the probe never writes them; Windows
/// uses 100 by default when they are absent.
/// </summary>
public sealed record MouseQueueSettings(int? MouclassValue, int? MouhidValue, string? Warning = null)
{
    /// <summary>
    /// Default queue size Windows uses when MouseDataQueueSize values are absent.
    /// </summary>
    public const int DefaultQueueSize = 100;

    public const string ValueName = "MouseDataQueueSize";
    public const string MouclassKey = @"SYSTEM\CurrentControlSet\Services\mouclass\Parameters";
    public const string MouhidKey = @"SYSTEM\CurrentControlSet\Services\mouhid\Parameters";

    /// <summary>
    /// Value in effect for the HID mouse stack (mouclass). Defaults to 100 when the
    /// registry value is absent.
    /// </summary>
    public int EffectiveMouclass => MouclassValue ?? DefaultQueueSize;

    /// <summary>
    /// Reads both values. <paramref name="reader"/> receives (key path, value name)
    /// and returns the raw value (int, uint…) or null when absent; the service wires
    /// it to HKLM so the tests stay platform-independent and read-only by design.
    /// </summary>
    public static MouseQueueSettings Read(Func<string, string, object?> reader)
    {
        // A null reader throws at once instead of being caught below as a registry failure.
        ArgumentNullException.ThrowIfNull(reader);
        try
        {
            // The mouclass value is read before mouhid; if either read throws, both come back null
            // together with the warning.
            return new MouseQueueSettings(
                ToDword(reader(MouclassKey, ValueName)),
                ToDword(reader(MouhidKey, ValueName)));
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return new MouseQueueSettings(null, null, $"No se pudo leer el registro: {exception.Message}");
        }
    }

    public static MouseQueueSettings ReadFromRegistry() => Read(ReadHklmValue);

    public IReadOnlyList<string> Describe()
    {
        var lines = new List<string>
        {
            "Cola de entrada del ratón (registro, solo lectura; la sonda NUNCA modifica el registro):",
            @"  mouclass\Parameters\" + ValueName + ": " + Format(MouclassValue),
            @"  mouhid\Parameters\" + ValueName + ": " + Format(MouhidValue),
        };
        if (Warning is not null)
        {
            lines.Add("  Aviso: " + Warning);
        }

        return lines;
    }

    private static string Format(int? value) =>
        value is { } v ? v.ToString(CultureInfo.InvariantCulture) : $"no definido (Windows usa {DefaultQueueSize} por defecto)";

    /// <summary>
    /// Only positive DWORDs count; zero, negatives, values above int.MaxValue and non-integer types
    /// become null, which then shows as the Windows default of 100.
    /// </summary>
    private static int? ToDword(object? raw) => raw switch
    {
        int value when value > 0 => value,
        uint value when value > 0 && value <= int.MaxValue => (int)value,
        _ => null,
    };

    private static object? ReadHklmValue(string subKey, string name)
    {
#pragma warning disable CA1416 // guarded below: HKLM exists on Windows only
        // Off Windows the value reads as absent instead of throwing, so callers see the default.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        // Opened read-only, so the probe cannot write to the key; a missing key yields null.
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKey, writable: false);

        return key?.GetValue(name);
#pragma warning restore CA1416
    }
}
