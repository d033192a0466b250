using JaldeZo.Core.Tweaks;

namespace JaldeZo.Services.Optimizer.Tweaks;

/// <summary>Datos del equipo que deciden si un ajuste es aplicable.</summary>
public interface ISystemProfile
{
    /// <summary>Número de compilación de Windows.</summary>
    int WindowsBuild { get; }

    /// <summary>True en ediciones Pro/Enterprise/Education.</summary>
    bool IsProEdition { get; }

    /// <summary>True si el proceso corre elevado.</summary>
    bool IsAdministrator { get; }

    /// <summary>Hardware detectado, o null si no se pudo detectar.</summary>
    HardwareConditions? DetectedHardware { get; }
}
