/*
 * Positional record of one file's signature check; signer, issuer, time, message optional.
 */
namespace JaldeZo.Core.Interfaces;

public record SignatureVerificationResult(
    string FilePath,
    bool IsValid,
    string? SignerName,
    string? CertificateIssuer,
    System.DateTime? SigningTime,
    string? StatusMessage);
