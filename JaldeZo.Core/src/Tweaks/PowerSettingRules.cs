using System.Text.RegularExpressions;

namespace JaldeZo.Core.Tweaks;

/// <summary>Reglas compartidas del plan de energía: qué ajustes están prohibidos y el formato de los GUID.</summary>
public static class PowerSettingRules
{
    // Un GUID en la forma 8-4-4-4-12, sea cual sea el dígito
    private static readonly Regex GuidFormat = new(
        @"^[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Subgrupo de los ajustes de batería, indultado entero: acciones y niveles críticos.</summary>
    private const string BatterySubgroup = "e73a048d-bf27-4f12-9731-8b2076e8891f";

    /// <summary>«Bloqueo de la consola cuando se apaga la pantalla» dentro del subgrupo de inicio de sesión.</summary>
    private const string ConsoleLockSetting = "8ec4b3a5-6868-48c2-be75-4f3044be88a7";

    /// <summary>«Equilibrio entre tiempo de espera y contraseña al reanudar», y su equivalente en consola.</summary>
    private static readonly string[] PasswordOnWake =
    [
        "fea3413e-7e05-4911-9a71-700331f1c294",
        "0e796bdb-100d-47d6-a2d5-f7d2daa51f51",
    ];

    /// <summary>Comprueba que una cadena tiene la forma de un GUID.</summary>
    public static bool IsGuid(string? value) => value is not null && GuidFormat.IsMatch(value);

    /// <summary>Los valores de energía no pueden ser negativos.</summary>
    public static bool IsValidValue(int value) => value >= 0;

    /// <summary>Nombre del ajuste prohibido, o <see langword="null"/> si se puede tocar.</summary>
    public static string? ForbiddenReason(string subgroup, string setting)
    {
        // The whole battery subgroup is refused, whatever the setting.
        if (Same(subgroup, BatterySubgroup))
            return "Acciones y niveles críticos de batería";

        // The console lock is checked by setting alone, whatever subgroup comes with it.
        if (Same(setting, ConsoleLockSetting))
            return "Bloqueo de la consola al apagar la pantalla";

        foreach (var protectedSetting in PasswordOnWake)
        {
            if (Same(setting, protectedSetting))
                return "Contraseña al reanudar";
        }

        // Anything not listed is allowed; the GUID format is checked separately by IsGuid.
        return null;
    }

    /// <summary>
    /// Only the incoming value is trimmed; the constants are stored lowercase and already trimmed.
    /// </summary>
    private static bool Same(string? a, string b) =>
        string.Equals(a?.Trim(), b, StringComparison.OrdinalIgnoreCase);
}
