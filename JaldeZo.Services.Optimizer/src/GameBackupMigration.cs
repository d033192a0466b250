/*
 * Moves game backups once from the legacy per-user folder into the new root, with a marker file so
 * the move runs only once. RunOnceAsync walks each legacy game folder. MigrateGameAsync first
 * copies loose original_*.bak files, then reads the old manifest. It keeps only entries that pass
 * GameBackupEntryValidator and FileLinkGuard, copies their original files, and writes a new
 * manifest that points at those copies. An expected failure in one game folder is logged and the
 * other folders carry on.
 */
using System.IO;
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Migración única: copia los respaldos de la ruta antigua bajo el perfil de usuario en la
/// nueva raíz, validando cada entrada del manifiesto antiguo y rechazando rutas enlazadas.
/// </summary>
internal sealed class GameBackupMigration
{
    internal const string MarkerFileName = ".migrado-desde-appdata";
    private const string ManifestFileName = "manifest.json";
    private const string LegacyBakPattern = "original_*.bak";

    private readonly IFileSystemAccessor _fs;
    private readonly string _root;
    private readonly string _legacyRoot;

    public GameBackupMigration(IFileSystemAccessor fileSystem, string rootDirectory, string legacyRootDirectory)
    {
        _fs = fileSystem;
        _root = rootDirectory;
        _legacyRoot = legacyRootDirectory;
    }

    public async Task RunOnceAsync(CancellationToken ct)
    {
        // If the marker is present in the new root, later starts return here. A missing legacy
        // root also returns early, but without writing the marker.
        var marker = Path.Combine(_root, MarkerFileName);
        if (_fs.FileExists(marker) || !_fs.DirectoryExists(_legacyRoot))
            return;

        // Una ruta predecible podía reutilizarse como puente fuera del perfil; un intento de
        // manipulación no es un estado migrable.
        var rejectedLink = FileLinkGuard.FindLink(_legacyRoot);
        if (rejectedLink is not null)
        {
            System.Diagnostics.Trace.TraceWarning(
                "Respaldos de juegos antiguos no migrados: " + FileLinkGuard.Rejection(rejectedLink));
        }
        else
        {
            // Only direct subfolders of the legacy root are listed, and a null result is treated
            // as an empty list.
            foreach (var legacyGameDir in _fs.GetDirectories(_legacyRoot, "*", false) ?? Array.Empty<string>())
            {
                // A cancellation thrown here is not caught by MigrateGameSafelyAsync, so it leaves
                // RunOnceAsync before the marker is written and the next run starts the migration
                // again.
                ct.ThrowIfCancellationRequested();
                await MigrateGameSafelyAsync(legacyGameDir, ct).ConfigureAwait(false);
            }
        }

        // El marcador se escribe al terminar la única pasada, también si la ruta antigua se
        // rechazó, para no reescanear en cada arranque.
        await _fs.WriteAllTextAsync(marker, System.DateTime.UtcNow.ToString("O"), ct).ConfigureAwait(false);
    }

    private async Task MigrateGameSafelyAsync(string legacyGameDir, CancellationToken ct)
    {
        // Only I/O, access, JSON and argument errors are absorbed here; any other exception ends
        // the whole run without writing a marker.
        try
        {
            await MigrateGameAsync(legacyGameDir, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException or ArgumentException)
        {
            // Un manifiesto corrupto de una carpeta no detiene la migración del resto.
            System.Diagnostics.Trace.TraceWarning(
                "No se pudo migrar el respaldo de juego '" + legacyGameDir + "': " + ex.Message);
        }
    }

    private async Task MigrateGameAsync(string legacyGameDir, CancellationToken ct)
    {
        var gameFolder = Path.GetFileName(legacyGameDir);
        var newGameDir = Path.Combine(_root, gameFolder);

        var rejectedLink = FileLinkGuard.FindLink(legacyGameDir);
        // An existing manifest in the new folder is never overwritten, so a game that already has
        // a backup under the protected root keeps it as it is.
        if (rejectedLink is not null
            || _fs.FileExists(Path.Combine(newGameDir, ManifestFileName)))
        {
            var reason = rejectedLink is null
                ? "ya existe un manifiesto protegido."
                : FileLinkGuard.Rejection(rejectedLink);
            System.Diagnostics.Trace.TraceWarning(
                "Respaldo antiguo de '" + gameFolder + "' no migrado: " + reason);
            return;
        }

        // The .bak files are copied before the manifest is read, so they arrive even when the
        // manifest is missing, blank or yields no valid entries.
        CopyLegacyBakFiles(legacyGameDir, newGameDir);

        var manifest = await ReadManifestAsync(
            Path.Combine(legacyGameDir, ManifestFileName), ct).ConfigureAwait(false);
        if (manifest?.Entries is null)
            return;

        var kept = MigrateEntries(manifest.Entries, legacyGameDir, newGameDir);
        // In this case no manifest is written, but any .bak files copied earlier stay in the new
        // folder.
        if (kept.Count == 0)
            return; // sin entradas válidas no hay nada que poder deshacer

        // Target directories are rebuilt from the kept entries, because the legacy entries were
        // validated without a recorded list.
        var migrated = new GameBackupManifest(gameFolder, kept, GameBackupStore.DirectoriesOf(kept));
        await _fs.WriteAllTextAsync(
            Path.Combine(newGameDir, ManifestFileName), GameBackupStore.Serialize(migrated), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Entradas del manifiesto antiguo que superan la validación, con sus copias originales
    /// trasladadas a la nueva carpeta.
    /// </summary>
    private List<GameBackupEntry> MigrateEntries(IEnumerable<GameBackupEntry> entries,
        string legacyGameDir, string newGameDir)
    {
        var validator = new GameBackupEntryValidator(_root);
        var kept = new List<GameBackupEntry>();
        foreach (var entry in entries)
        {
            // Because the validator was built with the new root, targets inside the store are
            // rejected. Passing legacyGameDir requires the stored copy to sit directly in the
            // legacy game folder with an orig_ prefix. Null skips the recorded-folder check. The
            // stored copy must also not pass through a link.
            var reason = validator.Validate(entry, legacyGameDir, null) ?? LinkRejection(entry.StoredCopy);
            if (reason is not null)
            {
                System.Diagnostics.Trace.TraceWarning("Entrada de respaldo antiguo no migrada: " + reason);
                continue;
            }

            kept.Add(CopyStoredCopy(entry, newGameDir));
        }

        return kept;
    }

    private GameBackupEntry CopyStoredCopy(GameBackupEntry entry, string newGameDir)
    {
        if (string.IsNullOrEmpty(entry.StoredCopy))
            return entry;

        // For example, legacyRoot\game1\orig_a.ini is copied to root\game1\orig_a.ini, and the
        // returned entry points to the new file; an existing file there is overwritten.
        var dest = Path.Combine(newGameDir, Path.GetFileName(entry.StoredCopy));
        _fs.CreateDirectory(newGameDir);
        _fs.CopyFile(entry.StoredCopy, dest, overwrite: true);
        return entry with { StoredCopy = dest };
    }

    private void CopyLegacyBakFiles(string legacyGameDir, string newGameDir)
    {
        foreach (var bakFile in _fs.GetFiles(legacyGameDir, LegacyBakPattern, false) ?? Array.Empty<string>())
        {
            var dest = Path.Combine(newGameDir, Path.GetFileName(bakFile));
            // Linked .bak files and files already present in the new folder are skipped, and the
            // folder is created only when a file is actually copied.
            if (LinkRejection(bakFile) is not null || _fs.FileExists(dest))
                continue;

            _fs.CreateDirectory(newGameDir);
            _fs.CopyFile(bakFile, dest, overwrite: false);
        }
    }

    private async Task<GameBackupManifest?> ReadManifestAsync(string path, CancellationToken ct)
    {
        if (!_fs.FileExists(path))
            return null;

        var json = await _fs.ReadAllTextAsync(path, ct).ConfigureAwait(false);
        // Blank text counts as no manifest, the same as a missing file.
        return string.IsNullOrWhiteSpace(json) ? null : GameBackupStore.Deserialize(json);
    }

    private static string? LinkRejection(string? path)
    {
        // A null path yields no link and therefore no rejection.
        var link = FileLinkGuard.FindLink(path);
        return link is null ? null : FileLinkGuard.Rejection(link);
    }
}
