namespace JaldeZo.Ui.ViewModels;

/// <summary>Riesgo de terminar un proceso, según <see cref="CriticalProcessGuard"/>.</summary>
public enum ProcessKillRisk
{
    /// <summary>Se puede terminar con la confirmación normal.</summary>
    Allowed,
    /// <summary>Componente de la sesión de Windows: pide un aviso reforzado.</summary>
    SessionComponent,
    /// <summary>Nunca se termina.</summary>
    Protected,
}
