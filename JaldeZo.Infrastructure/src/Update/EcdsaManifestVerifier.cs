/*
 * Checks manifest signatures against one ECDSA public key, imported once at construction. If the
 * import fails, the verifier logs a trace warning, stays unconfigured and rejects every signature.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using JaldeZo.Core.Security;

namespace JaldeZo.Infrastructure.Update;

/// <summary>Verifica manifiestos firmados con ECDSA.</summary>
public sealed class EcdsaManifestVerifier : IManifestSignatureVerifier
{
    private readonly ECDsa? _key;

    public EcdsaManifestVerifier(string? publicKeySpkiBase64)
    {
        _key = EcdsaSignature.TryImportPublicKey(publicKeySpkiBase64, out var error);
        if (_key is null)
        {
            Trace.TraceWarning("JaldeZo actualizaciones: sin clave de firma utilizable: " + error);
        }
    }

    public bool IsConfigured => _key is not null;

    /// <summary>
    /// Returns false without calling the signature code when no key was imported.
    /// </summary>
    public bool Verify(ReadOnlySpan<byte> manifestBytes, ReadOnlySpan<byte> signature) =>
        _key is not null && EcdsaSignature.Verify(_key, manifestBytes, signature);
}
