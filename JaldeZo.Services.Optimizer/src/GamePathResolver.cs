/*
 * Resolves well-known Windows folders through Environment.GetFolderPath and builds an ordered list
 * of likely Documents locations, including OneDrive variants under the user profile.
 */
namespace JaldeZo.Services.Optimizer;

public sealed class GamePathResolver : IGamePathResolver
{
    public string GetUserProfilePath()
    {
        return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }

    public string GetDocumentsPath()
    {
        return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    public IReadOnlyList<string> GetDocumentsPathCandidates()
    {
        var userProfile = GetUserProfilePath();
        string[] raw =
        [
            GetDocumentsPath(),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Path.Combine(userProfile, "Documents"),
            Path.Combine(userProfile, "OneDrive", "Documents"),
            Path.Combine(userProfile, "OneDrive", "Documentos")
        ];

        // Blank entries are dropped, since GetFolderPath returns an empty string for an
        // unavailable folder. Case-insensitive duplicates collapse to their first occurrence, so
        // the shell's Documents path stays the first candidate.
        return raw
            .Where(static p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public string GetLocalAppDataPath()
    {
        return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }

    public string GetAppDataPath()
    {
        return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    }
}
