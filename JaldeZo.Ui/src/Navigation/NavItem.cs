namespace JaldeZo.Ui.Navigation;

/// <summary>
/// Entrada del grupo de navegación de primer nivel. El orden de aparición en el
/// panel es el propio orden de las secciones (<see cref="NavSection"/>) registradas
/// en <see cref="NavigationCatalog"/>; <see cref="SectionId"/> identifica a
/// qué grupo pertenece esta entrada. Apunta a una vista por su clave ViewModel,
/// no al tipo de la vista: la canalización XAML <c>Page → View</c> vive en
/// <c>MainWindow</c> y no debe filtrarse al catálogo.
/// <para>
/// Junto a la navegación, <see cref="IsProFeature"/> y <see cref="SearchKeywords"/>
/// permiten marcar un grupo como PRO y buscar entradas del panel por palabras
/// clave, sin acoplar el catálogo con la licencia ni con el cuadro de búsqueda.
/// </para>
/// </summary>
public sealed record NavItem(
    string Id,
    string Title,
    string SectionId,
    string IconResourceKey,
    Type ViewModelType,
    bool IsProFeature,
    IReadOnlyList<string> SearchKeywords);
