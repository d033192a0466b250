using System.Diagnostics;
using System.Security.Cryptography;
using JaldeZo.Core.Security;

namespace JaldeZo.Infrastructure;

/// <summary>Verifica la firma ECDSA P-256 de una clave de licencia con la clave pública del emisor.</summary>
public sealed class EcdsaLicenseVerifier : ILicenseSignatureVerifier
{
    private readonly ECDsa? _key;

    /// <summary>
    /// Una clave nula o inservible no lanza: el verificador rechaza entonces toda firma.
    /// </summary>
    public EcdsaLicenseVerifier(string? publicKeySpkiBase64)
    {
        _key = EcdsaSignature.TryImportPublicKey(publicKeySpkiBase64, out var error);
        if (_key is null)
        {
            Trace.TraceWarning("JaldeZo licencia: sin clave pública utilizable: " + error);
        }
    }

    /// <inheritdoc />
    public bool Verify(byte[] payloadBytes, byte[] signature) =>
        _key is not null && EcdsaSignature.Verify(_key, payloadBytes, signature);
}
