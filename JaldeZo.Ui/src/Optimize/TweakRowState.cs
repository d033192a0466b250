namespace JaldeZo.Ui.Optimize;

/// <summary>
/// Lo que se le cuenta a la persona sobre el estado actual de un ajuste en su PC.
///
/// Comprobando → Activo / Inactivo / Parcial cuando la detección es fiable;
/// No aplicable solo si el ajuste no procede en esta edición o hardware (caso aparte);
/// No disponible si la detección falló (Unknown) — nunca se inventa un estado.
/// </summary>
public enum TweakRowState
{
    /// <summary>
    /// Checking is the first member and so has the value zero. A new row's state field therefore
    /// starts here without being assigned, which matches the initial "Comprobando..." text.
    /// </summary>
    Checking,
    Loading = Checking,
    Active,
    Inactive,
    Partial,
    NotApplicable,
    Unavailable
}
