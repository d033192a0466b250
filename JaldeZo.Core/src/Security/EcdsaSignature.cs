/*
 * ECDSA signing and verification over SHA-256 with fixed-width signatures, plus import of a Base64
 * SubjectPublicKeyInfo public key; verify and import fail by returning false or null.
 */
using System.Security.Cryptography;

namespace JaldeZo.Core.Security;

public static class EcdsaSignature
{
    private static readonly HashAlgorithmName Hash = HashAlgorithmName.SHA256;
    /// <summary>
    /// P1363 is r followed by s, each padded to the curve size, so a 256-bit curve gives 32 + 32
    /// bytes.
    /// </summary>
    public const int SignatureLength = 64;

    public static byte[] Sign(ECDsa privateKey, System.ReadOnlySpan<byte> data)
    {
        System.ArgumentNullException.ThrowIfNull(privateKey);
        return privateKey.SignData(data, Hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    public static bool Verify(ECDsa publicKey, System.ReadOnlySpan<byte> data, System.ReadOnlySpan<byte> signature)
    {
        System.ArgumentNullException.ThrowIfNull(publicKey);
        // Any other length, such as a DER-encoded signature, fails here before VerifyData runs.
        if (signature.Length != SignatureLength)
        {
            return false;
        }

        try
        {
            return publicKey.VerifyData(data, signature, Hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    public static ECDsa? TryImportPublicKey(string? spkiBase64, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(spkiBase64))
        {
            error = "no hay clave pública configurada";
            return null;
        }

        ECDsa? key = null;
        try
        {
            key = ECDsa.Create();
            // Surrounding whitespace is trimmed first; a failed import disposes the key, and a
            // returned key is the caller's to dispose.
            key.ImportSubjectPublicKeyInfo(System.Convert.FromBase64String(spkiBase64.Trim()), out _);
            return key;
        }
        catch (System.Exception exception) when (exception is System.FormatException or CryptographicException or System.ArgumentException)
        {
            key?.Dispose();
            error = exception.Message;
            return null;
        }
    }
}
