namespace JaldeZo.Infrastructure.Update;

using System.IO.Compression;
using System.Security.Cryptography;

/// <summary>Archivo descomprimido y su SHA-256, que la extracción produce sin releerlo del disco.</summary>
/// <param name="Path">Ruta del archivo.</param>
/// <param name="Sha256">SHA-256 en hexadecimal en minúsculas.</param>
public sealed record ExtractedFile(string Path, string Sha256);

/// <summary>
/// Extrae un paquete <c>.zip</c> de la actualización garantizando que nada sale del directorio de destino.
/// </summary>
/// <remarks>
/// <para>
/// Es el punto más expuesto del pipeline: el contenido del zip no se ha aceptado. Se recorre entrada a
/// entrada con <see cref="ZipArchive"/> (no con <c>ZipFile.ExtractToDirectory</c>, que no ofrece el
/// control necesario para aplicar límites ni calcular los resúmenes mientras se copia). Por cada entrada:
/// se rechaza el nombre si trata de escapar del directorio de destino y se copia a través de un flujo con
/// límite de tamaño, por lo que un zip-bomb aborta a mitad: el límite se comprueba con los bytes realmente
/// escritos, no con el encabezado no fiable.
/// </para>
/// <para>El SHA-256 se cuenta al paso de la copia para no releer los archivos.</para>
/// </remarks>
public static class SafeZipExtractor
{
    /// <summary>Máximo de entradas que se aceptan en el paquete antes de extraer nada.</summary>
    /// <remarks>
    /// Un paquete legítimo no se acerca a este número.
    /// </remarks>
    public const int MaxEntries = 2000;

    /// <summary>
    /// Extrae el paquete a partir de la ruta de un archivo local.
    /// </summary>
    /// <param name="zipPath">Ruta del <c>.zip</c>.</param>
    /// <param name="destinationDirectory">Directorio donde se extrae.</param>
    /// <param name="maxUncompressedBytes">Tamaño máximo total aceptado durante la descompresión.</param>
    /// <param name="ct">Cancelación.</param>
    /// <returns>Rutas finales de los archivos escritos.</returns>
    public static async Task<IReadOnlyList<string>> ExtractAsync(
        string zipPath,
        string destinationDirectory,
        long maxUncompressedBytes,
        CancellationToken ct = default)
    {
        // The stream is opened for reading with FileShare.Read, so other processes cannot write to
        // the zip while it is being extracted.
        await using FileStream stream = new(
            zipPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);

        IReadOnlyList<ExtractedFile> extracted = await ExtractAsync(
            stream, destinationDirectory, maxUncompressedBytes, ct).ConfigureAwait(false);

        return extracted.Select(f => f.Path).ToArray();
    }

    /// <summary>
    /// Extrae el paquete a partir de un flujo y reporta el resumen de lo que ha escrito.
    /// </summary>
    /// <param name="zipStream">Flujo abierto del paquete.</param>
    /// <param name="destinationDirectory">Directorio donde se extrae.</param>
    /// <param name="maxUncompressedBytes">Tamaño máximo total aceptado durante la descompresión.</param>
    /// <param name="ct">Cancelación.</param>
    /// <returns>
    /// Archivos escritos y su SHA-256, calculado al paso de la copia; así basta con compararlo con el del
    /// manifiesto y no hace falta releer cada archivo del disco.
    /// </returns>
    public static async Task<IReadOnlyList<ExtractedFile>> ExtractAsync(
        Stream zipStream,
        string destinationDirectory,
        long maxUncompressedBytes,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(zipStream);

        string root = EnsureTrailingSeparator(Path.GetFullPath(destinationDirectory));
        Directory.CreateDirectory(root);

        using ZipArchive archive = new(zipStream, ZipArchiveMode.Read, leaveOpen: true);

        // The entry count comes from the central directory and is checked before anything is
        // written, so an oversized list never creates any file.
        if (archive.Entries.Count > MaxEntries)
        {
            throw new UpdateSecurityException("El paquete contiene demasiadas entradas.");
        }

        // The budget is shared across the whole package, not per file: each copy receives only
        // what earlier entries have left unused.
        long remaining = maxUncompressedBytes;
        List<ExtractedFile> extracted = [];

        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested();

            // Names are validated before anything is created, including directory entries, so a
            // directory can never escape the target folder either.
            string target = ResolveTarget(root, entry.FullName);

            if (IsDirectoryEntry(entry))
            {
                Directory.CreateDirectory(target);
                continue;
            }

            // Entries may name subfolders with no directory entry of their own, so the parent
            // folder is created here as needed.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);

            (long written, string hash) = await CopyEntryAsync(entry, target, remaining, ct).ConfigureAwait(false);
            remaining -= written;

            extracted.Add(new ExtractedFile(target, hash));
        }

        return extracted;
    }

    /// <summary>
    /// Ruta final de una entrada, rechazada si se sale del directorio de destino.
    /// </summary>
    /// <param name="rootWithSeparator">Directorio raíz, terminado en separador.</param>
    /// <param name="entryName">Nombre tal y como figura en el zip.</param>
    /// <returns>La ruta absoluta bajo la raíz.</returns>
    /// <exception cref="UpdateSecurityException">
    /// El nombre sale del directorio con <c>../</c>, es una ruta absoluta, una unidad o un nombre vacío.
    /// </exception>
    public static string ResolveTarget(string rootWithSeparator, string entryName)
    {
        // Una entrada en blanco, con una unidad o un flujo alternativo de NTFS, o con un carácter nulo,
        // no es un archivo del paquete y se rechaza igual que la salida del directorio
        if (string.IsNullOrWhiteSpace(entryName) || entryName.Contains(':') || entryName.Contains('\0'))
        {
            throw new UpdateSecurityException("Nombre de entrada no permitido en el paquete: '" + entryName + "'.");
        }

        // Combine followed by GetFullPath resolves ".." segments and, if entryName is rooted,
        // drops the root; the StartsWith check below catches both cases.
        string combined = Path.GetFullPath(Path.Combine(rootWithSeparator, entryName));

        // La comprobación debe ser posterior a resolver la ruta: comparar el nombre crudo dejaría pasar
        // variantes que solo se revelan al normalizar
        if (!combined.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateSecurityException("Entrada fuera del directorio de destino (zip-slip): '" + entryName + "'.");
        }

        return combined;
    }

    /// <summary>Indica si la entrada representa un directorio.</summary>
    private static bool IsDirectoryEntry(ZipArchiveEntry entry)
    {
        // Zip files normally use '/', but some tools write '\'; both are treated as directory
        // entries.
        return entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\');
    }

    /// <summary>
    /// Copia una entrada imponiendo un tamaño máximo real y devolviendo lo escrito más su SHA-256.
    /// </summary>
    /// <remarks>
    /// Cada archivo tiene su propia instancia de hash para que no se mezcle con el de otro archivo; el
    /// total se cuenta al paso de la copia y se compara con el presupuesto, no con el tamaño que anuncia
    /// la entrada.
    /// </remarks>
    private static async Task<(long Written, string Hash)> CopyEntryAsync(
        ZipArchiveEntry entry,
        string target,
        long budget,
        CancellationToken ct)
    {
        const int bufferSize = 81920;

        // CreateNew fails if the file already exists, so a duplicate entry or a file left over
        // from an earlier extraction aborts extraction rather than being overwritten.
        await using FileStream output = new(
            target, FileMode.CreateNew, FileAccess.Write, FileShare.None, bufferSize, useAsync: true);

        await using Stream input = entry.Open();
        using IncrementalHash hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        byte[] buffer = new byte[bufferSize];
        long written = 0;
        int read;

        while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            written += read;
            // The check runs before writing, so the block that exceeds the budget is never written
            // to disk, though earlier blocks of the same file remain.
            if (written > budget)
            {
                throw new UpdateSecurityException("El contenido descomprimido supera el límite permitido.");
            }

            hasher.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
        }

        // Lowercase output matches UpdateHashVerifier.ComputeSha256Async, so both hashes can be
        // compared directly.
        return (written, Convert.ToHexStringLower(hasher.GetHashAndReset()));
    }

    /// <summary>Garantiza la terminación del directorio de destino.</summary>
    private static string EnsureTrailingSeparator(string path)
    {
        return !path.EndsWith(Path.DirectorySeparatorChar) ? path + Path.DirectorySeparatorChar : path;
    }
}
