namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Los únicos destinos que el optimizador encauza jamás son archivos de configuración del motor;
/// toda entrada ajena al almacén es un <c>manifest.json</c> manipulado y no puede utilizarse
/// para escribir ni borrar otros archivos.
/// </summary>
internal sealed class GameBackupEntryValidator
{
    /// <summary>boot.config de Unity: sin extensión reconocible, pero archivo de configuración al fin.</summary>
    private const string UnityBootConfig = "boot.config";

    private static readonly HashSet<string> ConfigExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".ini", ".cfg", ".json", ".xml", ".txt"
    };

    private readonly string _storeRoot;
    private readonly IReadOnlyList<string> _forbiddenTrees;

    public GameBackupEntryValidator(string storeRoot)
    {
        // The store root must be local and absolute; otherwise construction fails instead of
        // leaving a validator that guards nothing.
        _storeRoot = NormalizeLocal(storeRoot) ?? throw new ArgumentException(
            "Raíz del almacén no válida.", nameof(storeRoot));
        // Folders that cannot be resolved or normalized are dropped by OfType, so the forbidden
        // list can be shorter than two.
        _forbiddenTrees = new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.CommonApplicationData }
            .Select(Environment.GetFolderPath)
            .Select(NormalizeLocal)
            .OfType<string>()
            .ToList();
    }

    /// <summary>
    /// Motivo de rechazo de la entrada, o null si es segura. Comprueba el destino, la copia
    /// original y la copia .bak lateral.
    /// </summary>
    public string? Validate(GameBackupEntry entry, string? gameDirectory,
        IReadOnlyList<string>? targetDirectories)
    {
        if (entry is null)
            return "entrada vacía";

        // The checks run in a fixed order and the first reason found wins; null comes back only
        // when all four pass.
        return ValidateTarget(entry.FilePath)
            ?? ValidateRecordedDirectory(entry.FilePath, targetDirectories)
            ?? ValidateStoredCopy(entry, gameDirectory)
            ?? ValidateSideBak(entry);
    }

    /// <summary>
    /// Carpeta de un destino aceptado, ya normalizada; null cuando la ruta es inválida.
    /// Carpeta exacta y no prefijo: un destino en "C:\Juegos-mod" nunca cabe en la
    /// protección hecha para "C:\Juegos".
    /// </summary>
    public static string? DirectoryOf(string? filePath)
    {
        var full = NormalizeLocal(filePath);
        return full is null ? null : Path.GetDirectoryName(full);
    }

    /// <summary>
    /// El destino ha de caer exactamente en una de las carpetas registradas en el manifiesto
    /// al respaldar.
    /// </summary>
    private static string? ValidateRecordedDirectory(string? filePath, IReadOnlyList<string>? targetDirectories)
    {
        // Sin lista registrada no hay carpetas con las que comparar.
        if (targetDirectories is null)
            return null;

        // A target whose path is invalid gives a null folder and is always rejected here.
        var dir = DirectoryOf(filePath);
        return dir is not null && targetDirectories.Any(d =>
            string.Equals(NormalizeLocal(d), dir, StringComparison.OrdinalIgnoreCase))
            ? null
            : "destino fuera de las carpetas registradas al respaldar: " + filePath;
    }

    private string? ValidateTarget(string? filePath)
    {
        var full = NormalizeLocal(filePath);
        if (full is null)
            return "ruta de destino no local o no absoluta: " + filePath;

        var fileName = Path.GetFileName(full);
        // The extension is matched case-insensitively, so ".INI" is accepted; "boot.config" is the
        // only name allowed without a listed extension.
        if (!ConfigExtensions.Contains(Path.GetExtension(fileName))
            && !string.Equals(fileName, UnityBootConfig, StringComparison.OrdinalIgnoreCase))
        {
            return "tipo de archivo que la herramienta nunca respalda: " + full;
        }

        // El almacén del respaldo de juegos y las carpetas del sistema (Windows y ProgramData)
        // nunca son un destino legítimo.
        if (IsSameOrUnder(full, _storeRoot) || _forbiddenTrees.Any(t => IsSameOrUnder(full, t)))
            return "destino dentro de una carpeta protegida: " + full;

        return null;
    }

    private static string? ValidateStoredCopy(GameBackupEntry entry, string? gameDirectory)
    {
        if (!entry.ExistedBefore)
        {
            // A file that did not exist before has nothing to restore, so any stored copy it
            // records is treated as tampering.
            return string.IsNullOrEmpty(entry.StoredCopy)
                ? null
                : "copia original inesperada en un archivo que no existía";
        }

        var copy = NormalizeLocal(entry.StoredCopy);
        var game = NormalizeLocal(gameDirectory);
        // A copy of an existing file must sit directly in the game folder and be named "orig_...";
        // a copy in a subfolder or under any other name is rejected.
        return copy is not null && game is not null
               && string.Equals(Path.GetDirectoryName(copy), game, StringComparison.OrdinalIgnoreCase)
               && Path.GetFileName(copy).StartsWith("orig_", StringComparison.OrdinalIgnoreCase)
            ? null
            : "la copia original no está en la carpeta del juego: " + entry.StoredCopy;
    }

    /// <summary>
    /// La copia lateral ha de ser EXACTAMENTE el destino + ".bak": así la restauración no
    /// puede tocar otro archivo que comparta mayúsculas o prefijo.
    /// </summary>
    private static string? ValidateSideBak(GameBackupEntry entry)
    {
        if (string.IsNullOrEmpty(entry.SideBakPath))
            return null;

        // For a target "C:\G\a.ini" the only accepted sidecar is "C:\G\a.ini.bak", after both
        // paths are normalized.
        var sidecar = NormalizeLocal(entry.FilePath + ".bak");
        return string.Equals(NormalizeLocal(entry.SideBakPath), sidecar, StringComparison.OrdinalIgnoreCase)
            ? null
            : "copia .bak lateral que no corresponde al archivo: " + entry.SideBakPath;
    }

    /// <summary>
    /// The separator is appended to the root so "C:\Juegos-mod" does not count as under
    /// "C:\Juegos".
    /// </summary>
    private static bool IsSameOrUnder(string path, string root) =>
        string.Equals(path, root, StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rejects UNC paths, relative paths, any ".." segment and a colon after the drive letter, such
    /// as an alternate data stream "C:\a\b.ini:x". Any such input yields null instead of a path.
    /// </summary>
    private static string? NormalizeLocal(string? path)
    {
        var raw = path?.Trim() ?? string.Empty;
        if (raw.Length == 0
            || raw.Replace('/', '\\').StartsWith(@"\\", StringComparison.Ordinal)
            || !Path.IsPathFullyQualified(raw)
            || raw.Split('\\', '/').Contains("..")
            || raw.IndexOf(':', 2) >= 0)
        {
            return null;
        }

        try
        {
            // Trailing separators are removed so "C:\Juegos\" and "C:\Juegos" compare equal in the
            // exact and prefix checks.
            return Path.GetFullPath(raw).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }
}
