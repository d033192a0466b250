namespace JaldeZo.Infrastructure.Update;

using System.Diagnostics;

/// <summary>Resultado de publicar los archivos de un paquete.</summary>
/// <param name="Success">
/// <see langword="true"/> si todos los archivos se instalaron y su SHA-256 definitivo coincide con el
/// del paquete verificado.
/// </param>
/// <param name="Swapped">
/// Archivos instalados y su copia anterior; son exactamente los que <see cref="PackageSwapper.Rollback"/>
/// revierte, por orden inverso.
/// </param>
/// <param name="Error">Descripción del fallo; <see langword="null"/> en caso de éxito.</param>
public sealed record PackageSwapResult(
    bool Success,
    IReadOnlyList<SwappedFile> Swapped,
    string? Error)
{
    /// <summary>Copias de seguridad que conservan una versión previa.</summary>
    public IReadOnlyList<string?> Backups => Swapped.Where(s => s.BackupPath is not null).Select(s => s.BackupPath).ToArray();
}

/// <summary>
/// Instala los archivos de un paquete verificado sobre el directorio del programa y la base de datos.
/// </summary>
/// <remarks>
/// <para>
/// <strong>Flujo.</strong> Antes de tocar nada, se comprueba el SHA-256 de todos los archivos <strong>de
/// origen</strong> preparados. Si cualquiera difiere del del paquete verificado, la instalación se cancela
/// entera sin haber tocado los destinos.
/// </para>
/// <para>
/// Si todo casa, cada archivo existente se aparta a una copia de seguridad y el nuevo se copia en su sitio
/// definitivo. La versión previa queda al lado, con el mismo nombre y la extensión <c>.old</c> (o
/// <c>.old-&lt;aleatorio&gt;</c> si la previa no se pudo borrar), y los archivos nuevos que no la tenían no
/// dejan copia. Al acabar se comprueba el SHA-256 de los archivos ya <strong>instalados</strong> contra
/// el del paquete verificado: si cualquiera difiere, se revierte.
/// </para>
/// <para>
/// Si una copia falla a medio camino, se revierte por completo antes de devolver el error.
/// </para>
/// </remarks>
public static class PackageSwapper
{
    /// <summary>Mensaje común de la cancelación por un origen que no casa con el paquete verificado.</summary>
    private const string HashMismatchMessage =
        "El SHA-256 de un archivo preparado no coincide con el del paquete verificado; se cancela la actualización.";

    /// <summary>Instala los archivos del paquete sustituyendo también los ya existentes.</summary>
    /// <param name="files">Archivos a instalar, con su origen, su destino y el SHA-256 verificado.</param>
    /// <param name="ct">Cancelación de las comprobaciones de SHA-256.</param>
    /// <exception cref="ArgumentNullException"><paramref name="files"/> es <see langword="null"/>.</exception>
    public static async Task<PackageSwapResult> SwapAsync(
        IReadOnlyList<PackageFile> files,
        CancellationToken ct = default)
    {
        // Each prepared source is hashed and compared with the verified package hash before any
        // target is touched; a single mismatch returns with an empty swap list and nothing
        // installed.
        ArgumentNullException.ThrowIfNull(files);

        // Los orígenes se comprueban antes de tocar ningún destino: si uno no casa, se cancela sin
        // haber instalado nada
        string? mismatch = await VerifyAllAsync(
            files.Select(f => (f.Source, f.Sha256)),
            ct).ConfigureAwait(false);
        if (mismatch is not null)
        {
            // Nothing has been moved yet, so the failure carries no swapped files and there is
            // nothing to roll back.
            return new PackageSwapResult(false, [], mismatch);
        }

        List<SwappedFile> swapped = [];

        try
        {
            foreach (PackageFile file in files)
            {
                // InstallOne receives the same list so that, if its copy fails after the old
                // target has been moved aside, it can add that entry itself before rethrowing; the
                // catch below then rolls it back along with the rest.
                swapped.Add(InstallOne(file, swapped));
            }

            // Comprobación final de lo ya instalado; si diverge, se deshace la instalación
            mismatch = await VerifyAllAsync(
                files.Select(f => (f.Target, f.Sha256)),
                ct).ConfigureAwait(false);

            // Installed targets are hashed again because the copy may not match its source; if one
            // differs, everything installed so far is reverted, not just that one file.
            return mismatch is null
                ? new PackageSwapResult(true, swapped.ToArray(), null)
                : Failed(swapped, mismatch);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only file system errors are caught here; cancellation during the final check
            // propagates without a rollback, leaving the files already installed in place.
            return Failed(swapped, ex.Message);
        }
    }

    /// <summary>Comprueba que cada archivo tiene el SHA-256 del paquete verificado.</summary>
    /// <returns>
    /// El primer desajuste, explicado, o <see langword="null"/> si todos casan.
    /// </returns>
    /// <exception cref="OperationCanceledException">Se ha cancelado la operación.</exception>
    private static async Task<string?> VerifyAllAsync(
        IEnumerable<(string Path, string Sha256)> files,
        CancellationToken ct)
    {
        // Hashing stops at the first mismatch, so with many files only the first failing one is
        // reported.
        foreach ((string path, string sha) in files)
        {
            try
            {
                string actual = await UpdateHashVerifier.ComputeSha256Async(path, ct).ConfigureAwait(false);

                if (!UpdateHashVerifier.HashesEqual(sha, actual))
                {
                    return HashMismatchMessage;
                }
            }
            // Solo la ruta ausente o inaccesible; cualquier otro fallo del cálculo se propaga
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A missing or locked file counts as a mismatch, and the system message is
                // appended to the common text.
                return HashMismatchMessage + " " + ex.Message;
            }
        }

        return null;
    }

    /// <summary>
    /// Revierte lo instalado: borra cada archivo nuevo y restaura la versión anterior si existía.
    /// </summary>
    /// <param name="swapped">El resultado de instalación que se quiere deshacer.</param>
    /// <returns>
    /// <see langword="true"/> si todos los archivos quedaron como antes del reemplazo; <see langword="false"/>
    /// si alguno no se pudo restaurar (uno bloqueado por ejemplo), en cuyo caso el paquete quedó a medias.
    /// </returns>
    public static bool Rollback(IReadOnlyList<SwappedFile> swapped)
    {
        ArgumentNullException.ThrowIfNull(swapped);

        // Restoring runs newest first, so the last install is undone before the earlier ones.
        // ToArray forces every TryRestore to run before All inspects the results, so one failure
        // does not stop the remaining files from being restored.
        return swapped.Reverse().Select(TryRestore).ToArray().All(ok => ok);
    }

    /// <summary>Instala un archivo y devuelve lo que hay que saber para deshacerlo.</summary>
    /// <exception cref="IOException">La copia falló; el archivo ya figura en la lista para revertirlo.</exception>
    private static SwappedFile InstallOne(PackageFile file, List<SwappedFile> swapped)
    {
        string? backupPath = null;

        if (File.Exists(file.Target))
        {
            backupPath = PickBackupPath(file.Target);
            // The old version is moved, not copied, so the target path is free for the new file
            // and the previous version can be restored with a single move.
            File.Move(file.Target, backupPath);
        }

        try
        {
            // File.Copy without overwrite fails if something has reappeared at the target after
            // the move, so a foreign file is never silently replaced.
            File.Copy(file.Source, file.Target);
            return new SwappedFile(file.Target, backupPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // El destino ya apartado debe poder restaurarse igual que si se hubiese instalado del todo
            swapped.Add(new SwappedFile(file.Target, backupPath));
            // The entry has already been added to the list, so the caller must not add it again;
            // the rethrow skips the Add in SwapAsync.
            throw;
        }
    }

    /// <summary>Revierte y devuelve el resultado de un fallo con su descripción.</summary>
    private static PackageSwapResult Failed(
        IReadOnlyList<SwappedFile> swapped,
        string error)
    {
        string note = Rollback(swapped)
            ? error + " (se restauró la versión anterior)"
            : error + " ADVERTENCIA: no se pudo restaurar por completo la versión anterior.";

        // The swap list comes back empty even when some restores failed; what was left half done
        // is stated only in the message.
        return new PackageSwapResult(false, [], note);
    }

    /// <summary>
    /// Intenta borrar un archivo y, si quedó la versión previa, devolverla; registra con
    /// <c>System.Diagnostics.Trace</c> cuando algún movimiento falla.
    /// </summary>
    /// <remarks>
    /// Solo atrapa fallos del sistema de archivos; cualquier otro defecto se propaga en lugar de
    /// silenciarse y hacer parecer que se restauró.
    /// </remarks>
    private static bool TryRestore(SwappedFile file)
    {
        try
        {
            if (File.Exists(file.Target))
            {
                // A new file with no previous version is simply deleted; one that was never copied
                // is skipped by the Exists check.
                File.Delete(file.Target);
            }

            // La copia previa quedó apartada en la ruta de respaldo; se devuelve a su nombre original
            if (file.BackupPath is not null)
            {
                // Overwrite is allowed because the target has just been deleted, but something may
                // have been created there again in between.
                File.Move(file.BackupPath, file.Target, true);
            }

            // A null backup means the file did not exist before the install; deleting it is enough
            // to restore the previous state.
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning(
                $"JaldeZo updater: no se pudo restaurar '{file.Target}': " + ex.Message);

            return false;
        }
    }

    /// <summary>Nombre donde guardar la versión anterior de un archivo.</summary>
    /// <remarks>
    /// Se usa el nombre con la extensión <c>.old</c> añadida. Si ya existe, se borra primero; si borrar
    /// falla, se añade una terminación única para no sobrescribir lo anterior por accidente.
    /// </remarks>
    private static string PickBackupPath(string targetPath)
    {
        // For example, "app.dll" is backed up as "app.dll.old", and a backup left by an earlier
        // install is replaced.
        string candidate = targetPath + ".old";

        if (!File.Exists(candidate))
        {
            return candidate;
        }

        try
        {
            File.Delete(candidate);
            return candidate;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If the old ".old" file cannot be deleted, a unique suffix (32 hexadecimal digits) is
            // used so the earlier backup is never overwritten.
            return $"{targetPath}.old-{Guid.NewGuid():N}";
        }
    }
}
