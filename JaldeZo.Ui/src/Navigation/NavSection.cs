namespace JaldeZo.Ui.Navigation;

/// <summary>
/// Grupo colapsable del panel lateral (INICIO, RENDIMIENTO, etc.). Expander único:
/// al abrir uno se cierran los demás. Cada sección agrupa sus entradas en
/// <see cref="Items"/> en lugar de mezclar grupos y entradas en una sola lista.
/// Es solo datos: no conoce la forma visual concreta del panel.
/// </summary>
public sealed record NavSection(
    string Id,
    string Title,
    IReadOnlyList<NavItem> Items);
