/*
 * Positional record with value equality, carrying a validity flag, an optional signer, issuer and
 * signing time, and a required status message.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace JaldeZo.Infrastructure.Win32;

public record AuthenticodeNativeResult(
    bool IsValid,
    string? SignerName,
    string? CertificateIssuer,
    DateTime? SigningTime,
    string StatusMessage);
