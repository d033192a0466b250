namespace JaldeZo.Ui.Platform;

/// <summary>
/// Acciones que atiende el menú de la bandeja: los tres modos, alternar el motor, abrir la
/// ventana principal y salir.
/// </summary>
public sealed record TrayMenuActions(
    Action EcoMode,
    Action BalancedMode,
    Action GamerMode,
    Action ToggleEngine,
    Action Open,
    Action Exit);
