namespace JaldeZo.Services.Optimizer.Tweaks;

/// <summary>Estado real de un ajuste: ¿aplicado, sin aplicar, a medias o no se sabe?</summary>
public enum TweakState
{
    /// <summary>Está aplicado por completo.</summary>
    Applied,

    /// <summary>No está aplicado.</summary>
    NotApplied,

    /// <summary>Hay parte aplicada y parte no.</summary>
    Partial,

    /// <summary>No aplica con método probado en este equipo. No es un error.</summary>
    NotApplicable,

    /// <summary>No se pudo determinar.</summary>
    Unknown,

    /// <summary>Nombre que lee la interfaz para <see cref="Applied"/>.</summary>
    Active = Applied,

    /// <summary>Nombre que lee la interfaz para <see cref="NotApplied"/>.</summary>
    Inactive = NotApplied,

    /// <summary>Nombre que lee la interfaz para <see cref="Unknown"/>.</summary>
    Unavailable = Unknown,
}

/// <summary>
/// Estado real de un ajuste en este equipo, leído de la máquina y no del estado
/// recordado por la app (contrato <c>ITweakEngine</c>).
/// </summary>
public sealed record TweakStateResult(TweakState State, string Reason)
{
    /// <summary>
    /// The reason is left empty; only NotApplicable and Unknown carry text.
    /// </summary>
    public static TweakStateResult Of(TweakState state) => new(state, string.Empty);

    public static TweakStateResult NotApplicable(string reason) =>
        new(TweakState.NotApplicable, reason);
}
