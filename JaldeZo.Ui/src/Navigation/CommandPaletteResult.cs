namespace JaldeZo.Ui.Navigation;

/// <summary>Un resultado de la paleta de comandos: la entrada y el título de su sección.</summary>
public sealed record CommandPaletteResult(NavItem Item, string SectionTitle);
