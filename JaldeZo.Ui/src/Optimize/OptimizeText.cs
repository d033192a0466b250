/*
 * Supplies the Spanish display text for tweak categories and risk levels, the fixed order in which
 * category sections appear, and a normalizer that makes search text comparable regardless of
 * accents, case and surrounding spaces.
 */
using System.Collections.Generic;
using JaldeZo.Core.Tweaks;

namespace JaldeZo.Ui.Optimize;

/// <summary>
/// Textos y ordenación del módulo Optimización (ES).
/// </summary>
public static class OptimizeText
{
    /// <summary>Orden de secciones.</summary>
    public static IReadOnlyList<TweakCategory> CategoryOrder { get; } =
    [
        TweakCategory.Privacy,
        TweakCategory.Background,
        TweakCategory.Gaming,
        TweakCategory.CpuMemory,
        TweakCategory.Power,
        TweakCategory.Network,
        TweakCategory.InputDevices,
        TweakCategory.Storage,
        TweakCategory.Explorer,
        TweakCategory.Security
    ];

    /// <summary>
    /// Any category without a case here falls back to its enum name, so a new category shows
    /// untranslated instead of throwing.
    /// </summary>
    public static string CategoryLabel(TweakCategory category) => category switch
    {
        TweakCategory.Privacy => "Privacidad",
        TweakCategory.Background => "Segundo plano y servicios",
        TweakCategory.Gaming => "Juegos",
        TweakCategory.CpuMemory => "Procesador y memoria",
        TweakCategory.Power => "Energía",
        TweakCategory.Network => "Red",
        TweakCategory.InputDevices => "Teclado y periféricos",
        TweakCategory.Storage => "Almacenamiento",
        TweakCategory.Explorer => "Explorador y escritorio",
        TweakCategory.Security => "Seguridad",
        _ => category.ToString()
    };

    /// <summary>
    /// Unmapped risk values fall back to the enum name, as category labels do.
    /// </summary>
    public static string RiskLabel(TweakRisk risk) => risk switch
    {
        TweakRisk.Safe => "Seguro",
        TweakRisk.Caution => "Precaución",
        TweakRisk.Risky => "Riesgoso",
        _ => risk.ToString()
    };

    /// <summary>Minúsculas y sin acentos, para comparar sin distinguirlos.</summary>
    public static string Normalize(string? text)
    {
        // Null, empty or whitespace-only input yields an empty string, so callers can compare
        // results without null checks.
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        // FormD splits each accented letter into its base letter plus a combining mark, for
        // example "í" into "i" and U+0301.
        var formD = text.Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(formD.Length);
        foreach (var c in formD)
        {
            // Dropping the non-spacing marks removes the accents, so "Energía" keeps only
            // "Energia".
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        }
        // The text is recomposed to FormC and lowercased with invariant rules, so the result does
        // not depend on the current culture; "  Energía " becomes "energia".
        return sb.ToString().Normalize(System.Text.NormalizationForm.FormC).ToLowerInvariant().Trim();
    }
}
