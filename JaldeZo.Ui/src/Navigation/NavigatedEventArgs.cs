namespace JaldeZo.Ui.Navigation;

/// <summary>Datos de una navegación completada.</summary>
public sealed class NavigatedEventArgs : EventArgs
{
    public NavigatedEventArgs(NavItem item) => Item = item ?? throw new ArgumentNullException(nameof(item));

    /// <summary>Entrada abierta.</summary>
    public NavItem Item { get; }
}
