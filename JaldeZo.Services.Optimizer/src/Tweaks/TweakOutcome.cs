namespace JaldeZo.Services.Optimizer.Tweaks;

/// <summary>Resultado de aplicar o revertir un ajuste.</summary>
public enum TweakOutcome
{
    /// <summary>Hecho.</summary>
    Applied,

    /// <summary>Hecho; requiere reiniciar.</summary>
    RequiresReboot,

    /// <summary>No se pudo.</summary>
    Failed,

    /// <summary>No aplica en este equipo.</summary>
    NotApplicable,

    /// <summary>El estado cambió desde que se aplicó; no se revirtió.</summary>
    StateChanged,

    /// <summary>Nombre que lee la interfaz para <see cref="RequiresReboot"/>.</summary>
    AppliedRequiresRestart = RequiresReboot,
}
