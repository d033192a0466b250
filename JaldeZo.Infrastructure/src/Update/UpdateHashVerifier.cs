namespace JaldeZo.Infrastructure.Update;

using System.Security.Cryptography;

/// <summary>
/// Comprueba el SHA-256 de los archivos de una actualización antes de ejecutar nada.
/// </summary>
/// <remarks>
/// <para>
/// Es el primer control del pipeline porque el hash del instalador es lo único que ata el paquete
/// descargado con el manifiesto; todo lo que pasa después —sobrescribir los programas— depende de que ese
/// eslabón aguante. Los SHA-256 se comparan con
/// <see cref="CryptographicOperations.FixedTimeEquals"/> para que el tiempo no revele dónde difieren, y se
/// exige un formato estricto de 64 dígitos hexadecimales antes de hacerlo.
/// </para>
/// </remarks>
public static class UpdateHashVerifier
{
    /// <summary>Indica si la cadena tiene la forma de un SHA-256 en hexadecimal.</summary>
    /// <param name="value">Valor a evaluar.</param>
    public static bool IsValidSha256(string? value)
    {
        // Uri.IsHexDigit accepts uppercase letters too, so a manifest with uppercase hex passes;
        // HashesEqual compares the bytes, so case does not matter there.
        return value is { Length: 64 } && value.All(static c => Uri.IsHexDigit(c));
    }

    /// <summary>Calcula el SHA-256 de un archivo en minúsculas hexadecimal por streaming.</summary>
    /// <param name="filePath">Ruta del archivo.</param>
    /// <param name="ct">Cancelación.</param>
    public static async Task<string> ComputeSha256Async(string filePath, CancellationToken ct = default)
    {
        await using FileStream stream = new(
            filePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 81920, useAsync: true);

        byte[] hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// Compara dos SHA-256 en tiempo constante.
    /// </summary>
    /// <param name="expectedHex">Hash esperado (del manifiesto).</param>
    /// <param name="actualHex">Hash realmente calculado.</param>
    /// <returns>
    /// <see langword="true"/> si ambos tienen formato válido y son iguales; <see langword="false"/> en caso
    /// contrario.
    /// </returns>
    public static bool HashesEqual(string expectedHex, string actualHex)
    {
        if (!IsValidSha256(expectedHex) || !IsValidSha256(actualHex))
        {
            return false;
        }

        // Comparing decoded bytes avoids differences in letter case; both arrays always have 32
        // bytes because format was validated above.
        byte[] expected = Convert.FromHexString(expectedHex);
        byte[] actual = Convert.FromHexString(actualHex);

        // FixedTimeEquals reads every byte whatever the position of the first difference.
        return CryptographicOperations.FixedTimeEquals(expected, actual);
    }

    /// <summary>
    /// Verifica un archivo contra el SHA-256 esperado, lanzando si no coincide.
    /// </summary>
    /// <param name="filePath">Ruta del instalador descargado.</param>
    /// <param name="expectedSha256">SHA-256 que figura en el manifiesto.</param>
    /// <param name="ct">Cancelación.</param>
    /// <exception cref="UpdateSecurityException">
    /// El manifiesto no trae un SHA-256 con formato válido o no coincide con el del archivo. Lanzar (en vez
    /// de devolver un booleano que un código defectuoso podría ignorar) obliga a tratar el fallo.
    /// </exception>
    public static async Task VerifyFileAsync(string filePath, string expectedSha256, CancellationToken ct = default)
    {
        await using FileStream stream = new(
            filePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 81920, useAsync: true);

        await VerifyStreamAsync(stream, expectedSha256, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Verifica un flujo contra el SHA-256 esperado (útil para el instalador ya en memoria).
    /// </summary>
    /// <param name="stream">Flujo cuyo contenido se hashea hasta el final.</param>
    /// <param name="expectedSha256">SHA-256 que figura en el manifiesto.</param>
    /// <param name="ct">Cancelación.</param>
    /// <exception cref="ArgumentNullException"><paramref name="stream"/> es <see langword="null"/>.</exception>
    /// <exception cref="UpdateSecurityException">
    /// El manifiesto no trae un SHA-256 con formato válido o no coincide con el del flujo.
    /// </exception>
    public static async Task VerifyStreamAsync(Stream stream, string expectedSha256, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // Primero el formato estricto: sin él no hay nada con qué comparar y no se calcula el hash
        if (!IsValidSha256(expectedSha256))
        {
            throw new UpdateSecurityException(
                "El manifiesto no incluye un SHA-256 válido; se rechaza la instalación.");
        }

        // The stream is read from its current position to the end; the caller must rewind it if it
        // has already been read.
        string actual = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false));

        if (!HashesEqual(expectedSha256, actual))
        {
            throw new UpdateSecurityException(
                "El SHA-256 del paquete no coincide con el del manifiesto.");
        }
    }
}

/// <summary>Fallo de seguridad del proceso de actualización.</summary>
/// <remarks>
/// Es una excepción tipada y no un resultado con código de error porque el objetivo es abandonar la
/// instalación y no retomarla: debe propagarse al punto de arranque y no aparecer como un fallo más del
/// mismo rango que los de red o de disco.
/// </remarks>
public sealed class UpdateSecurityException : Exception
{
    /// <inheritdoc cref="Exception(string)"/>
    public UpdateSecurityException(string message) : base(message)
    {
    }

    /// <inheritdoc cref="Exception(string, Exception)"/>
    public UpdateSecurityException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
