using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace JaldeZo.Services.Recovery;

/// <summary>
/// Helper para leitura segura e flexível de arquivos de log (.log, .cab).
/// Lida com locking de arquivo do sistema Windows e arquivos grandes.
/// </summary>
public static class SafeStreamReaderHelper
{
    private const int DefaultBufferSize = 65536; // 64KB buffer size for reading

    /// <summary>
    /// Lê as últimas linhas de um arquivo de log de forma segura.
    /// Abre o arquivo com FileShare.ReadWrite | FileShare.Delete para evitar conflitos de lock do Windows.
    /// Realiza seek para o fim do arquivo, lendo no máximo o limite de KB especificado.
    /// </summary>
    /// <param name="filePath">Caminho do arquivo.</param>
    /// <param name="maxKilobytesToRead">Fragmento máximo de leitura de segurança para não travar RAM em logs gigantes.</param>
    /// <param name="ct">Token de cancelamento.</param>
    /// <returns>IAsyncEnumerable<string> streaming das linhas do arquivo.</returns>
    public static async IAsyncEnumerable<string> ReadLastLinesAsync(
        string filePath, 
        int maxKilobytesToRead = 5120, // Default 5MB scan window
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // A blank path or a missing file gives an empty sequence rather than an exception. A file
        // removed after this check still throws when it is opened.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            yield break;
        }

        // Sharing ReadWrite and Delete lets Windows writers keep appending to the log, or rotate
        // it, while it is being read. Lines appended during the read are still returned until end
        // of file is reached.
        await using var fileStream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            DefaultBufferSize,
            true); // useAsync = true

        // Calculate start offset for seeking
        long bytesToRead = maxKilobytesToRead * 1024L;
        // A zero or negative limit, or a file no larger than the window, reads the whole file and
        // discards nothing. A file of exactly 5,242,880 bytes also takes the whole-file path.
        if (maxKilobytesToRead > 0 && fileStream.Length > bytesToRead)
        {
            // Landing maxKilobytesToRead from the end usually falls mid-line, and may fall inside
            // a multi-byte UTF-8 character. The first read below discards that partial line.
            // Example: 5120 KB gives 5120 * 1024 = 5,242,880 bytes.
            fileStream.Seek(-bytesToRead, SeekOrigin.End);

            // After the seek, no byte-order mark sits at the read position, so UTF-8 is used.
            // leaveOpen is true because the await using block disposes fileStream.
            using var skipFirstRemnantReader = new StreamReader(fileStream, Encoding.UTF8, true, DefaultBufferSize, true);
            // Discard the first remnant because it might be a cut-off line
            await skipFirstRemnantReader.ReadLineAsync(ct);

            string? line;
            while ((line = await skipFirstRemnantReader.ReadLineAsync(ct)) != null)
            {
                yield return line;
            }
        }
        else
        {
            using var reader = new StreamReader(fileStream, Encoding.UTF8, true, DefaultBufferSize, true);
            string? line;
            while ((line = await reader.ReadLineAsync(ct)) != null)
            {
                yield return line;
            }
        }
    }

    /// <summary>
    /// Lê um fluxo (Stream) de log linha a linha de forma segura.
    /// </summary>
    public static async IAsyncEnumerable<string> ReadLinesAsync(
        Stream stream,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // A null or unreadable stream yields no lines.
        if (stream == null || !stream.CanRead)
        {
            yield break;
        }

        // leaveOpen is true, so the caller keeps ownership of the stream and must dispose it.
        using var reader = new StreamReader(stream, Encoding.UTF8, true, DefaultBufferSize, true);
        string? line;
        while ((line = await reader.ReadLineAsync(ct)) != null)
        {
            yield return line;
        }
    }

    /// <summary>
    /// Lê todas as linhas de forma streaming (IAsyncEnumerable) para logs curtos/inteiros.
    /// </summary>
    /// <param name="filePath">Caminho do arquivo.</param>
    /// <param name="ct">Token de cancelamento.</param>
    /// <returns>IAsyncEnumerable<string> streaming das linhas.</returns>
    public static async IAsyncEnumerable<string> ReadAllLinesAsync(
        string filePath,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            yield break;
        }

        await using var fileStream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            DefaultBufferSize,
            true); // useAsync = true

        using var reader = new StreamReader(fileStream, Encoding.UTF8, true, DefaultBufferSize, true);

        string? line;
        while ((line = await reader.ReadLineAsync(ct)) != null)
        {
            yield return line;
        }
    }
}
