using System;
using System.Diagnostics;
using JaldeZo.Core.Models;

namespace JaldeZo.Ui.ViewModels;

/// <summary>
/// Decide — de forma PURA, sin WMI ni efectos de sistema — cuánto CPU dedica Lasso Path Reviser
/// a cada proceso en función del perfil de energía activo. Con un perfil Eco no se sobrecarga el
/// chip; con Gamer se le da todo a los P-Cores y prioridad alta.
/// </summary>
public static class LassoIntelligence
{
    private const int LowCapThreshold = 75;
    private const int FullCap = 100;

    /// <summary>
    /// Pure mapping from power plan to priority and boost; a null profile throws, and any plan that
    /// is neither Eco nor Balanced falls through to Gamer.
    /// </summary>
    public static LassoDecision Decide(PowerProfileInfo profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // Order matters: Eco is tested first, so a Power Saver plan or a cap of 75 or less wins
        // even if the name also says "Balanced".
        if (IsEco(profile))
        {
            return new LassoDecision(LassoMode.Eco, ProcessPriorityClass.Normal, ForegroundBoost: false,
                "Inteligencia Eco: Foreground Boost desactivado y prioridad en 'Normal' para evitar consumo y mantener el equipo frío.");
        }

        if (IsBalanced(profile))
        {
            return new LassoDecision(LassoMode.Balanced, ProcessPriorityClass.AboveNormal, ForegroundBoost: true,
                "Inteligencia Equilibrada: Boost ajustado a 'Por encima de lo normal' (respuesta ágil sin voltajes turbo excesivos).");
        }

        // Reached only when the type is not Balanced or PowerSaver, the cap is 100 or above and
        // the name has no Eco or Balanced keyword.
        return new LassoDecision(LassoMode.Gamer, ProcessPriorityClass.High, ForegroundBoost: true,
            "Modo Gamer: Prioridad Alta y ruteo a P-Cores activados para mínimo input lag en juegos.");
    }

    private static bool IsEco(PowerProfileInfo profile)
    {
        return profile.ProfileType == PowerProfileType.PowerSaver ||
               profile.MaxProcessorState <= LowCapThreshold ||
               profile.Name.Contains("Eco", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsBalanced(PowerProfileInfo profile)
    {
        return profile.ProfileType == PowerProfileType.Balanced ||
               (profile.MaxProcessorState > LowCapThreshold && profile.MaxProcessorState < FullCap) ||
               profile.Name.Contains("Equilibrado", StringComparison.OrdinalIgnoreCase) ||
               profile.Name.Contains("Balanced", StringComparison.OrdinalIgnoreCase);
    }
}
