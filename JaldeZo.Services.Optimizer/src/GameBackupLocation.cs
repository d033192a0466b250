using System.IO;
using JaldeZo.Core.Interfaces;
using JaldeZo.SafetyNet;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Localización del respaldo de juegos: carpeta protegida bajo %ProgramData%, ruta antigua
/// bajo el perfil de usuario de la que migrar los respaldos, y el predicado que asegura una
/// carpeta mediante ProtectedDirectory.EnsureSecure.
/// </summary>
public sealed record GameBackupLocation(string? RootDirectory, string LegacyRootDirectory,
    Func<string, bool>? SecureDirectory)
{
    private const string AppFolder = "JaldeZo";
    private const string BackupsFolder = "GameBackups";

    public static GameBackupLocation CreateDefault(IGamePathResolver paths)
    {
        ArgumentNullException.ThrowIfNull(paths);

        // The ProgramData root is the protected destination; the AppData path is only the legacy
        // source that migration reads.
        return new GameBackupLocation(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AppFolder, BackupsFolder),
            Path.Combine(paths.GetAppDataPath(), AppFolder, BackupsFolder),
            dir => ProtectedDirectory.EnsureSecure(dir).IsProtected);
    }
}
