namespace JaldeZo.Ui.ZeroMode;

/// <summary>Cómo terminó un proceso en el Modo Cierre Cero.</summary>
public enum ZeroModeOutcome
{
    /// <summary>Se cerró al pedírselo (o ya no estaba).</summary>
    Closed,
    /// <summary>Se forzó su cierre.</summary>
    ForcedClosed,
    /// <summary>Se conservó abierto.</summary>
    Protected,
    /// <summary>Sigue abierto tras la espera.</summary>
    StillOpen,
    /// <summary>No responde.</summary>
    NotResponding,
    /// <summary>Windows no permitió cerrarlo o no se pudo verificar.</summary>
    Failed,
    /// <summary>No se llegó a intentar (cancelado).</summary>
    NotAttempted,
}
