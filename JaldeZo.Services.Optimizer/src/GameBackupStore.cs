using System.Diagnostics;
using System.Text;
using System.Text.Json;
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Optimizer;

/// <summary>Resultado de restaurar un archivo de juego concreto.</summary>
public sealed record GameFileRestoreResult(string FilePath, GameRestoreAction Action, bool Success, string? Error);

/// <summary>Informe de una restauración de juego.</summary>
public sealed record GameRollbackReport(IReadOnlyList<GameFileRestoreResult> Results)
{
    public bool AnyRestored => Results.Any(r => r.Success);
    public bool AllSucceeded => Results.All(r => r.Success);
}

/// <summary>Resultado de aplicar un archivo de juego concreto.</summary>
public sealed record GameFileApplyResult(string FilePath, int AppliedTweaks, bool Success, string? Message);

/// <summary>Informe de una aplicación de optimización de juego.</summary>
public sealed record GameApplyReport(IReadOnlyList<GameFileApplyResult> Results)
{
    public int AppliedTweaks => Results.Sum(r => r.AppliedTweaks);
    public bool AllSucceeded => Results.All(r => r.Success);
}

/// <summary>
/// Almacén de respaldos por juego y rollback de archivos de configuración.
/// Protege los archivos ORIGINALES antes de tocarlos: copia en la carpeta raíz del almacén
/// (referencia por juego) y, si se solicita y no existe ya,
/// copia junto al original extendida <c>.bak</c> (compat RTSS). Cada juego tiene un manifiesto en
/// <c>&lt;GameId&gt;\manifest.json</c>; <see cref="RestoreAsync"/> revierte las entradas en orden inverso:
/// si el archivo original no existía y fue creado por la optimización, lo ELIMINA; si existía, restaura
/// su copia byte a byte. Idempotente: un manifiesto ausente se trata como "nada que restaurar". Evita
/// duplicar una copia del original si ya existe la del mismo archivo. No toca el Registro ni privilegios:
/// los archivos de configuración de juegos están en carpetas de usuario.
/// </summary>
public sealed class GameBackupStore
{
    private const string ManifestFileName = "manifest.json";

    private readonly IFileSystemAccessor _fs;
    private readonly GameBackupLocation _location;
    private readonly string _rootDir;
    private readonly bool _createSideBak;
    private bool _ready;

    public GameBackupStore(IFileSystemAccessor fileSystem, GameBackupLocation location, bool createSideBak = false)
    {
        _fs = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _location = location ?? throw new ArgumentNullException(nameof(location));
        _rootDir = !string.IsNullOrWhiteSpace(location.RootDirectory)
            ? location.RootDirectory
            : throw new ArgumentException("Raíz del almacén requerida.", nameof(location));
        _createSideBak = createSideBak;
    }

    internal GameBackupStore(IFileSystemAccessor fileSystem, string rootDir, bool createSideBak = false)
        : this(fileSystem, new GameBackupLocation(rootDir, null, _ => true), createSideBak)
    {
    }

    /// <summary>Carpeta del respaldo de un juego (una por juego).</summary>
    public string GameDirectory(string gameId) => Path.Combine(_rootDir, SanitizeName(gameId));

    /// <summary>
    /// Copia de seguridad ANTES de modificar <paramref name="filePath"/>. Devuelve la entrada existente
    /// (sin recopiar) si ese archivo ya está respaldado por el mismo juego. Registra si el archivo
    /// no existía (para poder eliminarlo en el rollback). Actualiza el manifiesto, el archivo referencia.
    /// </summary>
    public async Task<GameBackupEntry> EnsureOriginalBackupAsync(string gameId, string filePath, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var manifest = await LoadAsync(gameId, ct).ConfigureAwait(false);

        // Rechaza registrar o copiar a través de un vínculo.
        FileLinkGuard.ThrowIfLinked(filePath);

        // Paths are compared after full-path expansion and case-insensitively, so "C:\G\a.ini" and
        // "c:\g\..\g\A.INI" count as the same file and the first backup is never overwritten by an
        // already-modified version.
        var existing = manifest.Entries.FirstOrDefault(e => SamePath(e.FilePath, filePath));
        if (existing is not null)
        {
            // Returning the earlier entry keeps the original content from before the first
            // optimization, even if the file has changed since.
            return existing; // ya respaldado por este juego; no recopiar
        }

        // The copy is made before the manifest is saved; if SaveAsync fails, the orphan copy stays
        // in the game directory but the manifest never names a file that was not copied.
        var entry = CreateEntry(gameId, filePath);
        var entries = manifest.Entries.Append(entry).ToList();
        var dirs = (manifest.TargetDirectories ?? Array.Empty<string>())
            .Concat(DirectoriesOf(new[] { entry }))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        await SaveAsync(manifest with { Entries = entries, TargetDirectories = dirs }, ct).ConfigureAwait(false);
        return entry;
    }

    /// <summary>
    /// Restaura los archivos respaldados en orden INVERSO (el más recientemente tocado primero). Si el
    /// original no existía, lo ELIMINA; si existía, restaura su copia y retira el <c>.bak</c> lateral.
    /// Elimina las copias almacenadas y el manifiesto solo al completar todo; si algo falla, reescribe el
    /// manifiesto con SOLO las entradas pendientes/fallidas para poder reintentar. Idempotente.
    /// </summary>
    /// <remarks>
    /// Cada entrada se valida contra la raíz del almacén y se rechazan los vínculos/puntos de reanálisis
    /// ANTES de cualquier copia o borrado; una entrada rechazada se informa como fallida y se conserva
    /// en el manifiesto para un reintento posterior.
    /// </remarks>
    public async Task<GameRollbackReport> RestoreAsync(string gameId, CancellationToken ct)
    {
        GameBackupManifest manifest;
        try
        {
            manifest = await LoadAsync(gameId, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // Un manifiesto corrupto o ilegible no debe abortar la restauración con una excepción
            // sin controlar. No se modifica nada.
            var manifestPath = Path.Combine(GameDirectory(gameId), ManifestFileName);
            return new GameRollbackReport(new[]
            {
                new GameFileRestoreResult(manifestPath, GameRestoreAction.Failed, false, ex.Message)
            });
        }

        // Chequeos previos a cualquier copia/borrado (ámbito del almacén + vínculo).
        var prevalidator = new GameBackupEntryValidator(_rootDir);
        var results = new List<GameFileRestoreResult>();
        var failed = new List<GameBackupEntry>();

        // El más reciente primero: se revierte en orden inverso al que se tocó.
        foreach (var entry in manifest.Entries.Where(e => e is not null).Reverse())
        {
            ct.ThrowIfCancellationRequested();
            // Validation runs before any delete or copy, so an entry that points outside the store
            // or through a link is reported and kept for retry without touching the disk.
            var rejection = prevalidator.Validate(entry, GameDirectory(gameId), manifest.TargetDirectories ?? Array.Empty<string>())
                            ?? LinkRejection(entry);
            if (rejection is not null)
            {
                Trace.TraceWarning($"Respaldo de juego '{gameId}': entrada rechazada, no se aplica: {rejection}");
                results.Add(new GameFileRestoreResult(entry.FilePath, GameRestoreAction.Failed, false, $"Entrada rechazada: {rejection}"));
                failed.Add(entry);
                continue;
            }

            try
            {
                // A failing entry does not stop the loop; the remaining entries are still reverted
                // and only the failures are kept.
                results.Add(RestoreEntry(entry));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                results.Add(new GameFileRestoreResult(entry.FilePath, GameRestoreAction.Failed, false, ex.Message));
                failed.Add(entry);
            }
        }

        await FinalizeRestoreAsync(gameId, manifest, failed, ct).ConfigureAwait(false);
        return new GameRollbackReport(results);
    }

    /// <summary>Carga el manifiesto del juego (lista vacía si no existe).</summary>
    public async Task<GameBackupManifest> LoadAsync(string gameId, CancellationToken ct)
    {
        await EnsureReadyAsync(ct).ConfigureAwait(false);
        var empty = new GameBackupManifest(gameId, new List<GameBackupEntry>(), new List<string>());
        var path = Path.Combine(GameDirectory(gameId), ManifestFileName);
        if (!_fs.FileExists(path))
        {
            return empty;
        }

        var json = await _fs.ReadAllTextAsync(path, ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(json))
        {
            return empty;
        }

        try
        {
            var parsed = Deserialize(json);
            // A manifest that parses to null or has no Entries list is treated as empty, the same
            // as a missing file, so restore reports nothing to do.
            return parsed is null || parsed.Entries is null ? empty : parsed;
        }
        catch (JsonException ex)
        {
            // Un manifiesto corrupto se expone como un error tipado y diagnosticable.
            throw new InvalidDataException("Manifiesto de respaldo corrupto: " + path, ex);
        }
    }

    // ---------------------------- serialización ----------------------------

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    internal static string Serialize(GameBackupManifest manifest) => JsonSerializer.Serialize(manifest, JsonOptions);

    internal static GameBackupManifest? Deserialize(string json) => JsonSerializer.Deserialize<GameBackupManifest>(json, JsonOptions);

    /// <summary>Directorios únicos de las entradas (para detectar procesos del juego).</summary>
    internal static IReadOnlyList<string> DirectoriesOf(IEnumerable<GameBackupEntry> entries) =>
        entries.Select(e => GameBackupEntryValidator.DirectoryOf(e.FilePath))
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    // ---------------------------- internas ----------------------------

    /// <summary>
    /// Protege la preparación (asegurar la carpeta y migrar datos heredados) frente a operaciones
    /// concurrentes (LoadAsync/EnsureOriginalBackupAsync/RestoreAsync); cada instancia la ejecuta una vez.
    /// </summary>
    private static readonly SemaphoreSlim InitGate = new(1, 1);

    private async Task EnsureReadyAsync(CancellationToken ct)
    {
        // Fast path without the gate once this instance is ready; the second check inside the gate
        // stops two concurrent first calls from both running migration.
        if (_ready)
        {
            return;
        }

        // InitGate is static, so preparation is serialized across all instances, not just within
        // one.
        await InitGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_ready)
            {
                return;
            }

            // If the root folder cannot be secured, every load, backup and restore throws here
            // before any file is read or written.
            if (!_location.SecureDirectory(_rootDir))
            {
                throw new IOException($"No se pudo proteger la carpeta de copias de seguridad de juegos ({_rootDir}). Por seguridad no se modifica ningún archivo.");
            }

            if (!string.IsNullOrWhiteSpace(_location.LegacyRootDirectory))
            {
                await new GameBackupMigration(_fs, _rootDir, _location.LegacyRootDirectory!).RunOnceAsync(ct).ConfigureAwait(false);
            }

            // Set only after migration succeeds; an exception leaves _ready false and the next
            // call tries preparation again.
            _ready = true;
        }
        finally
        {
            InitGate.Release();
        }
    }

    /// <summary>Motivo si la ruta o su copia almacenada pasan por vínculo/reparse/symlink.</summary>
    private static string? LinkRejection(GameBackupEntry entry)
    {
        var link = FileLinkGuard.FindLink(entry.FilePath) ?? FileLinkGuard.FindLink(entry.StoredCopy);
        return link is null ? null : FileLinkGuard.Rejection(link);
    }

    private GameBackupEntry CreateEntry(string gameId, string filePath)
    {
        var existedBefore = _fs.FileExists(filePath);
        // The read-only flag is captured before any change so restore can set it again after
        // copying back.
        var wasReadOnly = existedBefore && FileAttributeHelper.IsReadOnly(filePath);

        // Archivo original inexistente: nada que copiar; en el rollback se eliminará si fue creado.
        if (!existedBefore)
        {
            // No stored copy and no side .bak: restore deletes the file if the optimization
            // created it.
            return new GameBackupEntry(filePath, false, null, null, false);
        }

        // Copia de seguridad referencia por juego + extendida .bak (compat RTSS).
        var dir = GameDirectory(gameId);
        _fs.CreateDirectory(dir);
        // The 8-hex prefix comes from the lower-cased full path, so two files with the same name
        // in different folders, e.g. two "config.ini", get different stored names in one game
        // directory.
        var destPath = Path.Combine(dir, "orig_" + ShortHash(filePath) + "_" + SanitizeName(Path.GetFileName(filePath)));
        _fs.CopyFile(filePath, destPath, overwrite: true);
        // The stored copy is made writable so later overwrites and the final delete do not fail on
        // a read-only original.
        FileAttributeHelper.ClearReadOnly(destPath);

        string? sideBak = null;
        var bakPath = filePath + ".bak";
        // An existing .bak is never overwritten and is not recorded, so restore only removes a
        // .bak this store created.
        if (_createSideBak && !_fs.FileExists(bakPath))
        {
            _fs.CopyFile(filePath, bakPath, overwrite: false);
            FileAttributeHelper.ClearReadOnly(bakPath);
            sideBak = bakPath;
        }

        return new GameBackupEntry(filePath, true, destPath, sideBak, wasReadOnly);
    }

    private GameFileRestoreResult RestoreEntry(GameBackupEntry entry)
    {
        if (!entry.ExistedBefore)
        {
            // Idempotente: si ya no existe, no hacer nada (no es un fallo).
            if (_fs.FileExists(entry.FilePath))
            {
                FileAttributeHelper.ClearReadOnly(entry.FilePath);
                _fs.DeleteFile(entry.FilePath);
            }
            // Missing file is reported as Deleted with success, so running restore twice gives the
            // same result.
            return new GameFileRestoreResult(entry.FilePath, GameRestoreAction.Deleted, true, null);
        }

        if (string.IsNullOrEmpty(entry.StoredCopy) || !_fs.FileExists(entry.StoredCopy))
        {
            // A lost stored copy makes the entry fail and stay in the manifest instead of leaving
            // the file in its modified state silently.
            throw new FileNotFoundException("Falta la copia original almacenada.", entry.StoredCopy);
        }

        // Cleared first because CopyFile with overwrite fails on a read-only target.
        FileAttributeHelper.ClearReadOnly(entry.FilePath);
        var dir = Path.GetDirectoryName(entry.FilePath);
        if (!string.IsNullOrEmpty(dir))
        {
            // The target folder may have been removed since backup; it is recreated so the
            // original can be put back.
            _fs.CreateDirectory(dir);
        }
        _fs.CopyFile(entry.StoredCopy, entry.FilePath, overwrite: true);
        if (entry.WasReadOnly)
        {
            FileAttributeHelper.SetReadOnly(entry.FilePath);
        }
        // Retira el .bak lateral que creó la optimización (compat RTSS) ya recuperado.
        if (!string.IsNullOrEmpty(entry.SideBakPath) && _fs.FileExists(entry.SideBakPath))
        {
            // Removed only after the original is back in place, so a copy failure leaves the .bak
            // available.
            _fs.DeleteFile(entry.SideBakPath);
        }

        return new GameFileRestoreResult(entry.FilePath, GameRestoreAction.Restored, true, null);
    }

    private async Task FinalizeRestoreAsync(string gameId, GameBackupManifest manifest, List<GameBackupEntry> failed, CancellationToken ct)
    {
        var manifestPath = Path.Combine(GameDirectory(gameId), ManifestFileName);

        if (failed.Count > 0)
        {
            // RestoreAsync walked the entries newest-first, so failed holds them in reverse;
            // flipping it back keeps the saved manifest in the order the files were first touched,
            // and a retry again reverts newest-first.
            failed.Reverse(); // conservar el orden original en el manifiesto reducido
            // Only the failed entries are written back, but TargetDirectories is carried over
            // unchanged from the loaded manifest so the retry validates against the same directory
            // list.
            await SaveAsync(manifest with { GameId = gameId, Entries = failed }, ct).ConfigureAwait(false);
            // Stored copies are kept on any failure, because entries that did restore still point
            // into the store only through the old manifest and the failed ones need their copies
            // for the retry.
            return; // mantener manifiesto/copias para reintentar
        }

        // Completo: borrar únicamente las copias referenciadas por este manifiesto y el manifiesto.
        foreach (var e in manifest.Entries.Where(e => !string.IsNullOrEmpty(e.StoredCopy)))
        {
            // Only copies named by this manifest are deleted; other files in the game directory
            // are left in place. Entries with ExistedBefore false have no stored copy and are
            // skipped.
            _fs.DeleteFile(e.StoredCopy!);
        }

        _fs.DeleteFile(manifestPath);
    }

    private async Task SaveAsync(GameBackupManifest manifest, CancellationToken ct)
    {
        var dir = GameDirectory(manifest.GameId);
        _fs.CreateDirectory(dir);
        await _fs.WriteAllTextAsync(Path.Combine(dir, ManifestFileName), Serialize(manifest), ct).ConfigureAwait(false);
    }

    private static bool SamePath(string a, string b) => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    private static string ShortHash(string path)
    {
        // Lower-casing before hashing matches SamePath's case-insensitive comparison, so paths
        // differing only in case map to the same stored name.
        var bytes = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToLowerInvariant()));
        return Convert.ToHexString(bytes, 0, 4).ToLowerInvariant(); // 8 caracteres hex
    }

    private static string SanitizeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(name.Length);
        foreach (var c in name)
        {
            sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
        }
        // An empty name becomes "_" so Path.Combine never yields the store root itself as a game
        // directory.
        return sb.Length == 0 ? "_" : sb.ToString();
    }
}
