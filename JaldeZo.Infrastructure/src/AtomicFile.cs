namespace JaldeZo.Infrastructure;

/// <summary>
/// Escritura atomica en un unico paso: temporal en el mismo directorio + <c>File.Move</c> con
/// reemplazo. Si la escritura falla, el temporal se borra.
/// </summary>
/// <remarks>
/// <para>
/// <b>No cubre dos procesos escribiendo a la vez</b>: el temporal es unico por GUID, asi que
/// ambos movimientos son legales y gana el ultimo.
/// </para>
/// <para>
/// Usado por <see cref="AppLicenseService"/> para <c>license.dat</c>.
/// </para>
/// </remarks>
public static class AtomicFile
{
    /// <summary>Escribe <paramref name="content"/> en <paramref name="path"/> de forma atomica.</summary>
    public static async Task WriteAllBytesAsync(string path, byte[] content, CancellationToken ct = default)
    {
        // The full path is resolved first so a bare file name still yields its directory; a path
        // with no directory part skips the creation.
        string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Mismo directorio que el fichero de destino para que el movimiento no cruce volumenes.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temp, content, ct).ConfigureAwait(false);
            // Replacing via Move means readers see either the old file or the new one, never a
            // half-written file.
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            // Cleanup runs for any exception, including cancellation, and the original exception
            // is rethrown unchanged.
            DeleteQuietly(temp);
            throw;
        }
    }

    private static void DeleteQuietly(string path)
    {
        try
        {
            File.Delete(path);
        }
        // Un temporal que no se puede borrar no justifica fallar: una excepcion durante la rama
        // de error aqui enmascararia la original.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            System.Diagnostics.Trace.TraceWarning(
                "JaldeZo: no se pudo borrar el temporal '" + path + "': " + ex.Message);
        }
    }
}
