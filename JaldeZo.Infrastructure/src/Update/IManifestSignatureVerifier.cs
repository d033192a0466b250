/*
 * Pairs an IsConfigured flag with a span-based check of manifest bytes against a signature.
 */
namespace JaldeZo.Infrastructure.Update;

public interface IManifestSignatureVerifier
{
    bool IsConfigured { get; }

    bool Verify(ReadOnlySpan<byte> manifestBytes, ReadOnlySpan<byte> signature);
}
