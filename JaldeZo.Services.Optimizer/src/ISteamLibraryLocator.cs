using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

public interface ISteamLibraryLocator
{
    IReadOnlyList<string> GetAllLibraryFolders();
    IEnumerable<string> GetLibraryPaths();
    string? GetSteamInstallPath();
    string? FindGameInstallPath(string gameSubdir);
    string? FindCs2UserDataConfig();

    /// <summary>
    /// Both strings default to null, so callers may pass only the app id.
    /// </summary>
    bool IsSteamAppInstalled(uint appId, string gameSubdir = null, string executableRelativePath = null);
    string FindSteamAppInstallPath(uint appId);
    string FindEpicInstallPath(params string[] appNamesOrTitles);
    IReadOnlyList<string> GetDriveRoots();

    /// <summary>
    /// Busca instalaciones por carpeta/manifest. Si <paramref name="spec"/> tiene productos
    /// conocidos (SteamAppId, Epic, Ubisoft, registro), debe preferirse FindInstall*/IsSteamAppInstalled.
    /// </summary>
    IReadOnlyList<InstalledGameHit> FindLauncherInstalls(GameInstallSpec spec)
        => Array.Empty<InstalledGameHit>();
}
