/*
 * Holds public key text as a compile-time constant; changing it requires rebuilding every assembly
 * that uses it.
 */
namespace JaldeZo.Infrastructure;

public static class LicensePublicKey
{
    public const string SpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEBJyVFHH3mg9lEw4Vxv4LSdpXsP5OBHKi/45bon5KUcQ7jN0cnJR5815xSws0QjmfVHJTIo6h7etcqHL+0bNC8Q==";
}
