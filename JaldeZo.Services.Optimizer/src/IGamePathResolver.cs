namespace JaldeZo.Services.Optimizer;

/// <summary>Abstraction of Windows folder resolution so services stay unit-testable.</summary>
public interface IGamePathResolver
{
    string GetUserProfilePath();
    string GetDocumentsPath();
    string GetLocalAppDataPath();
    string GetAppDataPath();

    /// <summary>
    /// Rutas candidatas de Documents (perfil estándar, OneDrive, localizaciones alternativas).
    /// La implementación real devuelve varias; los mocks solo necesitan la principal.
    /// </summary>
    IReadOnlyList<string> GetDocumentsPathCandidates() => [GetDocumentsPath()];
}
