using JaldeZo.Core.Interfaces;
using JaldeZo.Infrastructure.Update;

namespace JaldeZo.Services.Security;

/// <summary>
/// SHA-256 de un archivo en hexadecimal en minúsculas, el mismo cálculo por streaming que comprueba
/// las actualizaciones (<see cref="UpdateHashVerifier.ComputeSha256Async"/>).
/// </summary>
public sealed class FileHasher : IFileHasher
{
    /// <inheritdoc />
    public Task<string> ComputeSha256Async(string filePath, CancellationToken cancellationToken = default)
        => UpdateHashVerifier.ComputeSha256Async(filePath, cancellationToken);
}
