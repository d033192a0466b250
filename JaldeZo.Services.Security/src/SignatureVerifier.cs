using System.ComponentModel;
using System.Security.Cryptography;
using JaldeZo.Core.Interfaces;
using JaldeZo.Infrastructure.Win32;

namespace JaldeZo.Services.Security;

/// <summary>
/// Verifica la firma Authenticode de un archivo con WinVerifyTrust (firma incrustada o catálogo de
/// Windows). Fuera de Windows, o si la comprobación no se puede hacer, el resultado es siempre
/// «no válida»: nunca se da por buena una firma que no se ha comprobado.
/// </summary>
public sealed class SignatureVerifier : ISignatureVerifier
{
    /// <summary>Verifica sin consultar la revocación (no sale a la red).</summary>
    public Task<SignatureVerificationResult> VerifyAsync(string filePath, CancellationToken cancellationToken = default)
        => VerifyAsync(filePath, checkRevocation: false, cancellationToken);

    /// <summary>Verifica la firma; con <paramref name="checkRevocation"/> se comprueba la revocación de toda la cadena.</summary>
    public Task<SignatureVerificationResult> VerifyAsync(string filePath, bool checkRevocation, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        // WinVerifyTrust bloquea (y con revocación puede esperar a la red): se ejecuta fuera del llamador.
        return Task.Run(() => Verify(filePath, checkRevocation), cancellationToken);
    }

    private static SignatureVerificationResult Verify(string filePath, bool checkRevocation)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Invalid(filePath, "La verificación de firmas Authenticode solo está disponible en Windows");
        }

        if (!File.Exists(filePath))
        {
            return Invalid(filePath, "El archivo no existe");
        }

        try
        {
            AuthenticodeNativeResult native = WinTrustNative.Verify(filePath, checkRevocation);
            return new SignatureVerificationResult(filePath, native.IsValid, native.SignerName,
                native.CertificateIssuer, native.SigningTime, native.StatusMessage);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception
            or CryptographicException or DllNotFoundException or EntryPointNotFoundException)
        {
            return Invalid(filePath, "No se pudo verificar la firma: " + ex.Message);
        }
    }

    private static SignatureVerificationResult Invalid(string filePath, string message)
        => new(filePath, false, null, null, null, message);
}
