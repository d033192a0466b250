namespace JaldeZo.Ui.Platform;

/// <summary>Resultado de terminar un proceso comprobando antes que sigue siendo el mismo.</summary>
public enum ProcessKillOutcome
{
    /// <summary>Era el mismo proceso y se terminó.</summary>
    Killed,

    /// <summary>Ya no estaba en ejecución.</summary>
    NotRunning,

    /// <summary>El PID lo usa ahora otro proceso: no se tocó.</summary>
    IdentityChanged,

    /// <summary>No se pudo leer su identidad: no se tocó.</summary>
    Unverifiable,
}
