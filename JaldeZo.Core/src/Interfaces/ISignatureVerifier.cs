/*
 * Declares asynchronous, cancellable signature checks on a file.
 */
using System.Threading;
using System.Threading.Tasks;

namespace JaldeZo.Core.Interfaces;

public interface ISignatureVerifier
{
    Task<SignatureVerificationResult> VerifyAsync(string filePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// The default ignores checkRevocation and calls the plain overload.
    /// </summary>
    Task<SignatureVerificationResult> VerifyAsync(string filePath, bool checkRevocation, CancellationToken cancellationToken = default)
        => VerifyAsync(filePath, cancellationToken);
}
