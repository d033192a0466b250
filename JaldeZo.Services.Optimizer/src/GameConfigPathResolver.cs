using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Archivo de configuración ya resuelto: su ruta real y en qué raíz vive.
/// </summary>
public sealed record ResolvedGameConfig(string FullPath, GameConfigRoot Root, bool Exists);

/// <summary>
/// Resuelve la ruta real del archivo de configuración de un juego a partir de
/// las ubicaciones declaradas en su perfil.
/// </summary>
public sealed class GameConfigPathResolver
{
  private readonly IFileSystemAccessor _fs;
  private readonly IGamePathResolver _paths;

  public GameConfigPathResolver(IFileSystemAccessor fileSystem, IGamePathResolver paths)
  {
    _fs = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
    _paths = paths ?? throw new ArgumentNullException(nameof(paths));
  }

  /// <summary>
  /// Resuelve la configuración efectiva del perfil para una instalación:
  /// prueba cada raíz+ruta relativa y devuelve el archivo existente más
  /// reciente; si ninguno existe, el primer candidato.
  /// </summary>
  public ResolvedGameConfig Resolve(DemandingGameProfile profile, string installDir)
  {
    var candidates = new List<ResolvedGameConfig>();

    foreach (var location in profile.EffectiveConfigLocations)
    {
      var root = RootPath(location.Root, installDir);
      if (string.IsNullOrWhiteSpace(root))
        continue;

      foreach (var path in Expand(root, location.RelativePath))
        candidates.Add(new ResolvedGameConfig(path, location.Root, _fs.FileExists(path)));
    }

    return candidates.Where(c => c.Exists)
                     .OrderByDescending(c => _fs.GetLastWriteTime(c.FullPath))
                     .FirstOrDefault()
           ?? candidates.FirstOrDefault();
  }

  /// <summary>
  /// Elige el archivo modificado más recientemente entre candidatos. Si ninguno
  /// existe devuelve null.
  /// </summary>
  public string? PickNewestExisting(IEnumerable<string> candidates)
    => candidates.Where(c => _fs.FileExists(c))
                 .OrderByDescending(c => _fs.GetLastWriteTime(c))
                 .FirstOrDefault();

  private string? RootPath(GameConfigRoot root, string installDir) => root switch
  {
    GameConfigRoot.InstallDir => installDir,
    GameConfigRoot.LocalAppData => _paths.GetLocalAppDataPath(),
    GameConfigRoot.AppData => _paths.GetAppDataPath(),
    GameConfigRoot.Documents => _paths.GetDocumentsPath(),
    _ => null,
  };

  /// <summary>
  /// Expande segmentos con comodín "*" a todas las subcarpetas existentes,
  /// devolviendo rutas completas candidatas. Más de un comodín = combinación
  /// cartesiana automática.
  /// </summary>
  private IEnumerable<string> Expand(string root, string relative)
  {
    var segments = relative.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
    var results = new List<string> { root };

    foreach (var seg in segments)
    {
      var next = new List<string>();
      foreach (var r in results)
      {
        if (seg != "*")
        {
          next.Add(Path.Combine(r, seg));
          continue;
        }

        if (!_fs.DirectoryExists(r))
          continue;
        var subdirs = _fs.GetDirectories(r, "*", false) ?? Array.Empty<string>();
        next.AddRange(subdirs);
      }

      results = next;
    }

    return results;
  }
}
